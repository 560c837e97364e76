/*
 * Runs SyncManager end to end against a simulated face reader. SyncRig registers the simulated
 * device, initializes and connects the SDK helper, and fills a SyncSite. It then builds a
 * SyncManager with the device-plugin repository and service factories, and a device repository on
 * the same SDK helper for reading results back. Each test starts the device's sync task, waits on
 * the manager's sync count and then its idle status, and checks what the device holds and what
 * GetSyncTaskInfo reports. Disposing the rig shuts the manager down, releases the SDK and removes
 * the simulated device, and each test uses its own device id and address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer;
using TorvinixDeviceSyncer.GscRequests;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Services;
using Xunit;

namespace Torvinix.Tests
{
    // The sync as the plug-in joins it: a SyncManager with the device plug-in factories, the Genetec stand-in
    // filled with SyncSite, and a simulated device connected through SDKHelperClass.
    internal sealed class SyncRig : IDisposable
    {
        /// <summary>
        /// Bound for each WaitFor call, so one SyncAsync can wait up to two minutes in all: one
        /// minute for the count and one for idle.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        public readonly SyncSite Site;
        public readonly SDKHelperClass Sdk = new SDKHelperClass();
        public readonly SyncManager Manager;
        public readonly ITorvinixDeviceRepository Device;

        public SyncRig(uint deviceId, string ip)
        {
            // The simulated device has to exist before ConnectDevice looks for it at this address.
            DeviceSimulator.AddDevice(deviceId, BS2DeviceTypeEnum.VISUAL_FACE_READER, ip);
            // Each setup step is asserted, so a broken setup fails here in the constructor rather
            // than as an odd sync result later.
            Assert.True(Sdk.InitializeSDK(51212));
            Assert.True(Sdk.ConnectDevice(ip, out var connected));
            // The id the connected device reports must equal deviceId, because SyncSite,
            // StartSyncing and every read below are keyed on it.
            Assert.Equal(deviceId, connected);
            Site = new SyncSite(deviceId);
            // The biometrics extractor of this site has no biometric data.
            Site.Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value, (filter, table) => Task.CompletedTask);
            var repositoryFactory = new RepositoryFactoryForDevicePlugin();
            Manager = new SyncManager(Site.Engine, Sdk, null, repositoryFactory, new ServiceFactoryForDevicePlugin(), Guid.NewGuid(), Site.Role);
            // This repository uses the same SDK helper as the manager, so the tests read back the
            // same connected device the sync writes to.
            Device = repositoryFactory.CreateTorvinixDeviceRepository(Sdk);
        }

        /// <summary>
        /// Waits first for SyncCount to reach the given total, then for the manager to fall back to
        /// Idle. Callers pass the running total: 1 after StartAsync, 2 after one SyncNow.
        /// </summary>
        public async Task SyncAsync(uint syncCount)
        {
            await Manager.WaitFor(syncCount, Timeout);
            await Manager.WaitFor(SyncManager.SyncStatus.Idle, Timeout);
        }

        /// <summary>
        /// Starts the manager, starts the site device's task, and returns once the first full sync
        /// is done.
        /// </summary>
        public async Task StartAsync()
        {
            Manager.Start();
            Manager.StartSyncing(Site.DeviceId);
            await SyncAsync(1);
        }

        /// <summary>
        /// Sorted by id so tests can index users by position: after the first sync, index 0 to 3
        /// are Alice, Bob, Carol and Dave.
        /// </summary>
        public async Task<List<DeviceUser>> UsersAsync() => (await Device.GetUsers(Site.DeviceId)).OrderBy(u => u.Id).ToList();

        /// <summary>
        /// Passes null for the access levels.
        /// </summary>
        public async Task<List<DeviceAccessGroup>> GroupsAsync() => (await Device.GetAccessGroups(Site.DeviceId, null)).ToList();

        public void Dispose()
        {
            Manager.Shutdown();
            Sdk.ReleaseSDK();
            DeviceSimulator.RemoveDevice(Site.DeviceId);
        }
    }

    /// <summary>
    /// xUnit never runs tests of one collection in parallel. SyncStatusMonitorTests shares this
    /// collection, so simulated devices and SDK setups never overlap.
    /// </summary>
    [Collection("Devices")]
    public class SyncManagerTests
    {
        [Fact]
        public async Task FirstSyncPutsSecurityCenterOnTheDevice()
        {
            using var rig = new SyncRig(541100001, "127.0.0.11");
            // A Staff door on another Torvinix device of the plug-in gives this device no access level.
            rig.Site.Engine.Add(new CustomEntity("Other unit", SyncStatusMonitor.TorvinixDeviceCustomEntityTypeGuid) { IsOwnedByPlugin = true, XmlExtra = "541100099" });
            // The door uses relay port 0 of the other unit's reader and gets the Staff rule.
            // Below, Staff still ends up with only one access level on this device.
            rig.Site.AddDoor("Other unit's door", rig.Site.Engine.Add(new Device("Other unit", "TorvinixDevice_541100099")), 0).AddAccessRule(rig.Site.Staff.Guid);
            // The other unit is not on the network: its task ends in the super-user setup, and the sync goes on without it.
            rig.Manager.StartSyncing(541100099);
            // StartSyncing for the other unit was called before Manager.Start inside StartAsync.
            await rig.StartAsync();
            var id = rig.Site.DeviceId;

            var doors = (await rig.Device.GetDoorsAsync(id)).OrderBy(d => d.Name).ToList();
            // Sorted by name, Back door (port 1) comes before Front door (port 0), so the relay
            // ports read back as 1, 0.
            Assert.Equal(new[] { "Back door", "Front door" }, doors.Select(d => d.Name));
            Assert.Equal(new byte[] { 1, 0 }, doors.Select(d => d.Relay.Port));
            Assert.All(doors, d => Assert.Equal(id, d.EntryDeviceID));
            var schedules = (await rig.Device.GetSchedules(id)).ToList();
            Assert.Equal(new[] { "Cleaning", "Office hours" }, schedules.Select(s => s.Name).OrderBy(n => n));
            // There are two levels, one for each access rule on this device's doors: Staff on
            // Front door and Cleaners on Back door.
            var levels = (await rig.Device.GetAccessLevels(id, doors, schedules)).ToList();
            Assert.Equal(2, levels.Count);
            Assert.All(levels, l => Assert.Single(l.DoorSchedules));
            var groups = await rig.GroupsAsync();
            Assert.Equal(new[] { "Cleaners", "Staff" }, groups.Select(g => g.Name).OrderBy(n => n));
            Assert.All(groups, g => Assert.Single(g.AccessLevels));
            // The groups read from the device can be gone through more than once.
            var read = await rig.Device.GetAccessGroups(id, levels);
            Assert.Equal(read.Select(g => g.Name), read.Select(g => g.Name));

            // Alice has a raw card, Bob a PIN and both rules, Carol a Wiegand card, and Dave no
            // credential. So the card types read back as 1 and 26, and Dave has no card and no
            // PIN.
            var users = await rig.UsersAsync();
            Assert.Equal(new[] { "Alice", "Bob", "Carol", "Dave" }, users.Select(u => u.Name));
            Assert.Equal((byte)1, users[0].Cards.Single().CardType);
            Assert.NotEmpty(users[1].Pin);
            // Bob has two group ids because he holds both Staff and Cleaners.
            Assert.Equal(2, users[1].AccessGroupId.Length);
            Assert.Equal((byte)26, users[2].Cards.Single().CardType);
            Assert.Empty(users[3].Cards);
            Assert.Empty(users[3].Pin);

            var info = rig.Manager.GetSyncTaskInfo(id);
            Assert.Equal(SyncManager.SyncTaskStatus.Idle, info.Status);
            // The counts are, in order: doors, schedules, levels, groups, users, accessible users.
            // All four users count as accessible, Dave included, although he has no credential.
            Assert.Equal((2, 2, 2, 2, 4, 4), (info.SyncedDoorCount, info.SyncedScheduleCount, info.SyncedAccessLevelCount, info.SyncedAccessGroupCount, info.SyncedUserCount, info.SyncedAccessibleUserCount));
            Assert.Equal(0, info.SyncingUserCount + info.FailedUserCount + info.FailedDoorCount);
            Assert.Null(info.LastError);
            Assert.Equal(1u, rig.Manager.SyncCount);

            // The unreached unit's task is expected to stop in Shutdown and keep an error, while
            // this device's sync still succeeds.
            Assert.Equal(SyncManager.SyncTaskStatus.Shutdown, rig.Manager.GetSyncTaskInfo(541100099).Status);
            Assert.NotNull(rig.Manager.GetSyncTaskInfo(541100099).LastError);
            // Once it is connected, starting it again sets it up again.
            DeviceSimulator.AddDevice(541100099, BS2DeviceTypeEnum.VISUAL_FACE_READER, "127.0.0.15");
            Assert.True(rig.Sdk.ConnectDevice("127.0.0.15", out _));
            rig.Manager.StartSyncing(541100099);
            // Polls up to 100 times at 100 ms, about ten seconds, for the restarted task to become
            // Idle.
            for (var i = 0; i < 100 && rig.Manager.GetSyncTaskInfo(541100099).Status != SyncManager.SyncTaskStatus.Idle; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(SyncManager.SyncTaskStatus.Idle, rig.Manager.GetSyncTaskInfo(541100099).Status);
            // The rig's Dispose removes only its own device, so the second one is removed here.
            DeviceSimulator.RemoveDevice(541100099);
        }

        [Fact]
        public async Task NextSyncAppliesTheChangesAndNothingElse()
        {
            using var rig = new SyncRig(541100002, "127.0.0.12");
            await rig.StartAsync();
            var id = rig.Site.DeviceId;
            var site = rig.Site;

            // Items changed on the device behind the syncer's back show what it uploads again.
            var front = (await rig.Device.GetDoorsAsync(id)).Single(d => d.Name == "Front door");
            front.Name = "Front door (device)";
            await rig.Device.UploadDoorsAsync(id, new[] { front });
            var office = (await rig.Device.GetSchedules(id)).Single(s => s.Name == "Office hours");
            office.Name = "Office hours (device)";
            await rig.Device.UploadSchedulesAsync(id, new[] { office });
            var alice = (await rig.UsersAsync())[0];
            alice.Name = "Alice (device)";
            await rig.Device.UploadUpdatedUsersWithoutBiometricAsync(id, new[] { alice });

            // Security Center side: Carol is renamed, Bob's PIN credential is deleted, Dave is
            // deleted, and Staff is also granted on Back door.
            site.Carol.Name = "Caroline";
            var bobPin = site.CredentialOf(site.Bob);
            site.Engine.Remove(bobPin.Guid);
            site.Engine.Remove(site.Dave.Guid);
            site.BackDoor.AddAccessRule(site.Staff.Guid);
            rig.Manager.SyncNow();
            // SyncNow adds one sync to the count, so the wait target is 2.
            await rig.SyncAsync(2);

            var users = await rig.UsersAsync();
            // Alice keeps her device-side name because nothing changed for her in Security Center,
            // so she is not uploaded again. Dave is gone.
            Assert.Equal(new[] { "Alice (device)", "Bob", "Caroline" }, users.Select(u => u.Name));
            Assert.Empty(users[1].Pin);
            // There are now three levels: Staff has one on each door and Cleaners one on Back
            // door. The group checks below bear this out.
            Assert.Equal(3, (await rig.Device.GetAccessLevels(id, Enumerable.Empty<DeviceDoor>(), Enumerable.Empty<DeviceSchedule>())).Count());
            var groups = await rig.GroupsAsync();
            Assert.Equal(2, groups.Single(g => g.Name == "Staff").AccessLevels.Length);
            Assert.Single(groups.Single(g => g.Name == "Cleaners").AccessLevels);
            // The door and schedule renamed on the device survive, so unchanged doors and
            // schedules are not uploaded again.
            Assert.Contains("Front door (device)", (await rig.Device.GetDoorsAsync(id)).Select(d => d.Name));
            Assert.Contains("Office hours (device)", (await rig.Device.GetSchedules(id)).Select(s => s.Name));
            Assert.Equal(3, rig.Manager.GetSyncTaskInfo(id).SyncedUserCount);
        }

        [Fact]
        public async Task StopSyncingEndsTheTaskAndShutdownTheManager()
        {
            using var rig = new SyncRig(541100003, "127.0.0.13");
            await rig.StartAsync();

            rig.Manager.StopSyncing(rig.Site.DeviceId);
            // Polls up to 50 times at 100 ms for the stopped task to report None.
            for (var i = 0; i < 50 && rig.Manager.GetSyncTaskInfo(rig.Site.DeviceId).Status != SyncManager.SyncTaskStatus.None; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(SyncManager.SyncTaskStatus.None, rig.Manager.GetSyncTaskInfo(rig.Site.DeviceId).Status);

            rig.Manager.Shutdown();
            Assert.Equal(SyncManager.SyncStatus.Shutdown, rig.Manager.Status);
            // After Shutdown, StartSyncing and SyncNow are expected to do nothing: the task stays
            // None.
            rig.Manager.StartSyncing(rig.Site.DeviceId);
            rig.Manager.SyncNow();
            Assert.Equal(SyncManager.SyncTaskStatus.None, rig.Manager.GetSyncTaskInfo(rig.Site.DeviceId).Status);
        }
    }
}
