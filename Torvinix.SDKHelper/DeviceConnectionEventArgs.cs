/*
 * Event payload that pairs a device id with a flag for whether that device is connected.
 */
using System;

namespace Torvinix.SDKHelper
{
    public class DeviceConnectionEventArgs : EventArgs
    {
        public uint deviceID;
        public bool deviceConnected;

        public DeviceConnectionEventArgs()
        {
        }
    }
}
