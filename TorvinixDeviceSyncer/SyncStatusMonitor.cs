/*
 * Runs a low-priority background thread that, about every ten seconds, refreshes a JSON
 * sync-status snapshot on each plugin-owned custom entity of the Torvinix device type, and answers
 * status requests from those snapshots. For each entity the loop reads a device ID from XmlExtra
 * and takes that device's task info from the SyncManager. It adds the entity's Guid, its running
 * state and the device type parsed from the JSON in Xml, then stores the serialized result in
 * StateExtra. OnSyncTasksInfoRequestReceived deserializes those stored values rather than querying
 * per device, so its task list reflects the last refresh. Start launches the loop; Shutdown only
 * sets a flag the loop checks between cycles.
 */
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workflows;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


namespace TorvinixDeviceSyncer
{
    // This class monitors the status of the Sync operations and reports it to the user.
    public class SyncStatusMonitor
    {
        /// <summary>
        /// No-op reporter used when the constructor receives no reporter, so the loop can call the
        /// reporter without null checks.
        /// </summary>
        private class NullSyncStatusMonitorReporter : ISyncManagerStatusReporter
        {
            public void SyncManager_ReportError(Exception e, string message)
            {
            }

            public void SyncManager_ReportInformation(string message)
            {
            }

            public void SyncManager_ReportWarning(string message)
            {
            }
        }

        public class SyncStatusInfo
        {
            public SyncManager.SyncStatus SyncStatus { get; set; }
            public Exception LastError { get; set; }
            public DateTime LastTriggerTimestamp { get; set; }

            public List<SyncManager.SyncTaskInfo> SyncTasks { get; set; }
        }

        public class SyncStatusInfoRequest
        {
            public string operationtype { get; set; }
        }


        /// <summary>
        /// SyncTick is the sleep step of the idle wait, and _syncInterval is the minimum wait
        /// before each refresh.
        /// </summary>
        public static readonly TimeSpan SyncTick = TimeSpan.FromSeconds(5);
        private readonly TimeSpan _syncInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Entities count as Torvinix devices only when their CustomEntityType equals this Guid and
        /// the plugin owns them.
        /// </summary>
        public static readonly Guid TorvinixDeviceCustomEntityTypeGuid = new Guid("6D0B6DA5-F152-4490-B38E-5082B6C2B043");
        private readonly Logger _logger;
        private readonly Thread _monitorThread;
        private readonly ISyncManagerStatusReporter _statusReporter;
        private readonly SyncManager _syncManager;
        private readonly IEngine _engine;
        /// <summary>
        /// The loop reads this only at the start of each cycle, so after Shutdown the thread exits
        /// once the current wait and refresh finish.
        /// </summary>
        private bool _shutdownRequested;

        public SyncStatusMonitor(IEngine engine, SyncManager syncManager, ISyncManagerStatusReporter statusReporter = null)
        {
            _engine = engine;
            _logger = Logger.CreateInstanceLogger(this);
            _syncManager = syncManager;
            _monitorThread = new Thread(syncStatusMonitorLoop);
            _statusReporter = statusReporter ?? new NullSyncStatusMonitorReporter();
        }

