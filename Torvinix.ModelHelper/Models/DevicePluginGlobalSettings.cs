/*
 * Bundles plugin-wide settings in one object: the server port plus the same image-log filter, card
 * and smart-card model types that the individual requests carry.
 */
namespace Torvinix.ModelHelper.Models
{
    public class DevicePluginGlobalSettings
    {
        public ushort serverport { get; set; }
        public ImageLogFilterData imageLogFilterData { get; set; }
        public ImageLogFilterEventRequest imageLogFilterEventRequest { get; set; }
        public CardConfig cardConfig { get; set; }
        public SmartCardFormat smartCardFormat { get; set; }
        public string pluginCreationDate { get; set; }	        // INFO: plugin을 만든 시간.

    }


}
