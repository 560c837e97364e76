/*
 * One indexed resource: raw data bytes with a separately stated length.
 */
namespace Torvinix.ModelHelper.Models
{
	public class ResourceItem
	{
		public uint index { get; set; }
		public uint dataLen { get; set; }
		public byte[] data { get; set; }
	}
}
