/*
 * Result of a settings operation: a success flag and an error description.
 */
namespace Torvinix.ModelHelper.Models
{
	public class DevicePluginGlobalSettingsResponse
	{
		public bool issuccess { get; set; }
		public string errdesc { get; set; }
	}
}
