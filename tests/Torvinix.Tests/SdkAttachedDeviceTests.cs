/*
 * Checks how SDKHelperClass handles devices attached to a simulated master. RS-485 slaves are
 * found by SearchSlaveDevices and enabled or disabled one at a time. Wiegand devices are found on
 * the input and then added or removed by decimal id strings. DeviceSimulator.Device hands the test
 * the simulated device, which it uses both to attach devices before the search and to check what
 * the SDK calls changed.
 */
using System;
using System.Linq;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: RS-485 slaves and Wiegand devices attached to a simulated device.
    [Collection("Devices")]
    public class SdkAttachedDeviceTests
    {
        [Theory]
        [InlineData(BS2DeviceTypeEnum.CORESTATION_40)] // several channels: the Ex calls
        [InlineData(BS2DeviceTypeEnum.FACE_READER)]
        public void EnablesAndDisablesSlaves(BS2DeviceTypeEnum masterType)
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint master = site.Connected(masterType);
            var device = DeviceSimulator.Device(master);
            // Both slaves sit on channel 0 and stay disabled until they are added.
            device.AddSlave(901, BS2DeviceTypeEnum.DOOR_MODULE_20, 0);
            device.AddSlave(902, BS2DeviceTypeEnum.SECURE_IO_2, 0);

            var (ok, slaves, _) = sdk.SearchSlaveDevices(master);
            Assert.True(ok);
            Assert.Equal(new[] { (901u, "Torvinix Door Module 20", true), (902u, "Torvinix Secure I/O 2", true) }, slaves.Select(s => s.ToValueTuple()));
            // Adding 902 enables it alone; 901 stays off.
            Assert.True(sdk.AddSlaveDevices(master, 902).Item1);
            Assert.Equal((false, true), (device.SlaveEnabled(901), device.SlaveEnabled(902)));
            // Adding 901 leaves 902 enabled, and removing 902 changes only 902.
            Assert.True(sdk.AddSlaveDevices(master, 901).Item1);
            Assert.True(sdk.RemoveSlaveDevices(master, 902).Item1);
            Assert.Equal((true, false), (device.SlaveEnabled(901), device.SlaveEnabled(902)));

            Assert.False(sdk.SearchSlaveDevices(4242).Item1);
            Assert.False(sdk.AddSlaveDevices(site.Connected(BS2DeviceTypeEnum.CARD_READER), 901).Item1); // no slave on its bus
        }

        [Fact]
        public void AddsReadsAndRemovesWiegandDevices()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            var device = DeviceSimulator.Device(dev);
            foreach (uint id in new uint[] { 811, 812, 813 }) device.AddWiegandDevice(id);

            var (ok, found, _) = sdk.SearchWiegandDevice(dev);
            Assert.True(ok);
            // Index follows the order in which the devices were attached.
            Assert.Equal(new[] { (0, 811u), (1, 812u), (2, 813u) }, found.Select(w => (w.Index, w.WiegandDeviceID)));
            Assert.False(sdk.GetWiegandDevice(dev).Item1); // none added yet
            // The empty entry is skipped and the call still succeeds, leaving 811 and 813 added.
            Assert.True(sdk.AddWiegandDevice(dev, new[] { "811", "813", "" }).Item1);
            Assert.Equal(new uint[] { 811, 813 }, sdk.GetWiegandDevice(dev).Item2.Select(w => w.WiegandDeviceID));
            // Removal affects only the listed id.
            Assert.True(sdk.RemoveWiegandDevice(dev, new[] { "811" }).Item1);
            Assert.Equal(new uint[] { 813 }, sdk.GetWiegandDevice(dev).Item2.Select(w => w.WiegandDeviceID));

            Assert.False(sdk.AddWiegandDevice(dev, new[] { "999" }).Item1); // not on its Wiegand input
            Assert.False(sdk.SearchWiegandDevice(4242).Item1);
            Assert.False(sdk.SearchWiegandDevice(site.Connected(BS2DeviceTypeEnum.DOOR_MODULE_20)).Item1); // no Wiegand input
        }
    }
}
