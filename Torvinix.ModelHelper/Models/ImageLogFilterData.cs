/*
 * Image-log filter state: separate string lists for authentication success and failure filters,
 * the per-device details and the on/off flag.
 */
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
	public class ImageLogFilterData
	{
		public List<string> AuthSucceessFilterList { get; set; }
		public List<string> AuthFailFilterList { get; set; }
		public List<DeviceDetailsForImageLog> deviceDetailsForImageLog { get; set; }
		public bool useImageLog { get; set; }
	}
}
