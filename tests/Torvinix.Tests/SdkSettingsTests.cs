/*
 * Checks how the helper reads and writes device information and configuration on simulated readers
 * and controllers. One test reads identity, clock and abilities. Another changes many settings,
 * pushes them through the separate setter calls and reads each one back. The rest cover DHCP
 * network settings, setters refused by devices that lack a configuration, and card and Wiegand
 * setup that differs by integration client. Several assertions inspect the simulator's raw
 * configuration structures rather than the helper's models, to see exactly what was written.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Torvinix.ModelHelper.Models;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: device information, settings, card and Wiegand formats on the device SDK stand-in.
    [Collection("Devices")]
    public class SdkSettingsTests
    {
        [Fact]
        public void ReadsDeviceInformation()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            // Add places a device on the site without connecting it and returns its ID and
            // address. SearchDevices runs first so that GetDeviceDetails can report the name,
            // address and port.
            var (face, ip) = site.Add(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            sdk.SearchDevices();
            Assert.Equal(Tuple.Create(true, (Exception)null, "Torvinix Visual Face Reader", ip, "51211"), sdk.GetDeviceDetails(face));
            Assert.True(sdk.ConnectDevice(face));
            // Once this helper is connected, the details call fails with this message instead of
            // returning data.
            Assert.Equal("CONNECTED_TO_OTHERS", sdk.GetDeviceDetails(face).Item2.Message);

            var (ok, info, _) = sdk.GetDeviceInfo(face);
            Assert.True(ok);
            Assert.Equal(("Torvinix Visual Face Reader", "TVX-VF2", "4"), (info.devicetypemodel, info.devicemodel, info.cardmodel));
            // The device clock is expected to match the current UTC time within a minute either
            // way.
            Assert.InRange(sdk.GetDeviceDateTime(face).Item2.devicedatetime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

            var (read, settings, error) = sdk.GetDeviceSettings(face);
            Assert.True(read, error?.Message);
            Assert.Equal((ip, "1.0.0 [r100]", true, (byte)1), (settings.deviceNetworkConfig.deviceip, settings.firmwareversion, settings.faceExScanSupported, settings.extendedMode));
            Assert.Equal((2, 1, 1), (settings.deviceAbilities.maxInputPorts, settings.deviceAbilities.maxRelays, settings.deviceAbilities.maxReaders));
            Assert.NotEqual(0, settings.deviceAbilities.thermalSupported);
        }

        [Fact]
        public void SettingsReadBackAsSet()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            var device = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            // The test edits the settings it has just read and relies on auth and net referring
            // into s, so that every change travels with s to the setters.
            var s = sdk.GetDeviceSettings(device).Item2;
            var auth = s.deviceAuthenticationInfo;
            var net = s.deviceNetworkConfig;

            s.devicedatetime = new DateTime(2030, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            (s.devicetimezone, s.synctimewithserver, s.devicedateformat) = (3600, false, DeviceDateFormat.DayMonthYear);
            (net.deviceip, net.devicegateway, net.deviceport, net.devicednnserveraddr, net.deviceserverport) = ("127.0.0.33", "127.0.0.254", 51300, "127.0.0.53", 52001);
            (net.usewlan, net.essid, net.authkey) = (true, "tvx-lab", "secret");
            s.deviceSerialConfig.baudrate = 9600;
            (auth.authConfigEx.matchTimeout, auth.fingerConfig.securityLevel, auth.faceConfig.securityLevel) = (7, 4, 3);
            (auth.displayConfig.volume, auth.displayConfig.msgTimeout, auth.statusConfig.led[2].count, auth.wiegandConfig.failCode) = (77, 3, 5, 9);
            auth.wiegandConfig.inputmaskformatlist = new List<int> { 0, 2 };
            (auth.thermalCameraConfig.distance, auth.faceConfigExt.thermalThresholdHigh, auth.faceConfigExt.maskCheckMode) = (120, 3750, 2);
            (auth.voipConfigExt.volume.mic, auth.voipConfigExt.address, auth.voipConfigExt.port) = (11, Encoding.ASCII.GetBytes("sip.local"), 5060);

            // Each setter writes its own part of s, so all seven run before the single read-back
            // below.
            Assert.True(sdk.SetDeviceDateTime(device, s).Item1);
            Assert.True(sdk.SetDeviceAdvancedSettings(device, s).Item1);
            Assert.True(sdk.SetDeviceBasicSettings(device, s).Item1);
            Assert.True(sdk.SetDeviceNetworkSettings(device, s).Item1);
            Assert.True(sdk.SetDeviceAuthenticationSettings(device, s).Item1);
            Assert.True(sdk.SetDeviceThermalMaskSettings(device, s).Item1);
            Assert.True(sdk.SetDeviceIntercomSettings(device, s).Item1);

            var r = sdk.GetDeviceSettings(device).Item2;
            var ra = r.deviceAuthenticationInfo;
            var rn = r.deviceNetworkConfig;
            // Read-back time minus 3600 seconds must fall between the set time and 60 seconds
            // after it. The value returned is therefore shifted by the 3600 second timezone set
            // above, with room for elapsed time.
            Assert.InRange(r.devicedatetime.AddSeconds(-3600), s.devicedatetime, s.devicedatetime.AddSeconds(60));
            Assert.Equal((3600, false, DeviceDateFormat.DayMonthYear), (r.devicetimezone, r.synctimewithserver, r.devicedateformat));
            // The port values read back as ushort, hence the casts in the expected tuple.
            Assert.Equal(("127.0.0.33", "127.0.0.254", (ushort)51300, "127.0.0.53", (ushort)52001), (rn.deviceip, rn.devicegateway, rn.deviceport, rn.devicednnserveraddr, rn.deviceserverport));
            Assert.Equal((true, "tvx-lab", "secret"), (rn.usewlan, rn.essid, rn.authkey));
            Assert.Equal(9600u, r.deviceSerialConfig.baudrate);
            Assert.Equal((7, 4, 3), (ra.authConfigEx.matchTimeout, ra.fingerConfig.securityLevel, ra.faceConfig.securityLevel));
            Assert.Equal((77, 3, 5, 9), (ra.displayConfig.volume, ra.displayConfig.msgTimeout, ra.statusConfig.led[2].count, ra.wiegandConfig.failCode));
            // The input list {0, 2} is stored as a bit mask with bit i + 1 set for each index i,
            // so 0b10 plus 0b1000 gives 0b1010.
            Assert.Equal(0b1010, ra.wiegandConfig.wiegandInputMask);
            Assert.Equal((120, 3750, 2), (ra.thermalCameraConfig.distance, ra.faceConfigExt.thermalThresholdHigh, ra.faceConfigExt.maskCheckMode));
            // The address comes back as a padded byte buffer, so trailing NULs are trimmed before
            // comparing.
            Assert.Equal((11, "sip.local", 5060), (ra.voipConfigExt.volume.mic, Encoding.ASCII.GetString(ra.voipConfigExt.address).TrimEnd('\0'), ra.voipConfigExt.port));
        }

        [Fact]
        public void DhcpNetworkSettingsNeedNoAddresses()
        {
            using var site = new DeviceSite();
            var device = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            var s = new SuDeviceSettings { deviceNetworkConfig = new DeviceNetworkConfig { usedhcp = true, deviceport = 51300 }, deviceSerialConfig = new DeviceRS485Config { baudrate = 9600 } }; // no IP, subnet, gateway, DNS or server address
            // With DHCP on, the setter accepts a configuration that has no addresses at all.
            Assert.True(site.Sdk.SetDeviceNetworkSettings(device, s).Item1);
            var ip = DeviceSimulator.Device(device).Config<BS2IpConfig>();
            // The network setter also writes the serial channel, so channel 0 carries the 9600
            // baud from deviceSerialConfig.
            Assert.Equal((1, 51300, 9600u), (ip.useDHCP, ip.port, DeviceSimulator.Device(device).Config<BS2Rs485Config>().channels[0].baudRate));
        }

        [Fact]
        public void UnsupportedSettingsFail()
        {
            using var site = new DeviceSite();
            var controller = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            var basic = site.Sdk.SetDeviceBasicSettings(controller, new SuDeviceSettings { devicetimezone = 3600 });
            Assert.False(basic.Item1);
            // The basic setter stops at the display configuration read, which this controller does
            // not support.
            Assert.Contains("BS2_GetDisplayConfig): BS_SDK_ERROR_NOT_SUPPORTED", basic.Item2.Message);
            // The timezone is still 0, so nothing from the failed call reached the system
            // configuration.
            Assert.Equal(0, DeviceSimulator.Device(controller).Config<BS2SystemConfig>().timezone);
            var module = site.Connected(BS2DeviceTypeEnum.DOOR_MODULE_20);
            Assert.Contains("BS_SDK_ERROR_NOT_SUPPORTED", site.Sdk.SetPredefinedWiegandFormat(module, IntegrationClients.GENETEC).Item2.Message);
        }

        [Fact]
        public void CardAndWiegandFormatsFollowTheClient()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            var genetec = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            var ingem = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            var cards = new CardConfig
            {
                csnCardConfig = new CSNCardConfig { useformatType = 1, byteOrder = 1, csnWiegandFormat = 2 },
                wiegandCardConfig = new WiegandCardConfig { inputmaskformatlist = new List<int> { 1 } }
            };
            // This follows the same bit rule as SettingsReadBackAsSet: indexes 0 and 3 set bits 1
            // and 4, so 0b10 plus 0b10000 gives 0b10010.
            Assert.Equal(0b10010, sdk.InputWiegandFormatType(new List<int> { 0, 3 }));

            // One card configuration goes to two devices, so every difference asserted below comes
            // from the client argument.
            sdk.ConfigureDeviceForMonitoring(genetec, cards, IntegrationClients.GENETEC);
            sdk.ConfigureDeviceForMonitoring(ingem, cards, IntegrationClients.INGEM);
            var g = DeviceSimulator.Device(genetec);
            var i = DeviceSimulator.Device(ingem);
            Assert.Equal(new byte[] { 0xa9, 0xb8, 0xc7, 0xd6, 0xe0, 0xff }, g.Config<BS2CardConfig>().mifare.primaryKey);
            // Genetec and Ingem place the MIFARE data at different start blocks, and only Genetec
            // gets format slot 7 with length 128.
            Assert.Equal((56, 5), (g.Config<BS2CardConfig>().mifare.startBlockIndex, i.Config<BS2CardConfig>().mifare.startBlockIndex));
            Assert.Equal((128u, 0u), (g.Config<BS2WiegandMultiConfig>().formats[7].format.length, i.Config<BS2WiegandMultiConfig>().formats[7].format.length));
            // The input mask list {1} becomes 0b100 by the bit rule, and with useformatType 1 the
            // CSN index is 3.
            Assert.Equal((3, 0b100), (g.Config<BS2WiegandConfig>().wiegandCSNIndex, g.Config<BS2WiegandConfig>().wiegandCardMask));
            // Monitoring setup for Genetec also turns on global anti-passback and alphanumeric IDs
            // and writes four trigger actions.
            Assert.Equal((1, 1, 4), (g.Config<BS2AuthConfigExt>().useGlobalAPB, g.Config<BS2SystemConfig>().useAlphanumericID, g.Config<BS2TriggerActionConfig>().numItems));

            // The predefined Axis format replaces slot 7 on the Ingem device with length 37.
            Assert.True(sdk.SetPredefinedWiegandFormat(ingem, IntegrationClients.Axis).Item1);
            Assert.Equal(37u, i.Config<BS2WiegandMultiConfig>().formats[7].format.length);
            cards.csnCardConfig.useformatType = 0;
            // With useformatType 0 the card setter writes CSN index 0.
            Assert.True(sdk.SetCardConfiguration(ingem, cards).Item1);
            Assert.Equal(0, i.Config<BS2WiegandConfig>().wiegandCSNIndex);

            // Image logging is switched on for IDENTIFY_FAIL only. Presenting a card that no user
            // holds then produces an event whose image can be fetched by its ID.
            Assert.True(sdk.SetGlobalSettingsImageLog(genetec, null, new List<string> { "IDENTIFY_FAIL" }).Item1);
            var unknownCard = DeviceSimulator.PresentCard(genetec, new byte[] { 9, 9, 9 });
            var (_, size, got) = sdk.GetImageLog(genetec, unknownCard.id);
            Assert.True(got && size > 0);
        }
    }
}
