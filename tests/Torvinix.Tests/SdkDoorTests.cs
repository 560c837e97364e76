/*
 * Checks doors through both SDKHelperClass APIs on a simulated CORESTATION_40. The model calls
 * take DeviceDoorConfiguration, match doors by name and return the assigned id. The V2 calls take
 * raw BS2Door structs with ids chosen by the caller. Door and RawDoor are also used by the access
 * and control tests.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Torvinix.ModelHelper.Models;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: doors on a simulated device.
    [Collection("Devices")]
    public class SdkDoorTests
    {
        /// <summary>
        /// Builds a model door on one device with relay port 1, sensor port 2, switch type 1 and a
        /// held-open time of 15; only the name and the auto-lock time vary.
        /// </summary>
        internal static DeviceDoorConfiguration Door(string name, uint device, uint autoLock) => new DeviceDoorConfiguration
        {
            name = name, entryDeviceID = device, relay = new DeviceDoorRelay { deviceID = device, port = 1 },
            sensor = new DeviceDoorSensor { deviceID = device, port = 2, switchType = 1 }, autoLockTimeout = autoLock, heldOpenTimeout = 15,
        };

        /// <summary>
        /// autoLockTimeout is 3 × id so each door can be told apart on read-back; for example, id 4
        /// gives 12.
        /// </summary>
        internal static BS2Door RawDoor(uint id, string name, uint device)
        {
            var d = Util.AllocateStructure<BS2Door>();
            d.doorID = id;
            // The name is copied into the preallocated array, and the bytes past it stay zero.
            Encoding.UTF8.GetBytes(name).CopyTo(d.name, 0);
            d.entryDeviceID = device;
            d.relay.deviceID = device;
            d.autoLockTimeout = 3 * id;
            return d;
        }

        [Fact]
        public void CreatesUpdatesReadsAndRemovesDoors()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);

            // Results are (ok, error, door id).
            Assert.Equal((true, null, 1u), sdk.CreateOrUpdateDoorInDevice(dev, Door("Front", dev, 5)).ToValueTuple());
            Assert.Equal((true, null, 2u), sdk.CreateOrUpdateDoorInDevice(dev, Door("Back", dev, 7)).ToValueTuple());
            // "FRONT" matches Front without regard to case; the stored name stays Front, and only
            // the auto-lock time changes, to 9.
            Assert.Equal((true, null, 1u), sdk.CreateOrUpdateDoorInDevice(dev, Door("FRONT", dev, 9)).ToValueTuple()); // same name: updated

            var (ok, _, doors) = sdk.GetAllDoors(dev);
            Assert.True(ok);
            Assert.Equal(new[] { (1u, "Front", 9u), (2u, "Back", 7u) }, doors.Select(d => (d.doorID, d.name, d.autoLockTimeout)));
            Assert.True(doors[0].CompareData(Door("Front", dev, 9)));

            Assert.True(sdk.RemoveDoorFromDevice(dev, 1).Item1);
            Assert.Equal(new[] { "Back" }, sdk.GetAllDoors(dev).deviceDoorConfigurations.Select(d => d.name));
            // With Back at id 2, the new door gets 3, where counting the remaining doors would
            // give 2.
            Assert.Equal((true, null, 3u), sdk.CreateOrUpdateDoorInDevice(dev, Door("Kühlhaus", dev, 5)).ToValueTuple()); // past the highest id, not the count
            Assert.Equal(new[] { "Back", "Kühlhaus" }, sdk.GetAllDoors(dev).deviceDoorConfigurations.Select(d => d.name));
            Assert.True(sdk.DeleteAllDoorsInDevice(dev).Item1);
            Assert.Empty(sdk.GetAllDoors(dev).deviceDoorConfigurations);

            // An unknown device gives false with the SDK error text.
            var (failed, error, _) = sdk.CreateOrUpdateDoorInDevice(4242, Door("Front", dev, 5));
            Assert.False(failed);
            Assert.Contains("BS_SDK_ERROR_CANNOT_FIND_DEVICE", error.Message);
            Assert.False(sdk.GetAllDoors(4242).status);
            Assert.False(sdk.DeleteAllDoorsInDevice(4242).Item1);
        }

        [Fact]
        public async Task SetsReadsAndDeletesDoorsV2()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);

            // The ids 4, 6 and 8 are kept as given.
            await sdk.setDoorsV2(dev, new[] { RawDoor(4, "Lobby", dev), RawDoor(6, "Garage", dev), RawDoor(8, "Roof", dev) });
            var (ptr, n) = await sdk.GetAllDoorsV2(dev);
            // Copies n back-to-back structs before the buffer is released.
            var read = Enumerable.Range(0, (int)n).Select(i => Marshal.PtrToStructure<BS2Door>(ptr + i * Marshal.SizeOf<BS2Door>())).ToList();
            API.BS2_ReleaseObject(ptr);
            // Names are trimmed of their zero padding, and timeouts read back as 3 × id.
            Assert.Equal(new[] { (4u, "Lobby", 12u), (6u, "Garage", 18u), (8u, "Roof", 24u) },
                read.Select(d => (d.doorID, Util.RemoveControlCharactersFromString(Encoding.UTF8.GetString(d.name)), d.autoLockTimeout)));

            // Doors deleted through V2 are also gone from the model read.
            await sdk.DeleteDoorsV2(dev, new uint[] { 4, 8 });
            Assert.Equal(new[] { 6u }, sdk.GetAllDoors(dev).deviceDoorConfigurations.Select(d => d.doorID));
            await sdk.DeleteAllDoorsV2(dev);
            Assert.Equal(0u, (await sdk.GetAllDoorsV2(dev)).Item2);

            // The V2 calls throw on an unknown device.
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetAllDoorsV2(4242));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.setDoorsV2(4242, new[] { RawDoor(1, "X", dev) }));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.DeleteDoorsV2(4242, new uint[] { 1 }));
        }
    }
}
