/*
 * One phone book entry, held as raw bytes: the number and its description.
 */
namespace Torvinix.ModelHelper.Models
{
	public class ExtensionPhoneBookNumber
	{
		public byte[] phoneNumber { get; set; }
		public byte[] description { get; set; }
	}
}
