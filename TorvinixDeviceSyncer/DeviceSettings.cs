/*
 * Holds a device's numeric identifier, type and type model.
 */
namespace TorvinixDeviceSyncer
{
    public class DeviceSettings
    {
        public int DeviceId { get; set; }

        public string DeviceType { get; set; }

        public string DeviceTypeModel { get; set; }
    }
}
