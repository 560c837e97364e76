/*
 * Tests the pieces the sync is built from without a running SyncManager. These are SyncDevice
 * change detection, UserClassifier grouping, the BS2 struct mappers reading unmanaged buffers,
 * DeviceDownloader failures, and the Security Center to device schedule mapping and its round
 * trip. The change-detection tests follow one order. They pull the device's users inside an Init
 * transaction lock, then commit Security Center's users inside a Commit lock. Then they read
 * UsersToSync, which holds only the users the device must act on.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Mappers;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Services;
using Xunit;

namespace Torvinix.Tests
{
    // The rules the sync rests on: change detection, user classification, schedule mapping.
    public class SyncRulesTests
    {
        /// <summary>
        /// A null pin stays null, and any other pin becomes its UTF-8 digit bytes. With no groups
        /// passed, params gives an empty array.
        /// </summary>
        private static DeviceUser User(uint id, string name, string pin, params uint[] groups) =>
            new DeviceUser(id) { Name = name, Pin = pin == null ? null : Encoding.UTF8.GetBytes(pin), AccessGroupId = groups };

        [Fact]
        public async Task CommitFlagsOnlyNewChangedAndRemovedUsers()
        {
            var device = new SyncDevice(1);
            // 32 bytes valued 7, 14, … 224, shaped like a stored PIN hash rather than digits.
            var pinHash = Enumerable.Range(1, 32).Select(i => (byte)(i * 7)).ToArray();
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Init))
            {
                // As read from the device: the PIN as the device's hash, empty arrays.
                device.OnUserPulled(new DeviceUser(1) { Name = "Alice", Pin = pinHash, AccessGroupId = new uint[] { 1, 2 } });
                device.OnUserPulled(new DeviceUser(2) { Name = "Bob", Cards = new[] { new UserCard { CardType = 1, CardData = "00AB" } } });
                device.OnUserPulled(new DeviceUser(3) { Name = "Carol" });
                device.OnUserPulled(new DeviceUser(4) { Name = "Dave", Pin = Encoding.UTF8.GetBytes("1111") });
            }

            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Commit))
            {
                // As Security Center gives them: PIN digits, null where nothing is set.
                device.CommitUser(User(1, "Alice", "4321", 1, 2));
                device.CommitUser(new DeviceUser(2) { Name = "Bob", Cards = new[] { new UserCard { CardType = 1, CardData = "00ab" } } });
                device.CommitUser(new DeviceUser(3) { Name = "Carol", Pin = null, AccessGroupId = null, Cards = null });
                device.CommitUser(User(4, "Dave", "2222"));
                device.CommitUser(User(5, "Erin", null));
            }

            // Only Dave (Updated) and Erin (New) need work. Users 1 to 3 are left out entirely
            // rather than listed as unchanged.
            Assert.Equal(2, device.UsersToSync.Count);
            Assert.Equal(SyncStatus.Updated, device.UsersToSync[4].Status);
            Assert.Equal(SyncStatus.New, device.UsersToSync[5].Status);
            Assert.False(device.UsersToSync.ContainsKey(1) || device.UsersToSync.ContainsKey(2) || device.UsersToSync.ContainsKey(3));

            // User equality takes in whether a PIN is set, the group list and the card type.
            Assert.NotEqual(User(1, "Alice", "4321", 1, 2), User(1, "Alice", null, 1, 2));
            Assert.NotEqual(User(1, "Alice", "4321", 1, 2), User(1, "Alice", "4321", 1));
            Assert.NotEqual(new DeviceUser(1) { Cards = new[] { new UserCard { CardType = 1, CardData = "01" } } }, new DeviceUser(1) { Cards = new[] { new UserCard { CardType = 26, CardData = "01" } } });
        }

        [Fact]
        public async Task UsersNotCommittedAreDeleted()
        {
            var device = new SyncDevice(1);
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Init))
            {
                device.OnUserPulled(User(1, "Alice", null));
                device.OnUserPulled(User(2, "Bob", null));
            }
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Commit))
            {
                device.CommitUser(User(1, "Alice", null));
            }

            // Bob was pulled but not committed in this pass, so he is the single entry and is
            // marked Deleted.
            Assert.Equal(SyncStatus.Deleted, device.UsersToSync.Single().Value.Status);
            Assert.Equal(2u, device.UsersToSync.Single().Key);
        }

        [Fact]
        public async Task BiometricsCommittedBeforeTheirChangedUserStayWithIt()
        {
            var device = new SyncDevice(1);
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Init))
            {
                device.OnUserPulled(User(1, "Alice", null));
            }
            var biometrics = new DeviceBiometrics(1) { UserFaces = new UserFaces(DateTime.UtcNow) };
            using (await device.Transaction.LockAsync(SyncDevice.TransactionMode.Commit))
            {
                // The biometrics are committed before the user record. The changed user's entry
                // must still carry that same object.
                device.CommitBiometrics(biometrics);
                device.CommitUser(User(1, "Alice Smith", null));
            }

            Assert.Equal("Alice Smith", device.UsersToSync[1].Name);
            Assert.Same(biometrics, device.UsersToSync[1].Biometrics);
        }

        [Fact]
        public void ClassifierGroupsUsersByWhatTheDeviceMustDo()
        {
            // A new DeviceUser already has a Biometrics object. Marking it Updated moves user 3
            // from the plain-update group to the biometric one.
            var changedBiometrics = new DeviceUser(3) { Status = SyncStatus.Updated };
            changedBiometrics.Biometrics.Status = SyncStatus.Updated;
            var users = new[]
            {
                new DeviceUser(1) { Status = SyncStatus.New }, new DeviceUser(2) { Status = SyncStatus.Updated },
                changedBiometrics, new DeviceUser(4) { Status = SyncStatus.Deleted }, new DeviceUser(5) { Status = SyncStatus.New }
            };

            var groups = new UserClassifier().ClassifyUsers(users);

            // New users keep their input order, 1 then 5.
            Assert.Equal(new uint[] { 1, 5 }, groups["NewUsers"].Select(u => u.Id));
            Assert.Equal(2u, groups["NonBiometricUpdatedUsers"].Single().Id);
            Assert.Equal(3u, groups["BiometricUpdatedUsers"].Single().Id);
            Assert.Equal(4u, groups["DeletedUsers"].Single().Id);
        }

        [Fact]
        public void AccessLevelsOnTheAlwaysScheduleReadBackUnchanged()
        {
            // GscSynchronizer gives a rule on the "Always" schedule the device's own schedule 1.
            var level = Util.AllocateStructure<BS2AccessLevel>();
            level.id = 1001;
            level.numDoorSchedules = 1;
            level.doorSchedules[0] = new BS2DoorSchedule { doorID = 10, scheduleID = 1 };
            // The mapper reads a (pointer, count) pair, so the struct is copied into unmanaged
            // memory with a count of 1.
            var buffer = Marshal.AllocHGlobal(Marshal.SizeOf<BS2AccessLevel>());
            Marshal.StructureToPtr(level, buffer, false);
            // No device schedules are passed in, yet schedule 1 has to come back as it is.
            // Single() runs the mapping before the buffer is freed.
            var read = Tuple.Create(buffer, 1u).MapFromBS2AccessLevelToDeviceAccessLevel(new[] { new DeviceDoor(10) }, Array.Empty<DeviceSchedule>()).Single();
            Marshal.FreeHGlobal(buffer);

            Assert.Equal(new DoorSchedule { DoorId = 10, ScheduleId = 1 }, read.DoorSchedules.Single());
        }

        [Fact]
        public void AccessGroupsReadBackWithTheirOwnLevels()
        {
            var levels = new[] { new uint[] { 1001, 1002 }, new uint[] { 1003 } };
            var size = Marshal.SizeOf<BS2AccessGroup>();
            // The buffer holds the group structs back to back, each at offset i * size.
            var buffer = Marshal.AllocHGlobal(size * levels.Length);
            for (int i = 0; i < levels.Length; i++)
            {
                var group = Util.AllocateStructure<BS2AccessGroup>();
                group.id = (uint)i + 1;
                // Group 1 gets levels 1001 and 1002, and group 2 gets 1003.
                group.numOflevelUnion.numAccessLevels = (byte)levels[i].Length;
                levels[i].CopyTo(group.levelUnion.accessLevels, 0);
                Marshal.StructureToPtr(group, buffer + i * size, false);
            }
            var known = new[] { new DeviceAccessLevel(1001), new DeviceAccessLevel(1002), new DeviceAccessLevel(1003) };
            // ToList reads every group before the buffer is freed on the next line.
            var read = Tuple.Create(buffer, (uint)levels.Length).MapFromBS2AccessGroupToDeviceAccessGroup(known).ToList();
            Marshal.FreeHGlobal(buffer);

            // Each group must read back exactly its own levels: group 2 must not pick up group
            // 1's.
            Assert.Equal(levels, read.Select(g => g.AccessLevels));
        }

        [Fact]
        public async Task DownloadFailsWhenTheDeviceHoldsAUserItCannotRead()
        {
            using var site = new DeviceSite();
            var id = site.Connected(BS2DeviceTypeEnum.VISUAL_FACE_READER);
            // A user enrolled at the device itself, with an ID that is not a number.
            var blobs = UserMapper.MapDeviceUserToBS2UserFaceExBlob(new[] { new DeviceUser(1) { Name = "Guest" } });
            var guest = blobs[0];
            // blobs[0] is read into a local, so the edited copy is written back into the array
            // before enrolment.
            guest.user.userID = Encoding.UTF8.GetBytes("guest");
            blobs[0] = guest;
            await site.Sdk.EnrollUserExV2(id, blobs);
            var repository = new RepositoryFactoryForDevicePlugin().CreateTorvinixDeviceRepository(site.Sdk);

            // Reading the non-numeric user id is expected to throw FormatException rather than
            // skip the user.
            await Assert.ThrowsAsync<FormatException>(() => new DeviceDownloader(new SyncDevice(id), repository, null).DownloadAsync());
            // A device that can't be reached: its first read fails the download.
            var offline = site.Add(BS2DeviceTypeEnum.VISUAL_FACE_READER).id;
            // xUnit's ThrowsAsync matches the exact type, so the failed first read must surface as
            // a plain Exception.
            await Assert.ThrowsAsync<Exception>(() => new DeviceDownloader(new SyncDevice(offline), repository, null).DownloadAsync());
        }

        [Fact]
        public async Task SchedulesMapToTheDeviceAndBackUnchanged()
        {
            var site = new SyncSite(541000010);
            var repository = new GscRepository(site.Engine, site.CustomFieldService, site.Role);
            // The repository is initialized and its entities loaded before any query.
            await repository.InitializeAsync();
            await repository.LoadEntitiesAsync();

            var fromGsc = repository.GetSchedulesByDevice(site.DeviceId).MapFromGenetecSchedulesToDeviceSchedules(repository, null).ToList();
            var weekly = fromGsc.Single(s => !s.IsDaily);
            var daily = fromGsc.Single(s => s.IsDaily);
            Assert.Equal(7, weekly.ScheduleUnion.WeeklySchedule.Schedules.Length);
            // Day index 0 has no periods. Index 1 holds 8:00 to 18:00 as minutes 480 to 1080.
            Assert.Equal(0, weekly.ScheduleUnion.WeeklySchedule.Schedules[0].NumPeriods);
            Assert.Equal(new TimePeriod { StartTime = 480, EndTime = 1080 }, weekly.ScheduleUnion.WeeklySchedule.Schedules[1].Periods.Single());
            // 5:00 to 7:00 becomes 300 to 420. 20:00 to 24:00 ends at minute 1439, not 1440.
            Assert.Equal(new[] { new TimePeriod { StartTime = 300, EndTime = 420 }, new TimePeriod { StartTime = 1200, EndTime = 1439 } },
                daily.ScheduleUnion.DailySchedule.Schedules.Single().Periods);
            // The daily schedule's start date is the Cleaning schedule's creation time in Unix
            // seconds.
            Assert.Equal((uint)(site.Cleaning.CreatedOn - DateTime.UnixEpoch).TotalSeconds, daily.ScheduleUnion.DailySchedule.StartDate);

            var onDevice = fromGsc.MapFromDeviceScheduleToBS2Schedule().ToArray();
            // The BS2 array and its length go back through the reverse mapper. The result must
            // equal the first mapping item for item.
            var back = Tuple.Create(onDevice, (uint)onDevice.Length).MapFromBS2ScheduleToDeviceSchedule().ToList();

            Assert.Equal(fromGsc, back);
        }
    }
}
