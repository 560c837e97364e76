/*
 * Checks the SyncStatusMonitor on a rig that has finished its first sync. The test registers the
 * monitor's request handler and asks once before Start. It then starts the monitor and polls the
 * device entity's StateExtra until a SyncTaskInfo is written there as JSON, and checks that object
 * and a second request's answer.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorvinixDeviceSyncer;
using Xunit;
using static TorvinixDeviceSyncer.SyncStatusMonitor;

namespace Torvinix.Tests
{
    // The sync status written into the device's custom entity and answered on request.
    [Collection("Devices")]
    public class SyncStatusMonitorTests
    {
        [Fact]
        public async Task WritesEachDeviceStatusAndAnswersTheRequest()
        {
            using var rig = new SyncRig(541100004, "127.0.0.14");
            await rig.StartAsync();
            var monitor = new SyncStatusMonitor(rig.Site.Engine, rig.Manager);
            rig.Site.Engine.RequestManager.AddRequestHandler<SyncStatusInfoRequest, SyncStatusInfo>(monitor.OnSyncTasksInfoRequestReceived);
            // Asked before the monitor has written any device's state.
            Assert.Empty(rig.Site.Engine.RequestManager.SendRequest<SyncStatusInfoRequest, SyncStatusInfo>(new SyncStatusInfoRequest()).SyncTasks);
            monitor.Start();
            try
            {
                // Polls up to 300 times at 100 ms, about 30 seconds.
                for (var i = 0; i < 300 && rig.Site.DeviceEntity.StateExtra == null; i++)
                {
                    await Task.Delay(100);
                }

                var written = JsonConvert.DeserializeObject<SyncManager.SyncTaskInfo>(rig.Site.DeviceEntity.StateExtra);
                // The device type comes from the DeviceType in the entity's Xml set by SyncSite.
                Assert.Equal((rig.Site.DeviceId, rig.Site.DeviceEntity.Guid, "BioStation 3", true), (written.DeviceId, written.DeviceGuid, written.DeviceType, written.IsDeviceOnline));
                Assert.Equal((SyncManager.SyncTaskStatus.Idle, 2, 4), (written.Status, written.SyncedDoorCount, written.SyncedUserCount));

                var response = rig.Site.Engine.RequestManager.SendRequest<SyncStatusInfoRequest, SyncStatusInfo>(new SyncStatusInfoRequest());
                Assert.Equal(SyncManager.SyncStatus.Idle, response.SyncStatus);
                Assert.Equal(rig.Site.DeviceId, response.SyncTasks.Single().DeviceId);
                Assert.Equal(2, response.SyncTasks.Single().SyncedScheduleCount);
            }
            finally
            {
                // Runs even when an assert fails, and before the rig is disposed at the end of the
                // method.
                monitor.Shutdown();
            }
        }
    }
}
