/*
 * Network endpoint of a device: the address as text and a 16-bit port.
 */
namespace Torvinix.ModelHelper.Models
{
	public class DeviceProperties
	{
		public string deviceIP { get; set; }
		public ushort devicePort { get; set; }
	}
}
