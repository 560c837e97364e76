/*
 * Request to turn image logging on or off for a list of devices. Each entry carries the device's
 * id, IP and name as strings, a selection flag and two authentication-event flags.
 */
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class ImageLogDeviceRequest
    {
        public string operationType { get; set; }

        public bool useImageLog { get; set; }

        public List<DeviceDetailsForImageLog> deviceDetails { get; set; }
    }

    public class DeviceDetailsForImageLog
    {
        public string DEVICEID { get; set; }

        public string DEVICEIP { get; set; }

        public string DEVICENAME { get; set; }

        public bool ISSELECTED { get; set; }

        public bool authenticationSucceedded { get; set; }

        public bool authenticationFailed { get; set; }
    }
}
