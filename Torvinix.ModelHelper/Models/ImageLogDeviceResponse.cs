/*
 * Reply types for image-log operations. ImageLogDeviceResponse returns the outcome, the per-device
 * list and the useImageLog flag. ImageLogData keeps a selection flag, with the success and failure
 * events each held as one string.
 */
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
	public class ImageLogDeviceResponse
	{
		public string operationtype { get; set; }
		public bool isSuccess { get; set; }
		public string errorDesc { get; set; }
		public List<DeviceDetailsForImageLog> detailsForImageLogs { get; set; }
		public bool useImageLog { get; set; }
	}

	public class ImageLogData
	{
		public bool ISSELECTED { get; set; }
		public string AuthenticationSucceededEvents { get; set; }
		public string AuthenticationFailedEvents { get; set; }
	}
}
