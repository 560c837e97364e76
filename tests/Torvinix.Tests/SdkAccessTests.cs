/*
 * Exercises SDKHelperClass access levels and access groups on a simulated CORESTATION_40, with a
 * fresh DeviceSite for each test. The first test uses the model API. There,
 * CreateOrUpdateAccessGroupInDevice takes door and schedule names, resolves them against the door
 * and schedule lists read back from the device, and writes the assigned ids into the group passed
 * by ref. The second test writes raw BS2AccessLevel and BS2AccessGroup structs through the V2
 * calls and reads them back from unmanaged buffers with Read. The "Devices" collection stops xUnit
 * from running these tests in parallel with the others in that collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Torvinix.ModelHelper.Models;
using Torvinix.SDKHelper;
using Xunit;

namespace Torvinix.Tests
{
    // SDKHelperClass: access levels and access groups on a simulated device.
    [Collection("Devices")]
    public class SdkAccessTests
    {
        /// <summary>
        /// Builds a model access level whose door schedules hold door and schedule names, not ids;
        /// accessLevelId is left unset for CreateOrUpdateAccessGroupInDevice to fill in.
        /// </summary>
        private static DeviceAccessLevelConfiguration Level(string name, params (string door, string schedule)[] pairs) => new DeviceAccessLevelConfiguration
        {
            name = name, doorSchedules = pairs.Select(p => new DeviceAccessLevelDoorSchedule { doorID = p.door, scheduleID = p.schedule }).ToArray(),
        };

        /// <summary>
        /// Copies n structs laid out back to back in an unmanaged buffer, then releases the buffer;
        /// ToArray runs before the release, so nothing is read after it. With n = 2 it reads at ptr
        /// and at ptr + SizeOf&lt;T&gt;(), and the caller must not touch the buffer afterwards.
        /// </summary>
        private static T[] Read<T>((IntPtr ptr, uint n) buffer) where T : struct
        {
            var r = Enumerable.Range(0, (int)buffer.n).Select(i => Marshal.PtrToStructure<T>(buffer.ptr + i * Marshal.SizeOf<T>())).ToArray();
            API.BS2_ReleaseObject(buffer.ptr);
            return r;
        }

        [Fact]
        public void CreatesUpdatesReadsAndRemovesAccessRules()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            // The doors and the schedule must exist on the device so the level names below can be
            // resolved; the lists read back next are where the access-group calls look those names
            // up.
            sdk.CreateOrUpdateDoorInDevice(dev, SdkDoorTests.Door("Front", dev, 5));
            sdk.CreateOrUpdateDoorInDevice(dev, SdkDoorTests.Door("Back", dev, 5));
            sdk.CreateOrUpdateScheduleInDevice(dev, SdkScheduleTests.Weekly("Office", 1020));
            var doors = sdk.GetAllDoors(dev).deviceDoorConfigurations;
            var schedules = sdk.GetAllSchedules(dev).deviceScheduleConfigurations;

            // The Lobby pair is spelled "front"/"OFFICE" and still reads back as Front/Office, so
            // names are matched without regard to case.
            var staff = new DeviceAccessGroupConfiguration { name = "Staff", accessLevels = new[] { Level("Day", ("Front", "Office"), ("Back", "Office")), Level("Lobby", ("front", "OFFICE")) } };
            // staff is passed by ref because the call writes accessGroupId and each accessLevelId
            // back into it.
            Assert.True(sdk.CreateOrUpdateAccessGroupInDevice(dev, ref staff, doors, schedules).Item1);
            // Guests reuses the level name Lobby, which gets Lobby's existing id 2 instead of a
            // new one, while Visit gets the next id, 3.
            var guests = new DeviceAccessGroupConfiguration { name = "Guests", accessLevels = new[] { Level("Visit", ("Back", "Office")), Level("Lobby", ("Front", "Office")) } };
            Assert.True(sdk.CreateOrUpdateAccessGroupInDevice(dev, ref guests, doors, schedules).Item1);
            staff.accessLevels[0] = Level("Day", ("Back", "Office"));
            Assert.True(sdk.CreateOrUpdateAccessGroupInDevice(dev, ref staff, doors, schedules).Item1); // same names: updated
            // Ids traced: Staff is group 1 with Day 1 and Lobby 2; Guests is group 2 with Visit 3
            // and the shared Lobby 2. The update keeps all of Staff's ids.
            Assert.Equal("1: 1,2", staff.accessGroupId + ": " + string.Join(",", staff.accessLevels.Select(l => l.accessLevelId)));
            Assert.Equal("2: 3,2", guests.accessGroupId + ": " + string.Join(",", guests.accessLevels.Select(l => l.accessLevelId)));

            var (ok, _, levels) = sdk.GetAllAccessLevels(dev);
            Assert.True(ok);
            // Three levels, not four: the shared Lobby is stored once, and Day now holds only the
            // Back door after the update.
            Assert.Equal(new[] { "1 Day Back/Office", "2 Lobby Front/Office", "3 Visit Back/Office" },
                levels.Select(l => $"{l.accessLevelId} {l.name} " + string.Join(",", l.doorSchedules.Select(ds => ds.doorID + "/" + ds.scheduleID))));
            var groups = sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations;
            Assert.Equal(new[] { "Staff: Day,Lobby", "Guests: Visit,Lobby" }, groups.Select(g => g.name + ": " + string.Join(",", g.accessLevels.Select(l => l.name))));
            // The first group read back equals the model that staff carries after the update.
            Assert.True(groups[0].CompareData(staff));

            // Removing Staff also deletes Lobby, although Guests names it too, so only Visit is
            // left.
            Assert.True(sdk.RemoveAccessRuleFromDevice(dev, staff).Item1); // its levels and the group
            Assert.Equal(new[] { "Visit" }, sdk.GetAllAccessLevels(dev).deviceAccessLevelConfigurations.Select(l => l.name));
            Assert.Equal(new[] { "Guests" }, sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations.Select(g => g.name));
            var cold = new DeviceAccessGroupConfiguration { name = "Kühlhaus", accessLevels = new[] { Level("Kälte", ("Back", "Office")) } };
            // With Guests at group 2 and Visit at level 3, the new group gets 3 and its level 4,
            // where counting the remaining records would have given 2 and 2.
            Assert.True(sdk.CreateOrUpdateAccessGroupInDevice(dev, ref cold, doors, schedules).Item1); // ids past the highest, not the count
            Assert.Equal("3: 4", cold.accessGroupId + ": " + cold.accessLevels.Single().accessLevelId);
            Assert.Equal(new[] { "Visit", "Kälte" }, sdk.GetAllAccessLevels(dev).deviceAccessLevelConfigurations.Select(l => l.name));
            Assert.Equal(new[] { "Guests", "Kühlhaus" }, sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations.Select(g => g.name));
            // Deleting all groups leaves the levels in place; they are deleted by a separate call.
            Assert.True(sdk.DeleteAllAGsInDevice(dev).Item1);
            Assert.Empty(sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations);
            Assert.NotEmpty(sdk.GetAllAccessLevels(dev).deviceAccessLevelConfigurations);
            Assert.True(sdk.DeleteAllALsInDevice(dev).Item1);
            Assert.Empty(sdk.GetAllAccessLevels(dev).deviceAccessLevelConfigurations);

            // For the unknown device 4242 the create call puts the SDK error text in Item2, while
            // the other calls just report false.
            Assert.Contains("BS_SDK_ERROR_CANNOT_FIND_DEVICE", sdk.CreateOrUpdateAccessGroupInDevice(4242, ref staff, doors, schedules).Item2.Message);
            Assert.False(sdk.GetAllAccessGroups(4242).status);
            Assert.False(sdk.RemoveAccessRuleFromDevice(4242, staff).Item1);
            // A null group gives false rather than an exception.
            Assert.False(sdk.RemoveAccessRuleFromDevice(dev, null).Item1);
            var nobody = new DeviceAccessGroupConfiguration { name = "Nobody" }; // no access levels yet
            // A group with no access levels is accepted and stored.
            Assert.True(sdk.CreateOrUpdateAccessGroupInDevice(dev, ref nobody, doors, schedules).Item1);
            Assert.Equal(new[] { "Nobody" }, sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations.Select(g => g.name));
        }

        [Fact]
        public async Task SetsReadsAndDeletesAccessRulesV2()
        {
            using var site = new DeviceSite();
            var sdk = site.Sdk;
            uint dev = site.Connected(BS2DeviceTypeEnum.CORESTATION_40);
            // Each tuple is (level id, name, first door); a level gets door N with schedule 1 and
            // door N + 1 with schedule 2, so Night (12) holds 3/1 and 4/2, and numDoorSchedules
            // marks both as in use.
            var levels = new[] { (11u, "Day", 1u), (12u, "Night", 3u) }.Select(x =>
            {
                var l = Util.AllocateStructure<BS2AccessLevel>();
                (l.id, l.numDoorSchedules) = (x.Item1, 2);
                l.name = Encoding.UTF8.GetBytes(x.Item2);
                l.doorSchedules = new[] { new BS2DoorSchedule { doorID = x.Item3, scheduleID = 1 }, new BS2DoorSchedule { doorID = x.Item3 + 1, scheduleID = 2 } };
                return l;
            }).ToList();
            // Each tuple is (group id, name, level ids); Staff (21) holds levels 11 and 12, and
            // Night (22) holds 12. A group and a level both named Night are separate records.
            var groups = new[] { (21u, "Staff", new uint[] { 11, 12 }), (22u, "Night", new uint[] { 12 }) }.Select(x =>
            {
                // AllocateStructure gives the group a ready-made level array, which CopyTo fills
                // from index 0; numAccessLevels says how many entries count.
                var g = Util.AllocateStructure<BS2AccessGroup>();
                (g.id, g.numOflevelUnion.numAccessLevels) = (x.Item1, (byte)x.Item3.Length);
                g.name = Encoding.UTF8.GetBytes(x.Item2);
                x.Item3.CopyTo(g.levelUnion.accessLevels, 0);
                return g;
            }).ToList();

            // Levels are written before the groups that name their ids.
            await sdk.setAccessLevelsV2(dev, levels);
            await sdk.setAccessGroupsV2(dev, groups);
            // ToValueTuple turns the returned pair into the (ptr, n) that Read takes.
            var readLevels = Read<BS2AccessLevel>((await sdk.GetAllAccessLevelsV2(dev)).ToValueTuple());
            Assert.Equal(new[] { "11:2:1/1,2/2", "12:2:3/1,4/2" },
                readLevels.Select(l => $"{l.id}:{l.numDoorSchedules}:" + string.Join(",", l.doorSchedules.Take(l.numDoorSchedules).Select(d => d.doorID + "/" + d.scheduleID))));
            var readGroups = Read<BS2AccessGroup>((await sdk.GetAllAccessGroupsV2(dev)).ToValueTuple());
            Assert.Equal(new[] { "21:11,12", "22:12" }, readGroups.Select(g => g.id + ":" + string.Join(",", g.levelUnion.accessLevels.Take(g.numOflevelUnion.numAccessLevels))));
            // Groups written raw are visible through the model call as well, with the UTF-8 name
            // decoded.
            Assert.Equal("Staff", sdk.GetAllAccessGroups(dev).deviceAccessGroupConfigurations[0].name);

            // Level 11 is deleted although group 21 still lists it, and group 21 stays.
            await sdk.DeleteAccessGroupsV2(dev, new uint[] { 22 });
            await sdk.DeleteAccessLevelsV2(dev, new uint[] { 11 });
            Assert.Equal(new uint[] { 21 }, Read<BS2AccessGroup>((await sdk.GetAllAccessGroupsV2(dev)).ToValueTuple()).Select(g => g.id));
            Assert.Equal(new uint[] { 12 }, Read<BS2AccessLevel>((await sdk.GetAllAccessLevelsV2(dev)).ToValueTuple()).Select(l => l.id));
            await sdk.DeleteAllAccessGroupsV2(dev);
            await sdk.DeleteAllAccessLevelsV2(dev);
            // Item2 is the record count.
            Assert.Equal(0u, (await sdk.GetAllAccessGroupsV2(dev)).Item2);
            Assert.Equal(0u, (await sdk.GetAllAccessLevelsV2(dev)).Item2);
            var partly = Util.AllocateStructure<BS2AccessLevel>(); // 128 door schedule slots, one in use
            (partly.id, partly.name, partly.numDoorSchedules, partly.doorSchedules[0]) = (13, Encoding.UTF8.GetBytes("Lobby"), 1, new BS2DoorSchedule { doorID = 1, scheduleID = 1 });
            await sdk.setAccessLevelsV2(dev, new[] { partly });
            // Only the one slot in use is stored, and numDoorSchedules reads back as 1.
            Assert.Equal(1, Read<BS2AccessLevel>((await sdk.GetAllAccessLevelsV2(dev)).ToValueTuple()).Single().numDoorSchedules);

            // Unlike the model calls, the V2 calls throw on an unknown device.
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.GetAllAccessLevelsV2(4242));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.setAccessGroupsV2(4242, groups));
            await Assert.ThrowsAnyAsync<Exception>(() => sdk.DeleteAccessLevelsV2(4242, new uint[] { 11 }));
        }
    }
}
