using Genetec.Sdk.Entities;

namespace TorvinixDeviceSyncer
{
    /// <summary>
    /// A Security Center device that belongs to a Torvinix unit, read from its physical name:
    /// "TorvinixDevice_{deviceId}" (the unit and its reader), "TorvinixDevice_{deviceId}_Output{port}" (a relay),
    /// "TorvinixDevice_{deviceId}_Input{port}" (a sensor or exit button input).
    /// </summary>
    internal class TorvinixDeviceInfo
    {
        private readonly string _contact;

        public TorvinixDeviceInfo(uint deviceId, string contact)
        {
            DeviceId = deviceId;
            _contact = contact;
        }

        public uint DeviceId { get; }

        public byte ParseOutputPort() => parsePort("Output");

        public byte ParseInputPort() => parsePort("Input");

        private byte parsePort(string kind)
        {
            // "Output12" gives 12. A missing, non-numeric or over-255 port gives 0, so 0 also
            // means no port.
            return _contact.StartsWith(kind) && byte.TryParse(_contact.Substring(kind.Length), out var port) ? port : (byte)0;
        }
    }

    internal static class DeviceInfoExtensions
    {
        private const string TorvinixDevicePrefix = "TorvinixDevice_";

        /// <summary>The Torvinix device id and I/O of the device, or null when it is not a Torvinix device.</summary>
        public static TorvinixDeviceInfo GetDeviceInfo(this Device device)
        {
            var physicalName = device?.PhysicalName ?? string.Empty;
            // The prefix may appear anywhere in the name, and text before it is ignored.
            var start = physicalName.IndexOf(TorvinixDevicePrefix);
            if (start < 0)
            {
                return null;
            }
            var parts = physicalName.Substring(start + TorvinixDevicePrefix.Length).Split('_');
            // "TorvinixDevice_17_Output3" splits into "17" and "Output3". Only the segment right
            // after the id is kept as the contact, and a non-numeric id gives null.
            return uint.TryParse(parts[0], out var deviceId) ? new TorvinixDeviceInfo(deviceId, parts.Length > 1 ? parts[1] : string.Empty) : null;
        }
    }
}
