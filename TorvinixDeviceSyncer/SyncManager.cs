/*
 * Keeps a set of devices in step with GSC data. Each device has a background task that runs one
 * download, sync and upload pass each time it is triggered. Start, Stop and trigger requests pass
 * through a channel and are handled one at a time on a manager thread. A second monitor thread
 * loads the GSC caches, then loops: it waits until every device task is idle, waits for a trigger,
 * refreshes GSC and biometrics, and then signals each device's semaphore. The class must be built,
 * then Start called once; Shutdown stops the tasks and joins both threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Services;
using TorvinixDeviceSyncer.Tools;

using Logger = Genetec.Sdk.Diagnostics.Logging.Core.Logger;

namespace TorvinixDeviceSyncer
{
    /// <summary>
    /// The two threads share the task and semaphore dictionaries, _syncNow and _shutdownRequested.
    /// Only the monitor thread writes _syncStatus and _syncCount.
    /// </summary>
    public class SyncManager
    {
        /// <summary>
        /// Overall phase, written only by the monitor thread. It begins at Initializing because
        /// that is the default zero value of the field.
        /// </summary>
        public enum SyncStatus : ushort
        {
            Initializing = 0,
            Refreshing = 1,
            Syncing = 2,
            Idle = 3,
            Shutdown = 4,
        }

        /// <summary>
        /// Per-device phase, written by that device's task thread. None is only returned by
        /// GetSyncTaskInfo for a device that has no task.
        /// </summary>
        public enum SyncTaskStatus : ushort
        {
            None = 0,
            Idle = 1,
            Initializing = 2,
            Downloading = 3,
            DownloadingBiometrics = 4,
            Syncing = 5,
            Uploading = 6,
            Shutdown = 7,
        }

        /// <summary>
        /// Start and Stop come from the public methods and SyncNow from the monitor thread.
        /// Shutdown only makes managerLoop return.
        /// </summary>
        private enum SyncOp : ushort
        {
            Start = 0,
            Stop = 1,
            SyncNow = 2,
            Shutdown = 3,
        }

        /// <summary>
        /// Snapshot built by GetSyncTaskInfo from one task's SyncDevice collections at the moment
        /// of the call.
        /// </summary>
        public struct SyncTaskInfo
        {
            public uint DeviceId { get; set; }
            public Guid DeviceGuid { get; set; }
            public string DeviceType { get; set; }
            public bool IsDeviceOnline { get; set; }
            public SyncTaskStatus Status { get; set; }
            public Exception LastError { get; set; }
            public DateTime LastTriggerTimestamp { get; set; }
            public DateTime LastSuccessTimestamp { get; set; }
            public int SyncedDoorCount { get; set; }
            public int SyncedScheduleCount { get; set; }
            public int SyncedAccessLevelCount { get; set; }
            public int SyncedAccessGroupCount { get; set; }
            public int SyncedUserCount { get; set; }
            public int SyncingDoorCount { get; set; }
            public int SyncingScheduleCount { get; set; }
            public int SyncingAccessLevelCount { get; set; }
            public int SyncingAccessGroupCount { get; set; }
            public int SyncingUserCount { get; set; }
            public int FailedDoorCount { get; set; }
            public int FailedScheduleCount { get; set; }
            public int FailedAccessLevelCount { get; set; }
            public int FailedAccessGroupCount { get; set; }
            public int FailedUserCount { get; set; }
            /// <summary>
            /// Names of the entries in the device's FailedUsers collection.
            /// </summary>
            public List<string> FailedUserList { get; set; }
            /// <summary>
            /// Counts users with at least one access group id that matches a device access group
            /// whose name lacks the literal NT.
            /// </summary>
            public int SyncedAccessibleUserCount { get; set; }
            public int SyncedFaceCount { get; set; }
        }


        /// <summary>
        /// Polling step for the monitor loops and the retry delay after a failed initial download;
        /// also the lower bound of the sync interval.
        /// </summary>
        public static readonly TimeSpan SyncTick = TimeSpan.FromSeconds(5);
        private readonly Logger _logger;
        private readonly IEngine _engine;
        private readonly SDKHelperClass _sdkHelper;
        private readonly Func<System.Data.SqlClient.SqlConnection> _dbConnector;
        /// <summary>
        /// Longest idle time before the monitor starts a refresh and sync pass by itself.
        /// </summary>
        private readonly TimeSpan _syncInterval;
        /// <summary>
        /// Set by SyncNow and read by the idle loop. It is cleared in the finally block of every
        /// monitor pass, so one call triggers at most one pass.
        /// </summary>
        private bool _syncNow;

        private SyncStatus _syncStatus;
        /// <summary>
        /// Counts monitor passes that reached the broadcast step; WaitFor(uint, TimeSpan) polls it.
        /// </summary>
        private uint _syncCount = 0;

        private readonly ICustomFieldService _customFieldService;
        private readonly IGscRepository _gscRepository;
        private readonly ITorvinixDeviceRepository _torvinixDeviceRepository;
        private readonly IBiometricsRepository _biometricsRepository;
        private readonly IServiceFactory _serviceFactory;

        private readonly ISyncManagerStatusReporter _statusReporter;

        /// <summary>
        /// Runs managerLoop, the only reader of _requestChannel.
        /// </summary>
        private readonly Thread _managerThread;
        /// <summary>
        /// Runs gscMonitorLoop, which decides when device syncs happen.
        /// </summary>
        private readonly Thread _gscMonitorThread;

        /// <summary>
        /// One task per device id. An entry whose task is in Shutdown can be replaced by a new
        /// Start request.
        /// </summary>
        private readonly ConcurrentDictionary<UInt32, SyncDeviceTask> _tasks = new ConcurrentDictionary<uint, SyncDeviceTask>();
        /// <summary>
        /// Trigger semaphore of each device, shared with that device's task. startSyncing and
        /// stopSyncing add and remove it together with the task.
        /// </summary>
        private readonly ConcurrentDictionary<UInt32, SemaphoreSlim> _semaphores = new ConcurrentDictionary<uint, SemaphoreSlim>();
        /// <summary>
        /// Message queued on _requestChannel; DeviceId is unused for Shutdown.
        /// </summary>
        private class SyncRequest
        {
            public SyncOp Operation { get; set; }
            public UInt32 DeviceId { get; set; }
        }

        /// <summary>
        /// Unbounded, so writers never wait, and requests reach managerLoop in the order they were
        /// written.
        /// </summary>
        private Channel<SyncRequest> _requestChannel = System.Threading.Channels.Channel.CreateUnbounded<SyncRequest>();
        /// <summary>
        /// Set once by Shutdown. The public methods then ignore further calls, and both loops check
        /// it to exit.
        /// </summary>
        private bool _shutdownRequested = false;
        Exception _lastError;

        /// <summary>
        /// Minimum age of a GSC change before it triggers a sync by itself, so several edits close
        /// together can be handled in one pass.
        /// </summary>
        private readonly TimeSpan _syncGracePeriod = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Time of the last broadcast to the devices; DateTime.MinValue until the first one.
        /// </summary>
        private DateTime _lastSyncTriggerTs = DateTime.MinValue;


        /// <summary>
        /// Builds the repositories and both threads but starts nothing. cacheLoader goes to the GSC
        /// repository, and extractorPluginGuid and dbConnector go to the biometrics repository.
        /// </summary>
        public SyncManager(IEngine engine,
                        SDKHelperClass sdkHelper,
                        Func<System.Data.SqlClient.SqlConnection> dbConnector,
                        IRepositoryFactory repoFactory,
                        IServiceFactory serviceFactory,
                        Guid extractorPluginGuid,
                        Role devicePluginRole,
                        Task cacheLoader = null,
                        TimeSpan? syncInterval = null,
                        ISyncManagerStatusReporter statusReporter = null)
        {
            _logger = Logger.CreateInstanceLogger(this);
            _engine = engine;
            _sdkHelper = sdkHelper;
            _dbConnector = dbConnector;
            _serviceFactory = serviceFactory;

            // With no interval the default is ten minutes. A value below SyncTick is raised to it,
            // so 2 seconds becomes 5 seconds.
            _syncInterval = syncInterval ?? TimeSpan.FromMinutes(10);
            if (_syncInterval < SyncTick)
            {
                _syncInterval = SyncTick;
            }

            // A no-op reporter is used when none is given, so later report calls never need a null
            // check.
            _statusReporter = statusReporter ?? new NullSyncManagerStatusReporter();

            _syncNow = false;
            // The custom field service comes from the system configuration entity and is shared by
            // the GSC and biometrics repositories.
            _customFieldService = engine.GetEntity<SystemConfiguration>(SystemConfiguration.SystemConfigurationGuid).CustomFieldService;

            _gscRepository = repoFactory.CreateGscRepository(engine, _customFieldService, devicePluginRole, cacheLoader);
            _torvinixDeviceRepository = repoFactory.CreateTorvinixDeviceRepository(sdkHelper);
            _biometricsRepository = repoFactory.CreateBiometricsRepository(engine, _gscRepository, _customFieldService, dbConnector, extractorPluginGuid);
            // Threads are created here but only started by Start, so the repositories are ready
            // before either loop runs.
            _managerThread = new Thread(managerLoop);
            _gscMonitorThread = new Thread(gscMonitorLoop);
        }

        public SyncStatus Status { get => _syncStatus; }

        public uint SyncCount { get => _syncCount; }

        public Exception LastError { get => _lastError; }

        public DateTime LastSyncTriggerTimestamp { get => _lastSyncTriggerTs; }

        public TimeSpan SyncInterval { get => _syncInterval; }

        public IGscRepository GscRepository { get => _gscRepository; }

        /// <summary>
        /// Only queues one Start request per id, so the task is created later on the manager
        /// thread. With no ids it does nothing.
        /// </summary>
        public void StartSyncing(params UInt32[] deviceIds)
        {
            if (_shutdownRequested)
            {
                _logger.TraceDebug("SyncManager is already shutdown. Ignoring StartSync call.");
                return;
            }

            foreach (var deviceId in deviceIds)
            {
                try
                {
                    // A failure to queue one id is logged and the remaining ids are still queued.
                    _requestChannel.Writer.TryWrite(new SyncRequest() { Operation = SyncOp.Start, DeviceId = deviceId });
                }
                catch (Exception x)
                {
                    _logger.TraceFatal(x, $"Error while sending a start syncing request for {deviceId}");
                }
            }
        }

        /// <summary>
        /// Queues Stop requests in the same way as StartSyncing. Unknown ids are ignored later in
        /// stopSyncing.
        /// </summary>
        public void StopSyncing(params UInt32[] deviceIds)
        {
            if (_shutdownRequested)
            {
                _logger.TraceDebug("SyncManager is already shutdown. Ignoring StopSync call.");
                return;
            }

            foreach (var deviceId in deviceIds)
            {
                try
                {
                    _requestChannel.Writer.TryWrite(new SyncRequest() { Operation = SyncOp.Stop, DeviceId = deviceId });
                }
                catch (Exception x)
                {
                    _logger.TraceFatal(x, $"Error while sending a stop syncing request for {deviceId}");
                }
            }
        }

        /// <summary>
        /// Only sets the flag. The monitor sees it at its next idle check, within about one
        /// SyncTick, and does not act on it while any device task is busy.
        /// </summary>
        public void SyncNow()
        {
            if (_shutdownRequested)
            {
                _logger.TraceDebug("SyncManager is already shutdown. Ignoring SyncNow call.");
                return;
            }

            _syncNow = true;
        }

        /// <summary>
        /// Starts the manager and monitor threads. Shutdown is needed later to stop and join them.
        /// </summary>
        public void Start()
        {
            if (_shutdownRequested)
            {
                _logger.TraceDebug("SyncManager is already shutdown. Ignoring Start call.");
                return;
            }
            _managerThread.Start();
            _gscMonitorThread.Start();
        }

        /// <summary>
        /// Stops the device tasks directly instead of through the channel. It then queues a
        /// Shutdown request so managerLoop wakes from ReadAsync and returns, and waits for both
        /// threads.
        /// </summary>
        public void Shutdown()
        {
            if (_shutdownRequested)
            {
                _logger.TraceDebug("SyncManager is already shutdown. Ignoring Shutdown call.");
                return;
            }

            _shutdownRequested = true;

            // Uses a copy of the keys because stopSyncing removes entries while the loop runs.
            foreach (var deviceId in _tasks.Keys.ToList())
            {
                try
                {
                    stopSyncing(deviceId);
                }
                catch (Exception x)
                {
                    _logger.TraceError(x, $"Error while stopping the sync task for {deviceId}");
                }
            }
            // Without this request the manager loop would stay blocked on an empty channel, since
            // it checks the flag only between requests.
            _requestChannel.Writer.TryWrite(new SyncRequest() { Operation = SyncOp.Shutdown });
            // Blocks the caller. The monitor thread may take up to one SyncTick to notice the
            // flag, or longer while a GSC refresh is running.
            _managerThread.Join();
            _gscMonitorThread.Join();
        }

        /// <summary>
        /// Polls Status once per second and subtracts one second from the timeout after each delay.
        /// With a 3 second timeout, Status is checked at 0, 1 and 2 seconds, and the call throws at
        /// 3 seconds without a last check. If the status already matches it returns at once, even
        /// with a zero timeout.
        /// </summary>
        public async Task WaitFor(SyncStatus status, TimeSpan timeout)
        {
            var tick = TimeSpan.FromSeconds(1);
            while (Status != status)
            {
                await Task.Delay(tick);
                timeout -= tick;
                if (timeout <= TimeSpan.Zero)
                {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// Same polling as the status overload; it returns once SyncCount reaches or passes
        /// syncCount. For example, a target of 1 is met after the first broadcast following the
        /// initial cache load.
        /// </summary>
        public async Task WaitFor(uint syncCount, TimeSpan timeout)
        {
            var tick = TimeSpan.FromSeconds(1);
            while (SyncCount < syncCount)
            {
                await Task.Delay(tick);
                timeout -= tick;
                if (timeout <= TimeSpan.Zero)
                {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// Reads requests one at a time, so start, stop and trigger actions on the shared
        /// dictionaries never overlap on this path.
        /// </summary>
        private async void managerLoop()
        {
            try
            {
                while (!_shutdownRequested)
                {
                    try
                    {
                        var req = await _requestChannel.Reader.ReadAsync();
                        switch (req.Operation)
                        {
                            case SyncOp.Start:
                                startSyncing(req.DeviceId);
                                break;
                            case SyncOp.Stop:
                                stopSyncing(req.DeviceId);
                                break;
                            case SyncOp.SyncNow:
                                syncNow(req.DeviceId);
                                break;
                            case SyncOp.Shutdown:
                                // Leaves the loop for good. Any requests queued after Shutdown
                                // stay unread.
                                return;
                        }
                    }
                    catch (Exception x)
                    {
                        // A failing request is logged and skipped, and the loop goes on with the
                        // next one.
                        _logger.TraceError(x, $"Error while processing sync request");
                    }
                }
            }
            catch (Exception x)
            {
                _logger.TraceFatal(x, $"Error while processing sync request in managerLoop.");
                _statusReporter.SyncManager_ReportError(x, "Error while processing sync request in managerLoop.");
            }
            finally
            {
                _logger.TraceInformation("SyncManager terminated");
                _statusReporter.SyncManager_ReportInformation("SyncManager terminated");
            }
        }

        /// <summary>
        /// The first pass waits for the initial cache load and then goes straight to the broadcast.
        /// Later passes idle, refresh and then broadcast. A cancel from Shutdown leaves the loop,
        /// other errors are recorded and the next pass begins, and the status becomes Shutdown at
        /// the end.
        /// </summary>
        private void gscMonitorLoop()
        {
            _logger.TraceInformation($"GSC Monitor started. Initializing...");
            _statusReporter.SyncManager_ReportInformation("Initializing GSC Monitor...");
            // Repository initialization runs in the background while the loop below waits for
            // device tasks. Both repositories initialize in parallel before the GSC entities are
            // first loaded.
            var cacheLoaderTask = Task.Run(async () =>
            {
                await Task.WhenAll(_gscRepository.InitializeAsync(), _biometricsRepository.InitializeAsync());
                await _gscRepository.LoadEntitiesAsync();
            });
            while (!_shutdownRequested)
            {
                try
                {
                    // Wait for all the sync tasks to be idle (a task that has ended waits for nothing)
                    _logger.TraceInformation("Waiting for all the SyncTasks to be standby...");
                    // Exits only when at least one task exists and every task is Idle or Shutdown.
                    // With no devices it keeps sleeping, so no refresh or broadcast happens.
                    while (true)
                    {
                        Thread.Sleep(SyncTick);
                        if (_shutdownRequested)
                        {
                            throw new OperationCanceledException();
                        }
                        if (_tasks.Count != 0)
                        {
                            // A copy of the task values is checked, so tasks added or removed by
                            // the manager thread do not disturb the loop.
                            if (!_tasks.Values.ToList().Any(t => t.Status != SyncTaskStatus.Idle && t.Status != SyncTaskStatus.Shutdown))
                            {
                                break;
                            }
                        }
                    }
                    _logger.TraceInformation("All SyncTasks are now standby.");

                    // A non-null loader means this is the first pass, so the idle wait and refresh
                    // are skipped and the pass goes straight to the broadcast.
                    if (cacheLoaderTask != null)
                    {
                        try
                        {
                            // Blocks until the initial load finishes and rethrows its error if it
                            // failed.
                            cacheLoaderTask.GetAwaiter().GetResult();
                            cacheLoaderTask = null; // Reset task reference
                            _logger.TraceInformation($"GSC Monitor initialization completed.");
                            _statusReporter.SyncManager_ReportInformation($"GSC Monitor initialized.");
                        }
                        catch (Exception x)
                        {
                            _lastError = x;
                            _logger.TraceFatal(x, "Error while initializing GSC Monitor. Terminating SyncManager...");
                            _statusReporter.SyncManager_ReportError(x, "Error while initializing GSC Monitor. Terminating SyncManager...");
                            // Shutdown runs on another thread because it joins this thread, and a
                            // join from here would wait on itself. The break then lets this loop
                            // end.
                            Task.Run(() => Shutdown()); // Shutdown SyncManager as soon as possible
                            break;
                        }
                    }
                    else
                    {
                        // Idle is set only after all device tasks are standby, so
                        // WaitFor(SyncStatus.Idle, …) also means no device is mid-sync.
                        _syncStatus = SyncStatus.Idle;

                        var startTime = DateTime.UtcNow;

                        _logger.TraceInformation($"Start idling: ts={startTime}");
                        while (true)
                        {
                            // Any of three things ends the idle wait: a SyncNow call, the full
                            // interval passing, or a GSC change newer than the last fetch that is
                            // at least 30 seconds old. A change at time t is therefore acted on at
                            // the first check after t plus 30 seconds, which is within 35 seconds
                            // because checks run every 5 seconds.
                            if (_syncNow
                                || startTime.Add(_syncInterval) < DateTime.UtcNow
                                || (_gscRepository.LastChangeTimestamp > _gscRepository.LastFetchTimestamp
                                    && _gscRepository.LastChangeTimestamp.Add(_syncGracePeriod) < DateTime.UtcNow))
                            {
                                break;
                            }

                            Thread.Sleep(SyncTick);
                            if (_shutdownRequested)
                            {
                                throw new OperationCanceledException();
                            }
                        }

                        _logger.TraceInformation($"End idling. syncNow={_syncNow}, start_ts={startTime}, end_ts={DateTime.UtcNow}, " +
                                $"syncInterval={_syncInterval}, gsc_last_change={_gscRepository.LastChangeTimestamp}, gsc_last_fetch={_gscRepository.LastFetchTimestamp}");

                        // Phase 1: Refresh the GSC entities
                        try
                        {
                            // Entities are reloaded before any device is signalled, so every
                            // device in this pass works from the same refreshed data.
                            _syncStatus = SyncStatus.Refreshing;
                            _logger.TraceInformation("Refreshing the GSC entities now...");
                            StopWatches.Instance.Start("GSC Entity Refresh", TimeSpan.FromHours(1));
                            _gscRepository.LoadEntitiesAsync().GetAwaiter().GetResult();
                            StopWatches.Instance.Stop("GSC Entity Refresh");
                            // The biometrics cache is reset after the GSC reload, so later
                            // biometric reads use the new entities.
                            _biometricsRepository.Refresh();
                            _logger.TraceInformation("Completed refreshing the GSC entities and reset Biometrics cache.");
                        }
                        catch (Exception x)
                        {
                            // A failed refresh sends no triggers and does not raise SyncCount.
                            // continue still runs the finally block, so a pending SyncNow is
                            // dropped and the next pass waits for a new trigger.
                            _lastError = x;
                            _syncStatus = SyncStatus.Idle;
                            _logger.TraceError(x, "Failed to refresh the GSC entities.");
                            continue;
                        }
                    }

                    // Phase 2: Trigger sync for all devices
                    _syncStatus = SyncStatus.Syncing;
                    // Counted before the requests are queued, so a waiter on SyncCount may resume
                    // before any device has started.
                    _syncCount++;
                    _logger.TraceInformation($"Sending sync requests to active {_tasks.Count} devices... syncCount={_syncCount}");
                    foreach (var deviceId in _tasks.Keys)
                    {
                        // Signals only devices whose semaphore has no unconsumed release. A count
                        // of 1 means an earlier trigger has not been picked up yet, and that
                        // device is skipped.
                        if (_semaphores.TryGetValue(deviceId, out var semaphore) && semaphore.CurrentCount == 0)
                        {
                            _requestChannel.Writer.TryWrite(new SyncRequest() { Operation = SyncOp.SyncNow, DeviceId = deviceId });
                        }
                        else
                        {
                            _logger.TraceDebug($"Device {deviceId} is still syncing. Ignoring SyncNow call.");
                        }
                    }

                    // Records when requests were queued, not when devices finished.
                    _lastSyncTriggerTs = DateTime.UtcNow;
                }
                catch (OperationCanceledException)
                {
                    _logger.TraceInformation("GSC Monitor cancelled.");
                    _statusReporter.SyncManager_ReportInformation("GSC Monitor cancelled.");
                    break;
                }
                catch (Exception x)
                {
                    _lastError = x;
                    _logger.TraceError(x, $"Error while monitoring GSC");
                    _statusReporter.SyncManager_ReportError(x, $"Error while monitoring GSC");
                }
                finally
                {
                    // Runs after every pass, including failed and cancelled ones.
                    _syncNow = false;
                }
            }
            // Set only after the loop ends, whether by cancel or by a failed initial load.
            _syncStatus = SyncStatus.Shutdown;
            _logger.TraceInformation("GSC Monitor terminated.");
            _statusReporter.SyncManager_ReportInformation("GSC Monitor terminated.");
        }

        /// <summary>
        /// A task that has reached Shutdown, after a cancel or a fatal error, is replaced. A live
        /// task makes the request a no-op.
        /// </summary>
        private void startSyncing(UInt32 deviceId)
        {
            if (_tasks.TryGetValue(deviceId, out var running) && running.Status != SyncTaskStatus.Shutdown)
            {
                _logger.TraceDebug($"Sync task already running for device {deviceId}. Ignoring StartSync call.");
                return;
            }

            // Starts at zero so the task waits for its first trigger. The maximum of 1 limits it
            // to one pending trigger.
            var semaphore = new SemaphoreSlim(0, 1);
            _semaphores[deviceId] = semaphore;
            var task = new SyncDeviceTask(
                deviceId, semaphore, _engine, _sdkHelper, _gscRepository, _torvinixDeviceRepository, _biometricsRepository, _serviceFactory);
            _tasks[deviceId] = task;
            task.Start();
        }

        /// <summary>
        /// Removes both entries before cancelling, so later SyncNow requests for this id are
        /// ignored. It does not wait for the task thread to end.
        /// </summary>
        private void stopSyncing(uint deviceId)
        {
            if (!_tasks.TryRemove(deviceId, out var task))
            {
                _logger.TraceDebug($"Sync task not running for device {deviceId}. Ignoring StopSync call.");
                return;
            }

            _semaphores.TryRemove(deviceId, out _);
            task.Stop();
        }

        /// <summary>
        /// Handles SyncNow requests from the monitor broadcast for one device.
        /// </summary>
        private void syncNow(UInt32 deviceId)
        {
            if (!_tasks.TryGetValue(deviceId, out var task) || !_semaphores.TryGetValue(deviceId, out var semaphore))
            {
                _logger.TraceDebug($"Sync task not running for device {deviceId}. Ignoring SyncNow call.");
                return;
            }

            // Releases only once the initial download has finished and no release is pending. A
            // trigger sent earlier than that is dropped, not queued, so the release never goes
            // past the maximum count of 1.
            if (semaphore.CurrentCount == 0 && task.Initialized)
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Reads the task's live collections from the caller's thread, so the counts can change
        /// while the snapshot is being built.
        /// </summary>
        public SyncTaskInfo GetSyncTaskInfo(UInt32 deviceId)
        {
            if (!_tasks.TryGetValue(deviceId, out var task))
            {

                // An id without a task gives status None and all counts zero.
                return new SyncTaskInfo()
                {
                    DeviceId = deviceId,
                    Status = SyncTaskStatus.None,
                };
            }

            // DeviceGuid and IsDeviceOnline are always left at Guid.Empty and false here, and
            // DeviceType is not set.
            return new SyncTaskInfo()
            {
                DeviceId = deviceId,
                DeviceGuid = Guid.Empty,
                IsDeviceOnline = false,
                Status = task.Status,
                LastError = task.LastError,
                LastTriggerTimestamp = task.LastTriggerTimestamp,
                LastSuccessTimestamp = task.LastSuccessTimestamp,
                SyncedDoorCount = task.SyncDevice.Doors.Count,
                SyncedScheduleCount = task.SyncDevice.Schedules.Count,
                SyncedAccessLevelCount = task.SyncDevice.AccessLevels.Count,
                SyncedAccessGroupCount = task.SyncDevice.AccessGroups.Count,
                SyncedUserCount = task.SyncDevice.Users.Count,
                SyncedAccessibleUserCount = task.SyncDevice.Users.Where(x => x.Value.AccessGroupId.Length > 0 && x.Value.AccessGroupId.Any(id => task.SyncDevice.AccessGroups.Any(ac => ac.Key == id && !ac.Value.Name.Contains("NT")))).Count(),
                SyncingDoorCount = task.SyncDevice.DoorsToSync.Count,
                SyncingScheduleCount = task.SyncDevice.SchedulesToSync.Count,
                SyncingAccessLevelCount = task.SyncDevice.AccessLevelsToSync.Count,
                SyncingAccessGroupCount = task.SyncDevice.AccessGroupsToSync.Count,
                SyncingUserCount = task.SyncDevice.UsersToSync.Count,
                FailedDoorCount = task.SyncDevice.FailedDoors.Count,
                FailedScheduleCount = task.SyncDevice.FailedSchedules.Count,
                FailedAccessLevelCount = task.SyncDevice.FailedAccessLevels.Count,
                FailedAccessGroupCount = task.SyncDevice.FailedAccessGroups.Count,
                FailedUserCount = task.SyncDevice.FailedUsers.Count,
                FailedUserList = task.SyncDevice.FailedUsers.Select(x => x.Value.Name).ToList(),
            };
        }
        /// <summary>
        /// Runs one device on its own thread: first a super-user setup and a full download retried
        /// until it works, then one biometrics download, synchronize and upload pass for each
        /// semaphore release, until cancelled.
        /// </summary>
        private class SyncDeviceTask
        {
            private readonly Logger _logger;
            private readonly UInt32 _deviceId;
            private readonly SemaphoreSlim _semaphore;
            private readonly IEngine _engine;
            private readonly SDKHelperClass _sdkHelper;
            /// <summary>
            /// Device state shared by the downloader, the synchronizers and the uploader;
            /// GetSyncTaskInfo reads its collections.
            /// </summary>
            private readonly SyncDevice _device;
            private readonly IDeviceDownloader _downloader;
            private readonly ISynchronizer _synchronizers;
            private readonly IDeviceUploader _uploader;
            private readonly IBiometricsRepository _biometricsRepository;
            private readonly UserClassifier _userClassifier;
            private readonly ITorvinixDeviceRepository _torvinixRepository;
            private readonly IGscRepository _gscRepository;

            /// <summary>
            /// Stays non-null after Start, so Start can only succeed once per instance.
            /// </summary>
            private Thread _thread;
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            private SyncTaskStatus _status;
            /// <summary>
            /// Becomes true only after the first full download succeeds. syncNow checks it before
            /// releasing the semaphore.
            /// </summary>
            private bool _initialized;

            private DateTime _lastTriggerTs = DateTime.MinValue;
            private DateTime _lastSuccessTs = DateTime.MinValue;
            private Exception _lastError;

            /// <summary>
            /// Wires every service to the same SyncDevice. The device holds this task's
            /// cancellation token, so cancelling Stop also reaches those services through the
            /// device.
            /// </summary>
            public SyncDeviceTask(
                UInt32 deviceId,
                SemaphoreSlim semaphore,
                IEngine engine,
                SDKHelperClass sdkHelper,
                IGscRepository gscRepository,
                ITorvinixDeviceRepository torvinixRepository,
                IBiometricsRepository biometricsRepository,
                IServiceFactory serviceFactory)
            {
                _logger = Logger.CreateInstanceLogger(this);
                _deviceId = deviceId;
                _semaphore = semaphore;
                _engine = engine;
                _sdkHelper = sdkHelper;
                _biometricsRepository = biometricsRepository;
                _userClassifier = new UserClassifier();
                _torvinixRepository = torvinixRepository;
                _gscRepository = gscRepository;

                _device = new SyncDevice(deviceId);
                _device.CancellationToken = _cts.Token;
                _downloader = serviceFactory.CreateDeviceDownloader(_device, torvinixRepository, _biometricsRepository);
                var biometricSynchronizer = serviceFactory.CreateBiometricSynchronizer(_device, _engine, _biometricsRepository);
                var gscSynchronizer = serviceFactory.CreateGscSynchronizer(_device, gscRepository);
                // The GSC and biometric synchronizers are combined into one object that runs over
                // the same device.
                _synchronizers = new Synchronizers(_device, gscSynchronizer, biometricSynchronizer);

                _uploader = serviceFactory.CreateDeviceUploader(_device, _sdkHelper, torvinixRepository, _userClassifier, _biometricsRepository);
            }

            public SyncDevice SyncDevice => _device;

            public SyncTaskStatus Status => _status;

            public bool Initialized => _initialized;

            public Exception LastError => _lastError;

            public DateTime LastTriggerTimestamp => _lastTriggerTs;

            public DateTime LastSuccessTimestamp => _lastSuccessTs;

            private async Task Sync()
            {
                _logger.TraceInformation($"Sync task started for device {_deviceId}");
                try
                {
                    // Status stays Initializing while the super-user pin is fetched and applied.
                    // If this step fails, the outer catch ends the task in Shutdown and the
                    // download never starts.
                    _status = SyncTaskStatus.Initializing;

                    // Initialize Super User
                    await _torvinixRepository.EnsureSuperUsers(_deviceId, await _gscRepository.GetSuperUserPin(_deviceId));

                    // Retries the full download every SyncTick until it succeeds. The status shows
                    // Idle between attempts, so the monitor does not count a failing device as
                    // busy.
                    while (!_cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            _logger.TraceInformation($"Downloading device {_deviceId}");
                            _status = SyncTaskStatus.Downloading;
                            StopWatches.Instance.Start($"Downloading {_deviceId}", TimeSpan.FromHours(1));
                            await _downloader.DownloadAsync();
                            StopWatches.Instance.Stop($"Downloading {_deviceId}");
                            _logger.TraceInformation($"Completed downloading device {_deviceId}");
                            break;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception x)
                        {
                            _lastError = x;
                            _logger.TraceError(x, $"Error while downloading device {_deviceId}. Retrying in {SyncTick}");
                            _status = SyncTaskStatus.Idle;
                            await Task.Delay(SyncTick);
                            _checkCancellation();
                        }
                    }
                    // Set only after a successful download. If cancellation ends the retry loop,
                    // the exception skips this line.
                    _initialized = true;

                    // Main loop
                    while (!_cts.Token.IsCancellationRequested)
                    {
                        _logger.TraceInformation($"Waiting for sync request for device {_deviceId}");
                        _status = SyncTaskStatus.Idle;
                        // Waits for a release from syncNow. Cancelling ends the wait with
                        // OperationCanceledException, which ends the task.
                        await _semaphore.WaitAsync(_cts.Token);
                        _lastTriggerTs = DateTime.UtcNow;
                        _logger.TraceInformation($"Sync request received for device {_deviceId}");

                        try
                        {
                            // Cancellation is checked between stages, so a Stop takes effect at
                            // the next stage boundary at the latest.
                            _checkCancellation();
                            _logger.TraceInformation($"Downloading new biometrics data for device {_deviceId}");
                            _status = SyncTaskStatus.DownloadingBiometrics;

                            StopWatches.Instance.Start($"Downloading Biometrics {_deviceId}", TimeSpan.FromHours(1));
                            await _downloader.DownloadBiometricsAsync();
                            StopWatches.Instance.Stop($"Downloading Biometrics {_deviceId}");
                            _logger.TraceInformation($"Completed downloading new biometrics data for device {_deviceId}");

                            _checkCancellation();
                            _status = SyncTaskStatus.Syncing;
                            _logger.TraceInformation($"Syncing data for device {_deviceId}...");
                            StopWatches.Instance.Start($"Syncing {_deviceId}", TimeSpan.FromHours(1));
                            await _synchronizers.SynchronizeAsync();
                            StopWatches.Instance.Stop($"Syncing {_deviceId}");
                            _logger.TraceInformation($"Completed syncing data for device {_deviceId}");

                            _checkCancellation();
                            _logger.TraceInformation($"Uploading data to device {_deviceId}...");
                            _status = SyncTaskStatus.Uploading;
                            StopWatches.Instance.Start($"Uploading {_deviceId}", TimeSpan.FromHours(1));
                            await _uploader.UploadAsync();
                            StopWatches.Instance.Stop($"Uploading {_deviceId}");
                            _logger.TraceInformation($"Synchronization completed for device {_deviceId}...");

                            // Success time and cleared error are recorded only after the upload
                            // finishes; a failure in any stage keeps the earlier success time.
                            _lastSuccessTs = DateTime.UtcNow;
                            _lastError = null;
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception x)
                        {
                            // An error in one pass is recorded and the task goes back to waiting
                            // for the next trigger, without retrying.
                            _lastError = x;
                            _logger.TraceError(x, $"Error while syncing device {_deviceId}");
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.TraceInformation($"Sync task cancelled for device {_deviceId}");
                }
                catch (Exception x)
                {
                    _lastError = x;
                    _logger.TraceFatal(x, $"Error while syncing for device {_deviceId}");
                }
                finally
                {
                    _logger.TraceInformation($"Sync task terminated for device {_deviceId}");
                    // Shutdown is always reached, on cancel or fatal error. It lets startSyncing
                    // replace the task and counts as standby for the monitor.
                    _status = SyncTaskStatus.Shutdown;
                }
            }

            /// <summary>
            /// Turns a cancel request into OperationCanceledException, which the catch blocks in
            /// Sync rethrow so the task exits.
            /// </summary>
            private void _checkCancellation()
            {
                if (_cts.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cts.Token);
                }
            }

            /// <summary>
            /// Each instance runs once; a stopped task is replaced by a new instance, not
            /// restarted.
            /// </summary>
            public void Start()
            {
                if (_thread != null)
                {
                    throw new InvalidOperationException("Task is already running");
                }

                if (_cts.IsCancellationRequested)
                {
                    throw new InvalidOperationException("Task has been cancelled already");
                }

                // Below-normal priority keeps device work behind the manager and monitor threads.
                _thread = new Thread(async () => await Sync());
                _thread.Priority = ThreadPriority.BelowNormal;
                _thread.Start();
            }

            /// <summary>
            /// Only requests cancellation and returns at once; Status becomes Shutdown when Sync
            /// ends.
            /// </summary>
            public void Stop()
            {
                _cts.Cancel();
            }
        }

        /// <summary>
        /// Reporter used when the constructor gets none; every call is a no-op.
        /// </summary>
        private class NullSyncManagerStatusReporter : ISyncManagerStatusReporter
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
    }
}
