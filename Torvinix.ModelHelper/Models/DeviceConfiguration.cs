/*
 * Root of a device's stored configuration: the last event index, the unit link and the settings
 * objects. CreateDefault returns an instance with no member assigned, so each one holds its type's
 * default.
 */
using System;
using System.Collections.Generic;

namespace Torvinix.ModelHelper.Models
{
    public class DeviceConfiguration
    {
        public static DeviceConfiguration CreateDefault()
        {
            return new DeviceConfiguration();
        }

        public uint lastEventIndex { get; set; }
        public DeviceUnitConfiguration cloudlinkunit { get; set; }
        public SuDeviceSettings deviceSettings { get; set; }
        public CardConfig cardConfig { get; set; }
        public SmartCardFormat smartCardFormat { get; set; }
    }

    public class DeviceUnitConfiguration
    {
        public Guid unitguid { get; set; }
        public string channelname { get; set; }

        /// <summary>
        /// Cloudlink Device ID Or ChannelGroup IP
        /// </summary>
        public string interfaceName { get; set; }
        /// <summary>
        /// The input, output and reader lists hold string entries and stay null until assigned.
        /// </summary>
        public List<string> inputs { get; set; }
        public List<string> outputs { get; set; }
        public List<string> readers { get; set; }
    }


}
