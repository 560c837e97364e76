/*
 * Request and response shapes for adding devices. A request lists each device by id, IP and port
 * as strings, and the response reports success, error text and which device ids connected or
 * failed. A second pair carries one numeric device id and the Wiegand devices found for it.
 */
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class AddDeviceRequest
    {
        public string operationType { get; set; }
        public List<DeviceDetails> deviceDetails { get; set; }
    }

    public class DeviceDetails
    {
        public string deviceid { get; set; }
        public string deviceip { get; set; }
        public string deviceport { get; set; }
    }

    public class AddDeviceResponse
    {
        public string operationType { get; set; }
        public bool isSuccess { get; set; }
        public string errorDesc { get; set; }
        public List<string> connectedDeviceIds { get; set; }
        public List<string> failedDevices { get; set; }
    }


    public class AddWiegandDeviceRequest
    {
        public string operationType { get; set; }
        public uint deviceid { get; set; }

        public string[] availableWiegandDevices { get; set; }
    }

    public class AddWiegandDeviceResponse
    {
        public bool isSuccess { get; set; }
        public string errorDesc { get; set; }
        public string OPTYPE { get; set; }

        /// <summary>
        /// Unlike the request's string array, each Wiegand entry here pairs an index with a numeric
        /// id.
        /// </summary>
        public List<AvailableWiegandDevices> availableWiegandDevices { get; set; }
    }

}
