/*
 * Runs the plug-in end to end. It starts a Cloud Link unit, adds a simulated face reader, writes
 * the role configuration and the device entity as JSON that points at both, and starts the
 * plug-in. Then it polls the sync status until a success is recorded. After that it checks the
 * synced counts, the unit's interface, two card presentations and their swipes at the unit, and
 * that changes on the engine move the repository's change timestamp. A second test only requires
 * that Start does not throw on a new role's empty configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CloudLink;
using Genetec.Sdk.Credentials;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.Coverages;
using Newtonsoft.Json;
using Torvinix.DevicePlugin;
using Torvinix.ModelHelper.Models;
using TorvinixDeviceSyncer;
using Xunit;

namespace Torvinix.Tests
{
    // The plug-in as the host starts it: SyncSite on the Genetec stand-in, a simulated device and an in-process Cloud Link unit.
    [Collection("Devices")]
    public class DevicePluginTests
    {
        [Fact]
        public async Task PluginSyncsItsDeviceReportsCardsAndUnlocksTheDoorTheUnitGrants()
        {
            // Also the key for the simulator lookups and for the removal in finally.
            const uint id = 541200001;
            // The unit's card list holds C0FFEE01, the card that is later presented and that the
            // device does not know. Port 0 lets the unit take a free port, which is read back
            // through unit.Port.
            await using var unit = new CloudLinkUnit("admin", "secret", new[] { "C0FFEE01" }, 0, TimeSpan.FromSeconds(1)) { LogToConsole = false };
            await unit.StartAsync();
            DeviceSimulator.AddDevice(id, BS2DeviceTypeEnum.VISUAL_FACE_READER, "127.0.0.21");
            var site = new SyncSite(id);
            // The channel and interface names must match the lookup on unit.Channels further down.
            // The unitguid links this device to the cloudlinkunits entry of the role
            // configuration.
            var link = new DeviceUnitConfiguration
            {
                unitguid = Guid.NewGuid(), channelname = "Site", interfaceName = "TVX-1", inputs = new List<string>(),
                outputs = new List<string> { "Front lock", "Back lock" }, readers = new List<string> { "Front reader", "Back reader" }
            };
            // The role configuration carries the server port, the card formats and the unit's host
            // and credentials, keyed by the same unitguid as the device's link.
            site.Role.SpecificConfiguration = JsonConvert.SerializeObject(new TorvinixDevicePluginConfiguration
            {
                settings = new DevicePluginGlobalSettings
                {
                    serverport = 51221,
                    cardConfig = new CardConfig { csnCardConfig = new CSNCardConfig(), wiegandCardConfig = new WiegandCardConfig { inputmaskformatlist = new List<int> { 1 } } }
                },
                cloudlinkunits = { new CloudLinkModel { unitguid = link.unitguid, unithost = "127.0.0.1:" + unit.Port, unituname = "admin", unitpwd = "secret" } }
            });
            // The IP matches the address the simulator was given, so the plug-in reaches this
            // simulated device.
            site.DeviceEntity.Xml = JsonConvert.SerializeObject(new { DeviceType = "BioStation 3", deviceIP = "127.0.0.21", devicePort = 51211, cloudlinkunit = link });
            var plugin = new TorvinixDevicePlugin();
            try
            {
                plugin.Start(site.Engine, site.Role.Guid);
                SyncManager.SyncTaskInfo task = default;
                // Up to 60 one-second polls, stopping once a success timestamp is set.
                // SingleOrDefault yields default while no task is listed, so the loop keeps
                // waiting in that case.
                for (int i = 0; i < 60 && task.LastSuccessTimestamp == default; i++)
                {
                    await Task.Delay(1000);
                    // No task is listed until the status monitor has written the device's state.
                    task = site.Engine.RequestManager.SendRequest<SyncStatusMonitor.SyncStatusInfoRequest, SyncStatusMonitor.SyncStatusInfo>(new SyncStatusMonitor.SyncStatusInfoRequest()).SyncTasks.SingleOrDefault();
                }
                Assert.Equal((2, 2, 4), (task.SyncedDoorCount, task.SyncedScheduleCount, task.SyncedUserCount));
                var iface = unit.Channels["Site"].Interfaces["TVX-1"];
                Assert.True(iface.Connected);

                // Alice's card was synced: the device decides and the unit is told. An unknown card is asked of the unit.
                var alice = DeviceSimulator.PresentCard(id, Convert.FromHexString("1A2B3C4D".PadLeft(64, '0')));
                var unknown = DeviceSimulator.PresentCard(id, Convert.FromHexString("C0FFEE01".PadLeft(64, '0')));
                Assert.NotEqual((ushort)BS2EventCodeEnum.IDENTIFY_FAIL, alice.code);
                Assert.Equal((ushort)BS2EventCodeEnum.IDENTIFY_FAIL, unknown.code);
                // The closure reads the device's events again on every call and looks for an
                // unlock of the door where the unknown card was presented.
                Func<bool> unlocked = () => DeviceSimulator.Device(id).Events.Any(e => e.code == (ushort)BS2EventCodeEnum.DOOR_UNLOCKED && e.doorID == unknown.doorID);
                // Waits up to 100 times 100 ms for the unit's answer to open the door.
                for (int i = 0; i < 100 && !unlocked(); i++)
                {
                    await Task.Delay(100);
                }
                Assert.True(unlocked());
                // Alice's swipe is reported as offline, and its Granted string follows whether the
                // device's own event was ACCESS_GRANTED.
                Assert.Contains(iface.Swipes, s => s.CardCode == "1A2B3C4D" && !s.Online && s.Granted == (alice.code == (ushort)BS2EventCodeEnum.ACCESS_GRANTED).ToString());
                Assert.Contains(iface.Swipes, s => s.CardCode == "C0FFEE01" && s.Online && s.Granted == "True");

                // A credential added, a schedule changed, a cardholder deleted: each is a change for the sync engine.
                var repository = ((SyncManager)typeof(TorvinixDevicePlugin).GetField("_syncManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin)).GscRepository;
                foreach (Action change in new Action[]
                {
                    () => site.Engine.Add(new Credential("Erin's card", new RawCardCredentialFormat("E1", 8))),
                    () => site.OfficeHours.Coverage = new DailyCoverage(),
                    () => site.Engine.Remove(site.Dave.Guid),
                })
                {
                    // Taken before the change, and the assert follows at once, so the repository
                    // must stamp the change while the change call itself runs.
                    var before = DateTime.UtcNow;
                    change();
                    Assert.True(repository.LastChangeTimestamp >= before);
                }
            }
            finally
            {
                // Runs even when an assert fails, so the plug-in is shut down and the simulated
                // device is removed.
                plugin.Dispose();
                DeviceSimulator.RemoveDevice(id);
            }
        }

        [Fact]
        public void PluginStartsWithTheEmptyConfigurationOfANewRole()
        {
            var engine = new Genetec.Sdk.Engine();
            // An empty SpecificConfiguration, as a new role has. The test passes if Start returns
            // without throwing.
            var role = engine.Add(new Role("Torvinix plug-in") { SpecificConfiguration = "" });
            using var plugin = new TorvinixDevicePlugin();
            plugin.Start(engine, role.Guid);
        }
    }
}
