/*
 * Row shapes for device lists: a selectable device with id, name, IP, port and Guid, and a Wiegand
 * device's index and numeric id.
 */
using System;

namespace Torvinix.ModelHelper.Models
{
    public class AvailableDevices
    {
        public bool ISSELECTED { get; set; }
        public string DEVICEID { get; set; }
        public string DEVICENAME { get; set; }
        public string DEVICEIP { get; set; }
        public string DEVICEPORT { get; set; }
        public Guid DEVICEGUID { get; set; }
    }

    public class AvailableWiegandDevices
    {
        public int Index { get; set; }
        public uint WiegandDeviceID { get; set; }
    }

}
