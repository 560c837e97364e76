/*
 * Checks door commands, the event log and live monitoring through SDKHelperClass. DeviceWithUsers
 * sets up a face reader with doors, one access level, one group and two users, then clears the log
 * so each test sees only the events it triggers. Events are compared as text built by Show.
 * DeviceSimulator.PresentCard plays the part of a card held to the reader at door 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: door control, the event log and monitoring on a simulated device.
    [Collection("Devices")]
    public class SdkControlTests
    {
        /// <summary>
        /// Decodes a fixed-size byte field as UTF-8 and drops the trailing NUL padding.
        /// </summary>
        private static string Text(byte[] b) => Encoding.UTF8.GetString(b).TrimEnd('\0');

        /// <summary>
        /// Renders an event as code name, door and param, then user id and card bytes when present.
        /// Card bytes are cut at the first zero and shown as hex pairs, so a grant reads
        /// "ACCESS_GRANTED door1 p0 101 12-34".
        /// </summary>
        private static string Show(BS2Event e) => string.Join(" ", new[] { $"{(BS2EventCodeEnum)e.code} door{e.doorID} p{e.param}", Text(e.userID), BitConverter.ToString(e.cardID.TakeWhile(b => b != 0).ToArray()) }.Where(x => x != ""));

        /// <summary>A device with doors 1 and 2 (it reads at door 1), users 101 (may pass door 1 at all times, card 12-34) and 102 (no access, card 56).</summary>
        private static async Task<uint> DeviceWithUsers(DeviceSite site)
        {
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.FACE_READER);
            // Door 2 has entry device 0, so cards are read only at door 1.
            await sdk.setDoorsV2(dev, new[] { SdkDoorTests.RawDoor(1, "Front", dev), SdkDoorTests.RawDoor(2, "Back", 0) });
            var level = Util.AllocateStructure<BS2AccessLevel>();
            (level.id, level.name, level.numDoorSchedules) = (1, Encoding.UTF8.GetBytes("Always"), 1);
            level.doorSchedules[0] = new BS2DoorSchedule { doorID = 1, scheduleID = 1 };
            await sdk.setAccessLevelsV2(dev, new[] { level });
            var group = Util.AllocateStructure<BS2AccessGroup>();
            (group.id, group.name, group.numOflevelUnion.numAccessLevels, group.levelUnion.accessLevels[0]) = (1, Encoding.UTF8.GetBytes("Staff"), 1, 1);
            await sdk.setAccessGroupsV2(dev, new[] { group });
            await sdk.EnrollUserV2(dev, new[] { SdkUserTests.User("101", "Ann", "", 1, SdkUserTests.Card(0x12, 0x34)), SdkUserTests.User("102", "Bob", "", 9, SdkUserTests.Card(0x56)) });
            // The log is cleared last, after all the setup writes.
            await sdk.DeleteAllLogs(dev);
            return dev;
        }

        [Fact]
        public async Task DoorCommandsAreLoggedWithTheirOption()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = await DeviceWithUsers(site);
            var doors = new List<uint> { 1, 2 };
            // Flags 0 to 3 are logged as params 0, 1, 2 and 4; each call logs one event per door,
            // in list order.
            for (int flag = 0; flag <= 3; flag++) sdk.UnlockDoor(doors, dev, flag);
            sdk.LockDoor(doors, dev, (int)LockUnlockOption.SINGLE_LOCK);
            sdk.ReleaseDoor(new List<uint> { 2 }, dev, (int)LockUnlockOption.LONG_RELEASE);
            sdk.ReleaseDoor(new List<uint> { 1 }, dev, 9); // no such option: a plain release
            // Nothing from this call reaches the log, not even for door 1.
            sdk.UnlockDoor(new List<uint> { 1, 7 }, dev, 1); // door 7 is not on the device
            // An empty list and an unknown device also log nothing, and neither throws.
            sdk.LockDoor(new List<uint>(), dev, 1);
            sdk.UnlockDoor(doors, 4242, 1);

            var (log, _, error) = sdk.GetLogsFromOffset(dev, 0);
            Assert.Null(error);
            Assert.Equal(new[]
            {
                "DOOR_UNLOCKED door1 p0", "DOOR_UNLOCKED door2 p0", "DOOR_UNLOCKED door1 p1", "DOOR_UNLOCKED door2 p1",
                "DOOR_UNLOCKED door1 p2", "DOOR_UNLOCKED door2 p2", "DOOR_UNLOCKED door1 p4", "DOOR_UNLOCKED door2 p4",
                "DOOR_LOCKED door1 p2", "DOOR_LOCKED door2 p2", "DOOR_RELEASED door2 p4", "DOOR_RELEASED door1 p0",
            }, log.Select(Show));
            Assert.All(log, e => Assert.Equal(dev, e.deviceID));
        }

        [Fact]
        public async Task MonitoringGetsDoorAndCardEvents()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = await DeviceWithUsers(site);
            var received = new List<(uint device, BS2Event e)>();
            // The callback copies each event out of the pointer, and the lock guards the shared
            // list.
            sdk.CallbackFuncForLogs((id, ptr, _) => { lock (received) received.Add((id, Marshal.PtrToStructure<BS2Event>(ptr))); });
            sdk.StartMonitoring(dev);

            sdk.UnlockDoor(new List<uint> { 2 }, dev, 1);
            var granted = DeviceSimulator.PresentCard(dev, new byte[] { 0x12, 0x34 });
            DeviceSimulator.PresentCard(dev, new byte[] { 0x56 });
            DeviceSimulator.PresentCard(dev, new byte[] { 0x99, 0x01 });
            // The check follows the calls directly, so events are expected to have reached the
            // callback by the time UnlockDoor and PresentCard return.
            Assert.Equal(new[] { "DOOR_UNLOCKED door2 p1", "ACCESS_GRANTED door1 p0 101 12-34", "ACCESS_DENIED door1 p0 102 56", "IDENTIFY_FAIL door1 p0 99-01" },
                received.Select(r => Show(r.e)));
            Assert.All(received, r => Assert.Equal((dev, dev), (r.device, r.e.deviceID)));
            // The monitored event carries the same id and time as the one PresentCard returned.
            Assert.Equal((granted.id, granted.dateTime), (received[1].e.id, received[1].e.dateTime));
            // Its time lies within 5 of the simulated device clock.
            Assert.InRange(granted.dateTime, DeviceSimulator.Device(dev).Time - 5, DeviceSimulator.Device(dev).Time);

            sdk.StopMonitoring(dev);
            DeviceSimulator.PresentCard(dev, new byte[] { 0x12, 0x34 });
            // After StopMonitoring the callback gets nothing, but the event is still logged: 4
            // delivered, 5 in the log.
            Assert.Equal(4, received.Count);
            Assert.Equal(5, sdk.GetLogsFromOffset(dev, 0).Item1.Count);
            sdk.StartMonitoring(4242); // logged, nothing else
        }

        [Fact]
        public async Task ReadsClearsAndAnswersTheLog()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = await DeviceWithUsers(site);
            // The image log is enabled for ACCESS_DENIED events only.
            Assert.True(sdk.SetGlobalSettingsImageLog(dev, "127.0.0.1", new List<string> { "ACCESS_DENIED" }).Item1);
            var denied = DeviceSimulator.PresentCard(dev, new byte[] { 0x56 });
            // The 1200 grants after the denial give 1201 events with consecutive ids starting at
            // denied.id.
            for (int i = 0; i < 1200; i++) DeviceSimulator.PresentCard(dev, new byte[] { 0x12, 0x34 });

            var (all, _, error) = sdk.GetLogsFromOffset(dev, 0);
            Assert.Null(error);
            // 1201 events come back as one batch of 1024 and one of 177.
            Assert.Equal(Enumerable.Range(1, 1201).Select(i => (uint)i + denied.id - 1), all.Select(e => e.id)); // two batches of up to 1024
            // The offset is an event id and the read starts after it: denied.id + 999 yields
            // offsets 1000 to 1002, capped at 3.
            Assert.Equal(new uint[] { 1000, 1001, 1002 }, sdk.GetLogsFromOffset(dev, denied.id + 999, 3).Item1.Select(e => e.id - denied.id)); // after an event, at most 3

            var (image, size, ok) = sdk.GetImageLog(dev, denied.id);
            Assert.True(ok && size > 0 && image != IntPtr.Zero);
            // The image buffer belongs to the caller and is released here.
            API.BS2_ReleaseObject(image);
            Assert.False(sdk.GetImageLog(dev, denied.id + 1).Item3); // no image taken with a granted access

            // Only the second check leaves an event, logged at door 0 with its last argument, 3,
            // as the param.
            sdk.CheckGlobalAPBViolation(dev, 7, 0);
            sdk.CheckGlobalAPBViolation(dev, 8, 3);
            // Reading from the last event's id returns only what was logged since then.
            Assert.Equal(new[] { "APB_VIOLATION door0 p3" }, sdk.GetLogsFromOffset(dev, all.Last().id).Item1.Select(Show));

            await sdk.DeleteAllLogs(dev);
            Assert.Empty(sdk.GetLogsFromOffset(dev, 0).Item1);
            // The model call reports an unknown device in Item3, while DeleteAllLogs throws.
            Assert.NotNull(sdk.GetLogsFromOffset(4242, 0).Item3);
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.DeleteAllLogs(4242));
        }
    }
}
