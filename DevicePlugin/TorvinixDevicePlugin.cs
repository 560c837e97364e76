/*
 * Runs a Security Center plug-in role that links Torvinix access devices to Security Center and to
 * Cloud Link units. OnPluginStart reads the role's JSON configuration and the plug-in-owned device
 * entities into _devices. It then logs in to each Cloud Link unit, registers the devices'
 * interfaces there, starts the sync engine and status monitor, and finally starts the device SDK
 * and connects the devices that have an IP address. Connection events mark the entity running,
 * tell the unit and start monitoring and syncing. Card events from the SDK log callback go to the
 * unit as swipes, and the unit's polling responses unlock or release a door through the SDK.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Newtonsoft.Json;
using Torvinix.ModelHelper.Models;
using Torvinix.RIOAPIHelper;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer;
using TorvinixDeviceSyncer.GscRequests;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Services;

namespace Torvinix.DevicePlugin
{
    /// <summary>The role's configuration (JSON): the plug-in's settings and the Cloud Link units it serves.</summary>
    public class TorvinixDevicePluginConfiguration
    {
        /// <summary>
        /// The initializer keeps settings non-null when the JSON leaves the property out.
        /// </summary>
        public DevicePluginGlobalSettings settings { get; set; } = new DevicePluginGlobalSettings();
        /// <summary>
        /// Empty when the JSON names no unit, so no Cloud Link is started.
        /// </summary>
        public List<CloudLinkModel> cloudlinkunits { get; set; } = new List<CloudLinkModel>();
    }

    /// <summary>
    /// The Security Center device plug-in: connects the Torvinix devices of its role, keeps them in step with
    /// Security Center, reports their card events to the Cloud Link units and carries out the units' answers.
    /// Each device is a plug-in-owned custom entity: XmlExtra = device id, Xml = its DeviceSettings,
    /// DeviceProperties (no IP: the device dials in) and DeviceConfiguration in one JSON object.
    /// Cloud Link reader i and output i stand for the device's door on relay port i.
    /// </summary>
    public class TorvinixDevicePlugin : Genetec.Sdk.Plugin.Plugin, IEntitiesHandler
    {
        /// <summary>
        /// Per-instance logger, created in the constructor so it exists before OnPluginStart runs.
        /// </summary>
        private readonly Logger _logger;
        /// <summary>
        /// One SDK instance serves every device; it holds their connections and callbacks and is
        /// released last in Dispose.
        /// </summary>
        private readonly SDKHelperClass _sdk = new SDKHelperClass();
        /// <summary>
        /// Only units whose login succeeded are stored here, keyed by unit guid. The handlers look
        /// units up with TryGetValue, so devices of a unit that failed to log in are simply not
        /// reported.
        /// </summary>
        private readonly Dictionary<Guid, RIOHelper> _units = new Dictionary<Guid, RIOHelper>();
        /// <summary>
        /// A snapshot taken once in OnPluginStart. Lookups use FirstOrDefault, so an unknown id
        /// yields the default tuple, whose null Config the handlers test for.
        /// </summary>
        private List<(Guid Entity, uint Id, string Name, DeviceSettings Settings, DeviceProperties Address, DeviceConfiguration Config)> _devices = new();
        /// <summary>
        /// Global settings: the SDK server port and the card configuration used when a device has
        /// none of its own.
        /// </summary>
        private DevicePluginGlobalSettings _settings;
        private SyncManager _syncManager;
        private SyncStatusMonitor _statusMonitor;

        public TorvinixDevicePlugin()
        {
            _logger = Logger.CreateInstanceLogger(this);
        }

        protected override void OnPluginLoaded()
        {
        }

        protected override void OnPluginStart()
        {
            // The role's SpecificConfiguration holds the TorvinixDevicePluginConfiguration JSON; a
            // JSON null falls back to the defaults.
            var role = Engine.GetEntity<Role>(PluginGuid);
            var configuration = JsonConvert.DeserializeObject<TorvinixDevicePluginConfiguration>(role.SpecificConfiguration) ?? new TorvinixDevicePluginConfiguration();
            _settings = configuration.settings;
            // XmlExtra must hold the device id as a decimal uint, or uint.Parse throws and the
            // start stops here. The same Xml JSON is read three times, once into each part.
            _devices = Engine.GetEntities<CustomEntity>(EntityType.CustomEntity)
                .Where(e => e.CustomEntityType == SyncStatusMonitor.TorvinixDeviceCustomEntityTypeGuid && e.IsOwnedByPlugin)
                .Select(e => (e.Guid, uint.Parse(e.XmlExtra), e.Name, JsonConvert.DeserializeObject<DeviceSettings>(e.Xml),
                    JsonConvert.DeserializeObject<DeviceProperties>(e.Xml), JsonConvert.DeserializeObject<DeviceConfiguration>(e.Xml)))
                .ToList();
            // Units are started before the SDK, so their interfaces exist before any device
            // connects; each login is waited for in turn.
            configuration.cloudlinkunits.ForEach(StartCloudLink);

            // Each call opens a new SqlConnection on the plug-in's database; the sync engine and
            // the biometrics provider share this factory.
            Func<SqlConnection> database = () => new SqlConnection(DatabaseConnectionString);
            _syncManager = new SyncManager(Engine, _sdk, database, new RepositoryFactoryForDevicePlugin(), new ServiceFactoryForDevicePlugin(), PluginGuid, role);
            _statusMonitor = new SyncStatusMonitor(Engine, _syncManager);
            var biometrics = new BiometricsDataActionProvider(database);
            Engine.RequestManager.AddRequestHandler<SyncStatusMonitor.SyncStatusInfoRequest, SyncStatusMonitor.SyncStatusInfo>(_statusMonitor.OnSyncTasksInfoRequestReceived);
            Engine.RequestManager.AddRequestHandler(biometrics.CreateAction());
            // The filter string is the serialized BiometricsDataRequest; AddColumns returns the
            // same table, so the columns exist before FillBiometricData writes rows.
            Engine.ReportManager.AddCustomReportHandler(CustomReportId.Value,
                (filter, table) => biometrics.FillBiometricData(BiometricsDataRequest.Deserialize(filter), BiometricsDataTable.AddColumns(table)));
            // The handlers are attached after the sync engine starts, so Security Center changes
            // made before that point are not counted.
            _syncManager.Start();
            _statusMonitor.Start();
            Engine.EntitiesAdded += HandleEntitiesAdded;
            Engine.EntitiesInvalidated += HandleEntitiesInvalidated;
            Engine.EntitiesRemoved += HandleEntitiesRemoved;

            // A device is set up when it connects: at once for those connected by IP, later for those that dial in.
            _sdk.DeviceConnectionEvent += OnDeviceConnection;
            // Card and other device events arrive through OnDeviceLog with the device id.
            _sdk.CallbackFuncForLogs(OnDeviceLog);
            // On failure the start ends here: no IP device is connected, while the Cloud Link
            // units and the sync engine started above keep running.
            if (!_sdk.InitializeSDK(_settings.serverport))
            {
                _logger.TraceError($"The device SDK did not start on port {_settings.serverport}: {_sdk.GetLastErrorDescription()}");
                return;
            }
            // Devices without an IP dial in instead and are only handled when their connection
            // event arrives.
            foreach (var device in _devices.Where(d => !string.IsNullOrEmpty(d.Address.deviceIP)))
            {
                // A device at that address that answers with another id is only logged; the
                // connection is not undone.
                if (!_sdk.ConnectDevice(device.Address.deviceIP, out uint id, device.Address.devicePort) || id != device.Id)
                {
                    _logger.TraceError($"Device {device.Id} ({device.Name}) is not at {device.Address.deviceIP}:{device.Address.devicePort}: {_sdk.GetLastErrorDescription()}");
                }
            }
        }

        private void StartCloudLink(CloudLinkModel unit)
        {
            // "host:8443" gives port 8443, and a bare "host" gives 443; a port that is not a valid
            // ushort makes ushort.Parse throw.
            string[] host = unit.unithost.Split(':');
            var rio = new RIOHelper(unit.unitguid, host[0], host.Length > 1 ? ushort.Parse(host[1]) : (ushort)443, unit.unituname, unit.unitpwd, new ConcurrentDictionary<string, string>());
            // Attached before login so that connection changes during login are logged too.
            rio.CloudLinkConnectionEvent += (sender, e) => OnCloudLinkConnection(unit, (CloudLinkConnectionEventArgs)e);
            if (!rio.LoginAsync().GetAwaiter().GetResult())
            {
                _logger.TraceError($"Cloud Link {unit.unithost}: login failed. {rio.GetLastErrorDescription()}");
                // A failed unit is disposed and left out of _units, so its devices get no Cloud
                // Link traffic.
                rio.Dispose();
                return;
            }
            _units[unit.unitguid] = rio;
            rio.PollingResponseEvent += OnPollingResponse;
            // Devices with no cloudlinkunit never match, because the null-conditional gives a null
            // guid.
            var devices = _devices.Where(d => d.Config.cloudlinkunit?.unitguid == unit.unitguid).ToList();
            foreach (var device in devices)
            {
                var c = device.Config.cloudlinkunit;
                // The model falls back to DeviceType when DeviceTypeModel is null; Item1 tells
                // whether the interface was created and Item2 carries the error text.
                var created = rio.UpdateNewDeviceAsync(c.channelname, c.interfaceName, "Torvinix", device.Settings.DeviceTypeModel ?? device.Settings.DeviceType, device.Name, c.inputs, c.outputs, c.readers).GetAwaiter().GetResult();
                _logger.TraceInformation($"Cloud Link {unit.unithost}: interface {c.interfaceName} of device {device.Id} " + (created.Item1 ? "created" : "not created: " + created.Item2));
            }
            // One polling task per distinct channel, so devices sharing a channel are polled once.
            devices.Select(d => d.Config.cloudlinkunit.channelname).Distinct().ToList().ForEach(rio.StartPollingTask);
        }

        private void OnCloudLinkConnection(CloudLinkModel unit, CloudLinkConnectionEventArgs args)
        {
            if (args.cloudLinkConnected)
            {
                _logger.TraceInformation($"Cloud Link {unit.unithost} is reachable again");
            }
            else
            {
                _logger.TraceWarning($"Cloud Link {unit.unithost} is unreachable");
            }
        }

        // Security Center changes: the sync engine syncs 30 s after the last one it counts.
        public void HandleEntitiesAdded(object sender, EntitiesAddedEventArgs e) => _syncManager.GscRepository.UpdateLastChangeTimestamp(e.Entities, GscEntityChangeType.Added);

        /// <summary>
        /// Counted as updates; like the other two handlers this only records a change time for the
        /// sync engine.
        /// </summary>
        public void HandleEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e) => _syncManager.GscRepository.UpdateLastChangeTimestamp(e.Entities, GscEntityChangeType.Updated);

        public void HandleEntitiesRemoved(object sender, EntitiesRemovedEventArgs e) => _syncManager.GscRepository.UpdateLastChangeTimestamp(e.Entities, GscEntityChangeType.Removed);

        private void OnDeviceConnection(object sender, EventArgs e)
        {
            var args = (DeviceConnectionEventArgs)e;
            // An id not in _devices yields the default tuple; its null Config ends the handler, so
            // devices not owned by this role are ignored.
            var device = _devices.FirstOrDefault(d => d.Id == args.deviceID);
            if (device.Config == null)
            {
                return;
            }
            _logger.TraceInformation($"Device {device.Id} ({device.Name}) " + (args.deviceConnected ? "connected" : "disconnected"));
            // The entity's running state follows the device connection.
            Engine.GetEntity<CustomEntity>(device.Entity).RunningState = args.deviceConnected ? State.Running : State.NotRunning;
            var unit = device.Config.cloudlinkunit;
            if (unit != null && _units.TryGetValue(unit.unitguid, out var rio))
            {
                // Runs on a pool thread so the SDK event returns at once; a failed update is
                // logged with the unit's last error.
                Task.Run(async () => _logger.TraceInformation($"Cloud Link: interface {unit.interfaceName} marked " + (args.deviceConnected ? "connected" : "disconnected")
                    + (await rio.UpdateDeviceConnectionStatusAsync(unit.channelname, unit.interfaceName, args.deviceConnected) ? "" : " - failed: " + rio.GetLastErrorDescription())));
            }
            if (args.deviceConnected)
            {
                // The device is allowed, set up for Genetec-style monitoring with its own or the
                // global card configuration, then monitored and added to syncing, in that order,
                // on a pool thread.
                Task.Run(() =>
                {
                    _sdk.AllowDevice(device.Id);
                    _sdk.ConfigureDeviceForMonitoring(device.Id, device.Config.cardConfig ?? _settings.cardConfig, IntegrationClients.GENETEC);
                    _sdk.StartMonitoring(device.Id);
                    _syncManager.StartSyncing(device.Id);
                    _logger.TraceInformation($"Device {device.Id} ({device.Name}) configured, monitored and syncing");
                });
            }
        }

        // A card event: reported with the device's decision, or asked of the unit when the device does not know the card.
        private void OnDeviceLog(uint deviceId, IntPtr log, uint temperature)
        {
            // The pointer is only valid during the callback, so the event is copied out before any
            // await.
            var ev = Marshal.PtrToStructure<BS2Event>(log);
            // Keeps the high byte only, so every sub-code maps to its main event code: for
            // example, 0x1234 becomes 0x1200.
            var code = (BS2EventCodeEnum)(ev.code & 0xFF00);
            // Leading zero bytes are dropped: {0,0,0x12,0x34} gives "1234" and 16 bits. A card of
            // all zeros leaves nothing and is ignored.
            byte[] card = ev.cardID.SkipWhile(b => b == 0).ToArray();
            var unit = _devices.FirstOrDefault(d => d.Id == deviceId).Config?.cloudlinkunit;
            if (card.Length == 0 || unit == null || !_units.TryGetValue(unit.unitguid, out var rio)
                || code is not (BS2EventCodeEnum.ACCESS_GRANTED or BS2EventCodeEnum.ACCESS_DENIED or BS2EventCodeEnum.IDENTIFY_FAIL))
            {
                return;
            }
            Task.Run(async () =>
            {
                // The door of the event gives its relay port, which indexes the unit's readers.
                // With no matching door the port is 0, so the first reader is used; a port past
                // the list gives a null reader.
                string reader = unit.readers.ElementAtOrDefault(Doors(deviceId).FirstOrDefault(d => d.doorID == ev.doorID)?.relay?.port ?? 0);
                string cardCode = Convert.ToHexString(card), bitCount = (card.Length * 8).ToString(), granted = (code == BS2EventCodeEnum.ACCESS_GRANTED).ToString();
                // IDENTIFY_FAIL means the device did not know the card, so the unit is asked to
                // decide online. Otherwise the device's decision and the event time, as Unix
                // seconds in round-trip format, are reported offline.
                bool online = code == BS2EventCodeEnum.IDENTIFY_FAIL, sent = online
                    ? await rio.OnlineCardSwipeAsync(unit.channelname, unit.interfaceName, reader, bitCount, cardCode)
                    : await rio.OfflineCardSwipeAsync(unit.channelname, unit.interfaceName, reader, DateTimeOffset.FromUnixTimeSeconds(ev.dateTime).ToString("o"), bitCount, cardCode, granted);
                _logger.TraceInformation($"Cloud Link: card {cardCode} ({bitCount} bits) at {unit.interfaceName}/{reader} "
                    + (online ? "asked online (unknown to the device)" : "reported with the device's decision, granted: " + granted) + (sent ? "" : " - failed: " + rio.GetLastErrorDescription()));
            });
        }

        // The unit's answer: a grant or an output set/pulse unlocks the door, an output clear releases it.
        private void OnPollingResponse(object sender, EventArgs e)
        {
            var args = (PollingResponseEventArgs)e;
            var r = args.pollingResp;
            // A grant unlocks even when outputAction is CLEAR; a CLEAR without a grant releases
            // the door; anything else is treated as a denial.
            bool granted = r.isAccessGranted, unlock = granted || r.outputAction is "SET" or "PULSE";
            if (!unlock && r.outputAction != "CLEAR")
            {
                _logger.TraceInformation($"Cloud Link: access denied at {r.readerInterface}/{r.readerLabel}");
                return;
            }
            // Grants are matched on the reader interface and output actions on the output
            // interface, within the unit that answered.
            var device = _devices.FirstOrDefault(d => d.Config.cloudlinkunit?.unitguid == args.cloudLinkUnitGuid
                && d.Config.cloudlinkunit.interfaceName == (granted ? r.readerInterface : r.outputInterface));
            var unit = device.Config?.cloudlinkunit;
            // The label's position in readers or outputs is the relay port: for outputs ["A","B"],
            // label "B" gives port 1. A missing label or device gives -1, which no byte port
            // matches.
            int port = unit == null ? -1 : granted ? unit.readers.IndexOf(r.readerLabel) : unit.outputs.IndexOf(r.outputLabel);
            var door = device.Config == null ? null : Doors(device.Id).FirstOrDefault(d => d.relay != null && d.relay.port == port);
            if (door == null)
            {
                _logger.TraceWarning($"Cloud Link: no door for {r.readerInterface ?? r.outputInterface} on relay port {port}");
                return;
            }
            var doors = new List<uint> { door.doorID };
            if (unlock)
            {
                // Only this one door of the device is unlocked or released, as a single action.
                _sdk.UnlockDoor(doors, device.Id, (int)LockUnlockOption.SINGLE_UNLOCK);
            }
            else
            {
                _sdk.ReleaseDoor(doors, device.Id, (int)LockUnlockOption.SINGLE_RELEASE);
            }
            _logger.TraceInformation($"Cloud Link: door {door.doorID} ({door.name}) of device {device.Id} " + (unlock ? "unlocked" : "released"));
        }

        /// <summary>
        /// Asks the device through the SDK on every call; nothing is cached.
        /// </summary>
        private List<DeviceDoorConfiguration> Doors(uint deviceId) => _sdk.GetAllDoors(deviceId).deviceDoorConfigurations;

        protected override void Dispose(bool disposing)
        {
            // _syncManager is set only once OnPluginStart got that far, so a plug-in that never
            // started skips detaching.
            if (_syncManager != null)
            {
                Engine.EntitiesAdded -= HandleEntitiesAdded;
                Engine.EntitiesInvalidated -= HandleEntitiesInvalidated;
                Engine.EntitiesRemoved -= HandleEntitiesRemoved;
            }
            foreach (var rio in _units.Values)
            {
                rio.Dispose();
            }
            // The status monitor is shut down before the sync engine it reads from.
            _statusMonitor?.Shutdown();
            _syncManager?.Shutdown();
            // Detached before the devices are disconnected, so OnDeviceConnection no longer reacts
            // to them.
            _sdk.DeviceConnectionEvent -= OnDeviceConnection;
            // Covers dial-in devices too, since every device in the snapshot is stopped and
            // disconnected.
            foreach (var device in _devices)
            {
                _sdk.StopMonitoring(device.Id);
                _sdk.DisconnectDevice(device.Id);
            }
            // Released last, because every call above still goes through the SDK.
            _sdk.ReleaseSDK();
            _logger.TraceInformation("Torvinix device plug-in stopped");
        }
    }
}