        private void syncStatusMonitorLoop()
        {
            _logger.TraceInformation("Sync Status Monitor started. Initializing...");
            _statusReporter.SyncManager_ReportInformation("Initializing Sync Status Monitor...");
            // The priority is lowered from inside the thread itself, once it has started.
            _monitorThread.Priority = ThreadPriority.Lowest;

            while (!this._shutdownRequested)
            {
                try
                {
                    var timestamp = DateTime.UtcNow;
                    _logger.TraceInformation($"Start idling: SyncStatus ts={timestamp}");

                    // Polls in 5-second ticks until more than 10 seconds have passed since
                    // timestamp, so each refresh starts roughly 10 to 15 seconds after the idle
                    // wait began.
                    while (true)
                    {
                        if ((timestamp + _syncInterval) < DateTime.UtcNow)
                        {
                            _logger.TraceDebug($"SyncStatus Monitor not time to get data yet.");
                            break;
                        }

                        Thread.Sleep(SyncTick);
                    }

                    try
                    {
                        _logger.TraceInformation("Refreshing the SycnStatus entities now...");

                        // The entity list is materialized first; a failure on one entity is logged
                        // in the inner catch and the loop goes on to the next.
                        foreach (var torvinixDeviceEntity in getTorvinixDeviceCustomEntities().ToList())
                        {
                            try
                            {
                                // XmlExtra must parse as a uint; anything else throws here and
                                // skips this entity.
                                var deviceId = uint.Parse(torvinixDeviceEntity.XmlExtra);
                                var syncTaskInfo = _syncManager.GetSyncTaskInfo(deviceId);

                                syncTaskInfo.DeviceGuid = torvinixDeviceEntity.Guid;
                                syncTaskInfo.IsDeviceOnline = torvinixDeviceEntity.RunningState == State.Running;

                                var deviceSettings = JsonConvert.
                                    DeserializeObject<DeviceSettings>(torvinixDeviceEntity.Xml);

                                syncTaskInfo.DeviceType = deviceSettings.DeviceType;

                                var currentState = JsonConvert.
                                    SerializeObject(syncTaskInfo);

                                _logger.TraceDebug($"Sync Status for Device {deviceId}: {currentState}");

                                // StateExtra is assigned only when the JSON differs, so an
                                // unchanged status causes no write to the entity.
                                if (torvinixDeviceEntity.StateExtra != currentState)
                                {
                                    torvinixDeviceEntity.StateExtra = currentState;
                                }
                            }
                            catch(Exception ex)
                            {
                                _logger.TraceError(ex, "Failed to refresh the Sync Status entities.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.TraceError(ex, "Failed to refresh the Sync Status entities.");
                    }
                }
                catch (OperationCanceledException)
                {
                    // OperationCanceledException is logged as a cancellation and other errors are
                    // reported; either way the outer while loop keeps running until shutdown is
                    // requested.
                    _logger.TraceInformation("SycnStatus Monitor cancelled.");
                    _statusReporter.SyncManager_ReportInformation("Sync Status Monitor cancelled.");
                }
                catch (Exception e)
                {
                    _logger.TraceError(e, "Error while monitoring SycnStatus");
                    _statusReporter.SyncManager_ReportError(e, "Error while monitoring SycnStatus");
                }
            }
            _logger.TraceInformation("Sync Status Monitor terminated.");
            _statusReporter.SyncManager_ReportInformation("Sync Status Monitor terminated.");
        }

        /// <summary>
        /// Filters all custom entities from the engine down to the Torvinix device type owned by
        /// this plugin.
        /// </summary>
        private List<CustomEntity> getTorvinixDeviceCustomEntities()
        {
            return _engine.GetEntities<CustomEntity>(EntityType.CustomEntity).
                Where(x => x.CustomEntityType == TorvinixDeviceCustomEntityTypeGuid && x.IsOwnedByPlugin).
                ToList();
        }

        public void Start()
        {
            _monitorThread.Start();
        }

        public void Shutdown()
        {
            _shutdownRequested = true;
        }

        public void OnSyncTasksInfoRequestReceived(SyncStatusInfoRequest request, RequestCompletion<SyncStatusInfo> response)
        {
            _logger.TraceInformation("SyncTasksInfoRequest received.");

            // Entities without a stored snapshot are skipped, so devices not yet refreshed by the
            // loop are missing from the response.
            var syncTasks = getTorvinixDeviceCustomEntities().
                Where(x => x.StateExtra != null).
                Select(x => JsonConvert.DeserializeObject<SyncManager.SyncTaskInfo>(x.StateExtra)).ToList();

            var responseObj = new SyncStatusInfo
            {
                SyncStatus = _syncManager.Status,
                LastError = _syncManager.LastError,
                LastTriggerTimestamp = _syncManager.LastSyncTriggerTimestamp,                
                SyncTasks = syncTasks
            };
            

            response.SetResponse(responseObj);

            _logger.TraceInformation($"SyncTasksInfoResponse sent. {responseObj}");
        }
    }
}
