/*
 * Checks device discovery and connection through SDKHelperClass against DeviceSite. DeviceSite's
 * Changes list records each connect (true) and disconnect (false) in the order they happen. A
 * device added with dialsIn connects on its own and waits until AllowDevice admits it; the others
 * are found by search and connected by id or by IP.
 */
using System;
using System.Threading;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: SDK start, discovery, connection on the device SDK stand-in.
    [Collection("Devices")]
    public class SdkConnectionTests
    {
        [Fact]
        public void FindsAllowsConnectsAndDisconnectsDevices()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            var (reader, readerIp) = site.Add(BS2DeviceTypeEnum.FACE_READER);
            var (dialer, _) = site.Add(BS2DeviceTypeEnum.CORESTATION_40, dialsIn: true);

            // Polls for up to 5000 ms until the dial-in device is both waiting and reported as
            // connected.
            Assert.True(SpinWait.SpinUntil(() => sdk.GetWaitingDevices().Contains(dialer) && site.Changes.Contains((dialer, true)), 5000));
            // Only a waiting device can be allowed.
            Assert.False(sdk.AllowDevice(reader));
            Assert.True(sdk.AllowDevice(dialer));
            Assert.DoesNotContain(dialer, sdk.GetWaitingDevices());

            Assert.True(sdk.SetDeviceSearchTimeOut(3));
            var (searched, found) = sdk.SearchDevices();
            Assert.True(searched);
            Assert.Contains(reader, found);
            Assert.Contains(dialer, sdk.GetAvailableDevices());
            var details = sdk.SearchDevicesEx(3);
            Assert.True(details.Success);
            // Each entry is (id, model name, IP, port as a string).
            Assert.Contains((reader, "Torvinix Face Reader", readerIp, "51211"), details.DeviceDetails);
            Assert.DoesNotContain(details.DeviceDetails, d => d.DeviceId == dialer); // connected already

            Assert.True(sdk.ConnectDevice(reader));
            Assert.True(sdk.DisconnectDevice(reader));
            Assert.True(sdk.ConnectDevice(readerIp, out uint byIp));
            Assert.Equal(reader, byIp);
            // Connecting by IP reuses the id the search assigned, so Changes shows the reader
            // connecting twice around one disconnect.
            Assert.Equal(new[] { (dialer, true), (reader, true), (reader, false), (reader, true) }, site.Changes);

            Assert.False(sdk.ConnectDevice("127.0.0.250", out _));
            Assert.Contains("BS_SDK_ERROR_CANNOT_CONNECT_SOCKET", sdk.GetLastErrorDescription());
            // Releasing the SDK drops the reader's connection.
            sdk.ReleaseSDK();
            Assert.False(DeviceSimulator.Device(reader).Connected);
        }

        [Fact]
        public void UnknownDeviceIsReported()
        {
            using var site = new DeviceSite();
            // An unknown id fails and leaves the SDK error in the last-error text.
            Assert.False(site.Sdk.ConnectDevice(4242u));
            Assert.Contains("BS_SDK_ERROR_CANNOT_FIND_DEVICE", site.Sdk.GetLastErrorDescription());
            var (ok, _, error) = site.Sdk.GetDeviceInfo(4242);
            Assert.False(ok);
            Assert.Contains("BS_SDK_ERROR_CANNOT_FIND_DEVICE", error.Message);
            Assert.False(site.Sdk.FactoryReset(4242, null).Item1);
        }
    }
}
