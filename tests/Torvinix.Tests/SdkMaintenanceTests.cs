/*
 * Drives one maintenance sequence against a simulated face reader: a restart, resource uploads
 * from temporary files, firmware upgrades and then a factory reset. After each step it reads the
 * simulator's own device state to confirm the effect. All steps share one device, so the reset is
 * checked against the timezone, super admin and resource set just before it.
 */
using System.Collections.Generic;
using System.IO;
using Torvinix.ModelHelper.Models;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: restart, resources, firmware and factory reset on the device SDK stand-in.
    [Collection("Devices")]
    public class SdkMaintenanceTests
    {
        [Fact]
        public void RestartsUpdatesUpgradesAndResets()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            var device = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            var state = DeviceSimulator.Device(device);
            // Earlier connection events are dropped so the next assertion sees only the restart's
            // disconnect followed by its reconnect.
            site.Changes.Clear();
            Assert.True(sdk.RestartDevice(device).Item1);
            Assert.Equal(new[] { (device, false), (device, true) }, site.Changes);

            var dir = Directory.CreateTempSubdirectory().FullName;
            // This local function hides System.IO.File inside the method, which is why its body
            // names the type in full.
            string File(string name, string text) { var path = Path.Combine(dir, name); System.IO.File.WriteAllText(path, text); return path; }
            var logo = File("logo.bin", "logo");
            var sound = File("sound.bin", "sound");
            // The blank middle entry keeps its slot, so logo lands in resource index 0 and sound
            // in index 2.
            Assert.True(sdk.UpdateResource(device, new SuDeviceSettings { fileName = new List<string> { logo, " ", sound } }).Item1);
            Assert.Equal(("logo", "sound"), (System.Text.Encoding.ASCII.GetString(state.Resource(4, 0)), System.Text.Encoding.ASCII.GetString(state.Resource(4, 2))));
            // A path to a file that was never written makes the whole upload report failure.
            Assert.False(sdk.UpdateResource(device, new SuDeviceSettings { fileName = new List<string> { Path.Combine(dir, "none") } }).Item1);

            // The header line of the first file carries the version later read back as 2.3.4
            // [r777], while the second file has no such header and is refused.
            Assert.True(sdk.FirmwareUpgrade(device, File("fw.bin", "TVXFW 2.3.4 r777\nimage")).Item1);
            Assert.False(sdk.FirmwareUpgrade(device, File("other.bin", "not firmware")).Item1);

            Assert.True(sdk.SetDeviceBasicSettings(device, new SuDeviceSettings { devicetimezone = 3600 }).Item1);
            Assert.True(sdk.CreateSuperAdminUser(device, "1234").Item1);
            Assert.Equal(1, sdk.GetUserFromDevice(device).Item3.userCountOnDevice);
            Assert.True(sdk.FactoryReset(device, null).Item1);
            Assert.Equal(0, sdk.GetUserFromDevice(device).Item3.userCountOnDevice);
            Assert.Null(state.Resource(4, 0));
            var settings = sdk.GetDeviceSettings(device).Item2;
            // The timezone of 3600 set above reads back as 0 after the reset, the uploaded
            // resource is gone, and the firmware version survives the reset.
            Assert.Equal((0, "2.3.4 [r777]"), (settings.devicetimezone, settings.firmwareversion));
            Directory.Delete(dir, true);
        }
    }
}
