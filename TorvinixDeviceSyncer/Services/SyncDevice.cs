/*
 * Keeps one device's doors, schedules, access levels, access groups, users and biometrics in three
 * layers keyed by Id: what is known to be on the device, what is queued to be written to it, and
 * what failed to be written. Every public operation first checks that the SyncTransaction lock is
 * held, that its mode allows the call, and that cancellation has not been requested. Init or Pull
 * transactions fill the device layer through the On*Pulled calls. A Commit transaction diffs the
 * desired items against that layer and queues New or Updated entries; when its lock is released,
 * it queues Deleted entries for anything not committed. A Push transaction drains the queues one
 * item at a time and reports each result back, either into the device layer or into the failed
 * layer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Diagnostics.Logging.Core;
using TorvinixDeviceSyncer.Models;

namespace TorvinixDeviceSyncer.Services
{
    /// <summary>
    /// All dictionaries are plain, unsynchronised collections, so the only coordination is the
    /// single-holder lock in Transaction. Callers are expected to make every call while holding it.
    /// </summary>
    public class SyncDevice
    {
        /// <summary>
        /// The mode chooses what startTransaction and stopTransaction do, and which methods the
        /// guards accept. Init wipes all state. Commit clears queues and failures on start and
        /// queues deletions on stop. Pull and Push do nothing on start or stop.
        /// </summary>
        public enum TransactionMode : ushort
        {
            Init = 0x00,
            Pull = 0x01,
            Push = 0x02,
            Commit = 0x03
        }

        /// <summary>
        /// An async lock with a single holder, tied to one SyncDevice. Taking it runs the device's
        /// start-of-mode work, and disposing the returned handle runs the end-of-mode work before
        /// freeing the lock.
        /// </summary>
        public class SyncTransaction
        {
            /// <summary>
            /// Initial count 1 and maximum 1, so a CurrentCount of 0 means some caller holds the
            /// lock. Releasing beyond the maximum makes SemaphoreSlim throw SemaphoreFullException.
            /// </summary>
            private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Set on every LockAsync and never reset on release. Mode therefore keeps reporting
            /// the last mode after the lock is freed, which is why each guard tests IsLocked before
            /// it tests Mode.
            /// </summary>
            private TransactionMode _mode;
            private readonly SyncDevice _syncDevice;

            public SyncTransaction(SyncDevice syncDevice)
            {
                _syncDevice = syncDevice;
            }

            /// <summary>
            /// Reports only that someone holds the lock, not that the current caller does. The
            /// device's guards rely on this check alone.
            /// </summary>
            public bool IsLocked => _semaphore.CurrentCount == 0;

            public TransactionMode Mode => _mode;

            /// <summary>
            /// Waits for the semaphore with no timeout or token, records the mode, runs the
            /// device's start-of-mode work, and returns a handle whose Dispose ends the mode.
            /// Typical use is `using (await device.Transaction.LockAsync(TransactionMode.Commit)) {
            /// ...Commit* calls... }`.
            /// </summary>
            public async Task<IDisposable> LockAsync(TransactionMode mode)
            {
                await _semaphore.WaitAsync();
                // The mode is written only after the semaphore is acquired, so no other holder can
                // see it change while it holds the lock.
                _mode = mode;

                try
                {
                    // If the start-of-mode work throws, the catch below frees the semaphore and
                    // rethrows. Otherwise the lock would stay held with no Releaser left to free
                    // it.
                    _syncDevice.startTransaction(mode);
                    return new Releaser(this);
                }
                catch
                {
                    _semaphore.Release();
                    throw;
                }
            }

            /// <summary>
            /// The handle returned by LockAsync. It stores only the transaction and reads the mode
            /// from it at dispose time.
            /// </summary>
            private class Releaser : IDisposable
            {
                private readonly SyncTransaction _instance;

                public Releaser(SyncTransaction instance)
                {
                    _instance = instance;
                }

                /// <summary>
                /// Throws when nothing holds the lock. Otherwise it runs the end-of-mode work for
                /// the stored mode and then frees the lock.
                /// </summary>
                public void Dispose()
                {
                    if (!_instance.IsLocked)
                    {
                        throw new InvalidOperationException("Transaction is not locked.");
                    }

                    try
                    {
                        // For a Commit lock this is where deletions are queued, so committed items
                        // must all be passed in before the handle is disposed.
                        _instance._syncDevice.stopTransaction(_instance._mode);
                    }
                    finally
                    {
                        // Runs in finally, so the lock is freed even if the end-of-mode work
                        // throws.
                        _instance._semaphore.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Device layer: what the device is known to hold. It is filled by On*Pulled, updated or
        /// pruned by On*Pushed, and read by Commit* and mark*ToDelete as the baseline for diffs.
        /// </summary>
        private readonly Dictionary<uint, DeviceDoor> _doors = new();
        private readonly Dictionary<uint, DeviceSchedule> _schedules = new();
        private readonly Dictionary<uint, DeviceAccessLevel> _accessLevels = new();
        private readonly Dictionary<uint, DeviceAccessGroup> _accessGroups = new();
        private readonly Dictionary<uint, DeviceUser> _users = new();

        /// <summary>
        /// Queue layer: items to write, each tagged New, Updated or Deleted in its Status. It is
        /// filled by Commit* and mark*ToDelete, and emptied one item at a time by Next*ToPush.
        /// </summary>
        private readonly Dictionary<uint, DeviceDoor> _doorsToSync = new();
        private readonly Dictionary<uint, DeviceSchedule> _schedulesToSync = new();
        private readonly Dictionary<uint, DeviceAccessLevel> _accessLevelsToSync = new();
        private readonly Dictionary<uint, DeviceAccessGroup> _accessGroupsToSync = new();
        private readonly Dictionary<uint, DeviceUser> _usersToSync = new();

        /// <summary>
        /// Items reported by On*Failed. They are kept until the next Init or Commit lock clears
        /// them; nothing here retries them.
        /// </summary>
        private readonly Dictionary<uint, DeviceDoor> _failedDoors = new();
        private readonly Dictionary<uint, DeviceSchedule> _failedSchedules = new();
        private readonly Dictionary<uint, DeviceAccessLevel> _failedAccessLevels = new();
        private readonly Dictionary<uint, DeviceAccessGroup> _failedAccessGroups = new();
        private readonly Dictionary<uint, DeviceUser> _failedUsers = new();

        /// <summary>
        /// Holds biometrics for a user who is neither on the device nor queued yet. CommitUser
        /// attaches and removes the entry once that user is committed as New or Updated.
        /// </summary>
        private readonly Dictionary<uint, DeviceBiometrics> _newBiometricsToSync = new();

        /// <summary>
        /// Ids passed to Commit* during the current Commit transaction. mark*ToDelete reads them to
        /// spot device items that were not committed, and they are cleared right after that and on
        /// Init.
        /// </summary>
        private readonly HashSet<uint> _doorIdsCommitted = new();
        private readonly HashSet<uint> _scheduleIdsCommitted = new();
        private readonly HashSet<uint> _accessLevelIdsCommitted = new();
        private readonly HashSet<uint> _accessGroupIdsCommitted = new();
        private readonly HashSet<uint> _userIdsCommitted = new();

        /// <summary>
        /// Checked by every guard. The default None never reports cancellation.
        /// </summary>
        private CancellationToken _cancellationToken = CancellationToken.None;
        /// <summary>
        /// Created in the constructor with this instance, so the lock and the device are always
        /// paired one to one.
        /// </summary>
        private readonly SyncTransaction _transaction;
        private readonly Logger _logger;

        public uint DeviceID { get; }

        public SyncTransaction Transaction => _transaction;

        /// <summary>
        /// Set-only. Assigning replaces the token for every later call until the next assignment.
        /// </summary>
        public CancellationToken CancellationToken
        {
            set => _cancellationToken = value;
        }


        public IReadOnlyDictionary<uint, DeviceDoor> Doors => _doors;
        public IReadOnlyDictionary<uint, DeviceSchedule> Schedules => _schedules;
        public IReadOnlyDictionary<uint, DeviceAccessLevel> AccessLevels => _accessLevels;
        public IReadOnlyDictionary<uint, DeviceAccessGroup> AccessGroups => _accessGroups;
        public IReadOnlyDictionary<uint, DeviceUser> Users => _users;

        public IReadOnlyDictionary<uint, DeviceDoor> DoorsToSync => _doorsToSync;
        public IReadOnlyDictionary<uint, DeviceSchedule> SchedulesToSync => _schedulesToSync;
        public IReadOnlyDictionary<uint, DeviceAccessLevel> AccessLevelsToSync => _accessLevelsToSync;
        public IReadOnlyDictionary<uint, DeviceAccessGroup> AccessGroupsToSync => _accessGroupsToSync;
        public IReadOnlyDictionary<uint, DeviceUser> UsersToSync => _usersToSync;

        public IReadOnlyDictionary<uint, DeviceDoor> FailedDoors => _failedDoors;
        public IReadOnlyDictionary<uint, DeviceSchedule> FailedSchedules => _failedSchedules;
        public IReadOnlyDictionary<uint, DeviceAccessLevel> FailedAccessLevels => _failedAccessLevels;
        public IReadOnlyDictionary<uint, DeviceAccessGroup> FailedAccessGroups => _failedAccessGroups;
        public IReadOnlyDictionary<uint, DeviceUser> FailedUsers => _failedUsers;

        /// <summary>
        /// Lazily filters the user queue on each enumeration. Enumerating it while the queue
        /// changes, for example while pushing, makes Dictionary throw InvalidOperationException.
        /// </summary>
        public IEnumerable<DeviceUser> NewUsers => _usersToSync.Values.Where(user => user.Status == SyncStatus.New);

        /// <summary>
        /// The transaction receives this instance before construction finishes. It only stores the
        /// reference, so nothing is called on a half-built object.
        /// </summary>
        public SyncDevice(uint deviceID)
        {
            DeviceID = deviceID;
            _transaction = new SyncTransaction(this);
            _logger = Logger.CreateInstanceLogger(this);
        }

        /// <summary>
        /// Accepted in Init or Pull mode. A door with an Id already present replaces the stored
        /// one, so the last pull wins, and nothing is queued.
        /// </summary>
        public void OnDoorPulled(DeviceDoor door)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Pull never clears this layer, so a door removed from the device since the last Init
            // stays here unless an Init lock wipes it.
            _doors[door.Id] = door;
        }

        public void OnSchedulePulled(DeviceSchedule schedule)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: keyed by Id, and the last pull wins.
            _schedules[schedule.Id] = schedule;
        }

        public void OnAccessLevelPulled(DeviceAccessLevel accessLevel)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: keyed by Id, and the last pull wins.
            _accessLevels[accessLevel.Id] = accessLevel;
        }

        public void OnAccessGroupPulled(DeviceAccessGroup accessGroup)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: keyed by Id, and the last pull wins.
            _accessGroups[accessGroup.Id] = accessGroup;
        }

        /// <summary>
        /// Stores the pulled user. Biometrics for the user are attached afterwards by
        /// OnBiometricsPulled, so users must be pulled first.
        /// </summary>
        public void OnUserPulled(DeviceUser deviceUser)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            _users[deviceUser.Id] = deviceUser;
        }

        /// <summary>
        /// Attaches biometrics to the user already pulled with the same Id. It changes that stored
        /// user object rather than storing the biometrics separately.
        /// </summary>
        public void OnBiometricsPulled(DeviceBiometrics biometrics)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Pull && _transaction.Mode != TransactionMode.Init)
            {
                throw new InvalidOperationException("Transaction is not in pull or init mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // The indexer throws KeyNotFoundException if no user with this Id was pulled in, so
            // the pull order must be users before biometrics.
            _users[biometrics.Id].Biometrics = biometrics;
        }

        /// <summary>
        /// Diffs one desired door against the device layer. Absent means queued as New; present but
        /// unequal by Equals means queued as Updated; equal means nothing is queued. Example: the
        /// device holds doors 5 and 6, and an identical 5 plus a new 7 are committed; only 7 is
        /// queued (New), and at commit end 6 is queued as Deleted.
        /// </summary>
        public void CommitDoor(DeviceDoor door)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }
            // Recorded before the comparison so that an unchanged door, which is not queued, is
            // still protected from being marked Deleted at commit end.
            _doorIdsCommitted.Add(door.Id);
            DeviceDoor? existingDoor = _doors.GetValueOrDefault(door.Id);
            if (existingDoor == null)
            {
                // Status is set on the caller's object, which is also the one queued and later
                // handed out by NextDoorToPush.
                door.Status = SyncStatus.New;
                _doorsToSync[door.Id] = door;
            }
            else if (!existingDoor.Equals(door))
            {
                // These two log lines give the before and after of each detected change.
                _logger.TraceDebug("Existing Door => " + existingDoor.ToString());
                _logger.TraceDebug("New Door => " + door.ToString());

                door.Status = SyncStatus.Updated;
                _doorsToSync[door.Id] = door;
            }
        }

        public void CommitSchedule(DeviceSchedule schedule)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Recorded before the diff so that unchanged schedules survive the deletion pass.
            _scheduleIdsCommitted.Add(schedule.Id);
            DeviceSchedule? existingSchedule = _schedules.GetValueOrDefault(schedule.Id);

            if (existingSchedule == null)
            {
                schedule.Status = SyncStatus.New;
                // Committing the same Id twice overwrites the queued entry, so the last commit
                // wins.
                _schedulesToSync[schedule.Id] = schedule;
            }
            else if (!existingSchedule.Equals(schedule))
            {
                _logger.TraceDebug("Existing Schedule => " + existingSchedule.ToString());
                _logger.TraceDebug("New Schedule => " + schedule.ToString());

                schedule.Status = SyncStatus.Updated;
                _schedulesToSync[schedule.Id] = schedule;
            }
        }

        public void CommitAccessLevel(DeviceAccessLevel accessLevel)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Recorded before the diff so that unchanged access levels survive the deletion pass.
            _accessLevelIdsCommitted.Add(accessLevel.Id);
            DeviceAccessLevel? existingAccessLevel = _accessLevels.GetValueOrDefault(accessLevel.Id);

            if (existingAccessLevel == null)
            {
                accessLevel.Status = SyncStatus.New;
                _accessLevelsToSync[accessLevel.Id] = accessLevel;
            }
            else if (!existingAccessLevel.Equals(accessLevel))
            {
                _logger.TraceDebug("Existing Access level => " + existingAccessLevel.ToString());
                _logger.TraceDebug("New Access level => " + accessLevel.ToString());

                accessLevel.Status = SyncStatus.Updated;
                _accessLevelsToSync[accessLevel.Id] = accessLevel;
            }
        }

        public void CommitAccessGroup(DeviceAccessGroup accessGroup)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Recorded before the diff so that unchanged access groups survive the deletion pass.
            _accessGroupIdsCommitted.Add(accessGroup.Id);
            DeviceAccessGroup? existingAccessGroup = _accessGroups.GetValueOrDefault(accessGroup.Id);
            if (existingAccessGroup == null)
            {
                accessGroup.Status = SyncStatus.New;
                _accessGroupsToSync[accessGroup.Id] = accessGroup;
            }
            else if (!existingAccessGroup.Equals(accessGroup))
            {
                _logger.TraceDebug("Existing Access Group => " + existingAccessGroup.ToString());
                _logger.TraceDebug("New Access Group => " + accessGroup.ToString());

                accessGroup.Status = SyncStatus.Updated;
                _accessGroupsToSync[accessGroup.Id] = accessGroup;
            }
        }

        /// <summary>
        /// Same diff as the other Commit* methods, plus merging with biometrics that may have been
        /// committed earlier for the same Id, either parked in _newBiometricsToSync or carried by a
        /// clone already in the user queue.
        /// </summary>
        public void CommitUser(DeviceUser deviceUser)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }
            // Recorded before the diff so that unchanged users survive the deletion pass.
            // CommitBiometrics records no Id, so only this call protects a user.
            _userIdsCommitted.Add(deviceUser.Id);
            DeviceUser? existingUser = _users.GetValueOrDefault(deviceUser.Id);
            if (existingUser == null)
            {
                deviceUser.Status = SyncStatus.New;
                _usersToSync[deviceUser.Id] = deviceUser;
            }
            else if (!existingUser.Equals(deviceUser))
            {
                _logger.TraceDebug("Existing User => " + existingUser.ToString());
                _logger.TraceDebug("New User => " + deviceUser.ToString());

                deviceUser.Status = SyncStatus.Updated;
                // Only the Updated path merges with a queued entry. On the New path any queued
                // entry is simply replaced by this object.
                if (_usersToSync.TryGetValue(deviceUser.Id, out DeviceUser? scheduledUser))
                {
                    // biometrics committed before the user were scheduled with a clone of the existing user: keep them
                    deviceUser.Biometrics = scheduledUser.Biometrics;
                }
                // The queued object is the caller's object, so any biometrics assigned below also
                // reach the queue.
                _usersToSync[deviceUser.Id] = deviceUser;
            }

            // Check for new biometrics arrived before the user
            if (deviceUser.Status != SyncStatus.None && _newBiometricsToSync.ContainsKey(deviceUser.Id))
            {
                // Parked biometrics exist only for users absent from the device layer, and such a
                // user always takes the New branch above. Example: biometrics for Id 9 arrive
                // first and are parked; CommitUser(9) then queues user 9 as New, and these lines
                // move the biometrics onto it. In the unchanged case this method never sets
                // Status, so this test sees the Status the caller passed in.
                DeviceBiometrics biometrics = _newBiometricsToSync[deviceUser.Id];
                _newBiometricsToSync.Remove(deviceUser.Id);
                deviceUser.Biometrics = biometrics;
            }
        }

        /// <summary>
        /// Diffs biometrics against those of the device-layer user with the same Id. It records no
        /// committed Id, and when the biometrics are equal nothing is queued. When a device user
        /// exists, that user's Biometrics is read for the comparison, so it has to be set.
        /// </summary>
        public void CommitBiometrics(DeviceBiometrics biometrics)
        {

            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Commit)
            {
                throw new InvalidOperationException("Transaction is not in commit mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            DeviceUser? existingUser = _users.GetValueOrDefault(biometrics.Id);
            if (existingUser == null)
            {
                // No device user exists, so these biometrics are new. Whether they attach now or
                // are parked depends on whether CommitUser has already queued the user.
                biometrics.Status = SyncStatus.New;
                if (_usersToSync.TryGetValue(biometrics.Id, out DeviceUser? deviceUser))
                {
                    // the user is already scheduled for sync
                    deviceUser.Biometrics = biometrics;
                }
                else
                {
                    // the user is not scheduled for sync yet, so we need to store the biometrics
                    // and attach them to the user once the user is committed
                    _newBiometricsToSync[biometrics.Id] = biometrics;
                }
            }
            else if (!existingUser.Biometrics.Equals(biometrics))
            {
                // Changed biometrics for a user already on the device. They go either onto the
                // queued user or onto a fresh clone of the device user.
                biometrics.Status = SyncStatus.Updated;
                if (_usersToSync.TryGetValue(biometrics.Id, out DeviceUser? deviceUser))
                {
                    // the user is already scheduled for sync
                    deviceUser.Biometrics = biometrics;
                }
                else
                {
                    // the user is not scheduled for sync yet, so we need to clone it and attach the biometrics
                    deviceUser = new DeviceUser(existingUser.Id)
                    {
                        UserState = existingUser.UserState,
                        NumCards = existingUser.NumCards,
                        NumFingers = existingUser.NumFingers,
                        NumFaces = existingUser.NumFaces,
                        FaceChecksum = existingUser.FaceChecksum,
                        ExpiryDate = existingUser.ExpiryDate,
                        Pin = existingUser.Pin,
                        Name = existingUser.Name,
                        AccessGroupId = existingUser.AccessGroupId,
                        Cards = existingUser.Cards,
                        Biometrics = biometrics,
                        Status = SyncStatus.Updated
                    };
                    // The clone is a new object, so the device-layer user keeps its old Biometrics
                    // and Status. A later CommitUser that finds the user changed copies these
                    // biometrics across; if it finds the user unchanged, this clone stays queued
                    // as is.
                    _usersToSync[biometrics.Id] = deviceUser;
                }
            }
        }

        /// <summary>
        /// Each read removes and returns one queued door, or returns null when the queue is empty.
        /// A push loop reads it until null. Dictionary enumeration order is not a guaranteed order,
        /// so the pushing order should not be relied on. Even a debugger watch consumes an item.
        /// </summary>
        public DeviceDoor? NextDoorToPush
        {
            get
            {

                if (!_transaction.IsLocked)
                {
                    throw new InvalidOperationException("Transaction is not locked.");
                }

                if (_transaction.Mode != TransactionMode.Push)
                {
                    throw new InvalidOperationException("Transaction is not in push mode.");
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cancellationToken);
                }

                // The item is removed before it is pushed, so a failed door is not handed out
                // again in this transaction.
                DeviceDoor? door = _doorsToSync.Values.FirstOrDefault();
                if (door != null)
                {
                    _doorsToSync.Remove(door.Id);
                }

                return door;
            }
        }

        public DeviceSchedule? NextScheduleToPush
        {
            get
            {

                if (!_transaction.IsLocked)
                {
                    throw new InvalidOperationException("Transaction is not locked.");
                }

                if (_transaction.Mode != TransactionMode.Push)
                {
                    throw new InvalidOperationException("Transaction is not in push mode.");
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cancellationToken);
                }

                // Same read-and-remove rule as doors: null means the schedule queue is empty.
                DeviceSchedule? schedule = _schedulesToSync.Values.FirstOrDefault();
                if (schedule != null)
                {
                    _schedulesToSync.Remove(schedule.Id);
                }

                return schedule;
            }
        }

        public DeviceAccessLevel? NextAccessLevelToPush
        {
            get
            {

                if (!_transaction.IsLocked)
                {
                    throw new InvalidOperationException("Transaction is not locked.");
                }

                if (_transaction.Mode != TransactionMode.Push)
                {
                    throw new InvalidOperationException("Transaction is not in push mode.");
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cancellationToken);
                }

                // Same read-and-remove rule as doors: null means the access level queue is empty.
                DeviceAccessLevel? accessLevel = _accessLevelsToSync.Values.FirstOrDefault();
                if (accessLevel != null)
                {
                    _accessLevelsToSync.Remove(accessLevel.Id);
                }

                return accessLevel;
            }
        }

        public DeviceAccessGroup? NextAccessGroupToPush
        {
            get
            {

                if (!_transaction.IsLocked)
                {
                    throw new InvalidOperationException("Transaction is not locked.");
                }

                if (_transaction.Mode != TransactionMode.Push)
                {
                    throw new InvalidOperationException("Transaction is not in push mode.");
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cancellationToken);
                }

                // Same read-and-remove rule as doors: null means the access group queue is empty.
                DeviceAccessGroup? accessGroup = _accessGroupsToSync.Values.FirstOrDefault();
                if (accessGroup != null)
                {
                    _accessGroupsToSync.Remove(accessGroup.Id);
                }

                return accessGroup;
            }
        }

        public DeviceUser? NextUserToPush
        {
            get
            {

                if (!_transaction.IsLocked)
                {
                    throw new InvalidOperationException("Transaction is not locked.");
                }

                if (_transaction.Mode != TransactionMode.Push)
                {
                    throw new InvalidOperationException("Transaction is not in push mode.");
                }

                if (_cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(_cancellationToken);
                }

                // Same read-and-remove rule as doors: null means the user queue is empty.
                DeviceUser? user = _usersToSync.Values.FirstOrDefault();
                if (user != null)
                {
                    _usersToSync.Remove(user.Id);
                }

                return user;
            }
        }

        /// <summary>
        /// Records a successful write so that later commits diff against what the device now holds.
        /// </summary>
        public void OnDoorPushed(DeviceDoor door)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // A Deleted door leaves the device layer. Any other door becomes the stored baseline
            // with Status None.
            if (door.Status == SyncStatus.Deleted)
            {
                _doors.Remove(door.Id);
            }
            else
            {
                door.Status = SyncStatus.None;
                _doors[door.Id] = door;
            }
        }

        public void OnSchedulePushed(DeviceSchedule schedule)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: a Deleted schedule is removed, any other one becomes the
            // baseline with Status None.
            if (schedule.Status == SyncStatus.Deleted)
            {
                _schedules.Remove(schedule.Id);
            }
            else
            {
                schedule.Status = SyncStatus.None;
                _schedules[schedule.Id] = schedule;
            }
        }

        public void OnAccessLevelPushed(DeviceAccessLevel accessLevel)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: a Deleted access level is removed, any other one becomes the
            // baseline with Status None.
            if (accessLevel.Status == SyncStatus.Deleted)
            {
                _accessLevels.Remove(accessLevel.Id);
            }
            else
            {
                accessLevel.Status = SyncStatus.None;
                _accessLevels[accessLevel.Id] = accessLevel;
            }
        }

        public void OnAccessGroupPushed(DeviceAccessGroup accessGroup)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Same rule as doors: a Deleted access group is removed, any other one becomes the
            // baseline with Status None.
            if (accessGroup.Status == SyncStatus.Deleted)
            {
                _accessGroups.Remove(accessGroup.Id);
            }
            else
            {
                accessGroup.Status = SyncStatus.None;
                _accessGroups[accessGroup.Id] = accessGroup;
            }
        }

        public void OnUserPushed(DeviceUser deviceUser)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // A user that is not Deleted replaces the stored one, biometrics included, so a pushed
            // clone from CommitBiometrics becomes the baseline.
            if (deviceUser.Status == SyncStatus.Deleted)
            {
                _users.Remove(deviceUser.Id);
            }
            else
            {
                deviceUser.Status = SyncStatus.None;
                _users[deviceUser.Id] = deviceUser;
            }
        }

        /// <summary>
        /// Only records the failure. The device layer keeps its old door, so the next Commit diffs
        /// against it and queues the same change again.
        /// </summary>
        public void OnDoorFailed(DeviceDoor deviceDoor)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Keyed by Id, so a second failure for the same door replaces the first.
            _failedDoors[deviceDoor.Id] = deviceDoor;
        }

        public void OnScheduleFailed(DeviceSchedule deviceSchedule)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Keyed by Id. The device layer is unchanged, so the next Commit queues the schedule
            // again.
            _failedSchedules[deviceSchedule.Id] = deviceSchedule;
        }

        public void OnAccessLevelFailed(DeviceAccessLevel deviceAccessLevel)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Keyed by Id. The device layer is unchanged, so the next Commit queues the access
            // level again.
            _failedAccessLevels[deviceAccessLevel.Id] = deviceAccessLevel;
        }

        public void OnAccessGroupFailed(DeviceAccessGroup deviceAccessGroup)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Keyed by Id. The device layer is unchanged, so the next Commit queues the access
            // group again.
            _failedAccessGroups[deviceAccessGroup.Id] = deviceAccessGroup;
        }

        public void OnUserFailed(DeviceUser deviceUser)
        {
            if (!_transaction.IsLocked)
            {
                throw new InvalidOperationException("Transaction is not locked.");
            }

            if (_transaction.Mode != TransactionMode.Push)
            {
                throw new InvalidOperationException("Transaction is not in push mode.");
            }

            if (_cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(_cancellationToken);
            }

            // Keyed by Id. The device layer is unchanged, so the next Commit queues the user
            // again.
            _failedUsers[deviceUser.Id] = deviceUser;
        }

        /// <summary>
        /// Runs from stopTransaction at commit end. Every device door whose Id was not committed is
        /// queued as Deleted. Example: the device holds doors 1, 2 and 3 and a commit sends 1 and
        /// 3; door 2 is queued. A commit that sends no doors queues them all.
        /// </summary>
        private void markDoorsToDelete()
        {
            foreach (DeviceDoor door in _doors.Values)
            {
                if (!_doorIdsCommitted.Contains(door.Id))
                {
                    // Status is set on the device-layer object itself, which is the same object
                    // that goes into the queue.
                    door.Status = SyncStatus.Deleted;
                    _doorsToSync[door.Id] = door;
                }
            }
        }

        /// <summary>
        /// Same rule as doors, applied to schedules not committed in this transaction.
        /// </summary>
        private void markSchedulesToDelete()
        {
            foreach (DeviceSchedule schedule in _schedules.Values)
            {
                if (!_scheduleIdsCommitted.Contains(schedule.Id))
                {
                    schedule.Status = SyncStatus.Deleted;
                    _schedulesToSync[schedule.Id] = schedule;
                }
            }
        }

        /// <summary>
        /// Unlike the door and schedule versions this one is public, and it has no lock, mode or
        /// cancellation checks. Called after a commit has ended, it finds no committed Ids and
        /// queues every device access level as Deleted.
        /// </summary>
        public void markAccessLevelsToDelete()
        {
            foreach (DeviceAccessLevel accessLevel in _accessLevels.Values)
            {
                if (!_accessLevelIdsCommitted.Contains(accessLevel.Id))
                {
                    accessLevel.Status = SyncStatus.Deleted;
                    _accessLevelsToSync[accessLevel.Id] = accessLevel;
                }
            }
        }

        /// <summary>
        /// Public and unguarded like markAccessLevelsToDelete. Uncommitted device access groups are
        /// queued as Deleted.
        /// </summary>
        public void markAccessGroupsToDelete()
        {
            foreach (DeviceAccessGroup accessGroup in _accessGroups.Values)
            {
                if (!_accessGroupIdsCommitted.Contains(accessGroup.Id))
                {
                    accessGroup.Status = SyncStatus.Deleted;
                    _accessGroupsToSync[accessGroup.Id] = accessGroup;
                }
            }
        }

        /// <summary>
        /// Public and unguarded like markAccessLevelsToDelete. An uncommitted user replaces any
        /// queued entry for its Id, including a clone queued by CommitBiometrics, with the
        /// device-layer user marked Deleted.
        /// </summary>
        public void markUsersToDelete()
        {
            foreach (DeviceUser user in _users.Values)
            {
                if (!_userIdsCommitted.Contains(user.Id))
                {
                    user.Status = SyncStatus.Deleted;
                    _usersToSync[user.Id] = user;
                }
            }
        }

        /// <summary>
        /// Clears the committed Ids. It runs on Init and after the deletion pass, so each Commit
        /// starts with no remembered Ids.
        /// </summary>
        private void clearIdsCommittedToTransaction()
        {
            _doorIdsCommitted.Clear();
            _scheduleIdsCommitted.Clear();
            _accessLevelIdsCommitted.Clear();
            _accessGroupIdsCommitted.Clear();
            _userIdsCommitted.Clear();
        }

        /// <summary>
        /// Only Init calls this, so the device layer otherwise persists across transactions.
        /// </summary>
        private void clearDeviceData()
        {

            _doors.Clear();
            _schedules.Clear();
            _accessLevels.Clear();
            _accessGroups.Clear();
            _users.Clear();
        }

        /// <summary>
        /// Also drops parked biometrics and all failure records. The device layer is left alone, so
        /// a new Commit can rebuild the queues by diffing against it.
        /// </summary>
        private void clearDeviceDataToSync()
        {

            _doorsToSync.Clear();
            _schedulesToSync.Clear();
            _accessLevelsToSync.Clear();
            _accessGroupsToSync.Clear();
            _usersToSync.Clear();
            _newBiometricsToSync.Clear();
            _failedDoors.Clear();
            _failedSchedules.Clear();
            _failedAccessLevels.Clear();
            _failedAccessGroups.Clear();
            _failedUsers.Clear();
        }

        /// <summary>
        /// Called by LockAsync after the lock is taken. A mode value not named in the switch does
        /// nothing.
        /// </summary>
        private void startTransaction(TransactionMode mode)
        {
            switch (mode)
            {
                case TransactionMode.Init:
                    // Init resets every layer, committed Ids included, so the pulls that follow
                    // build the device layer from nothing.
                    clearIdsCommittedToTransaction();
                    clearDeviceData();
                    clearDeviceDataToSync();
                    break;
                case TransactionMode.Pull:
                case TransactionMode.Push:
                    break;
                case TransactionMode.Commit:
                    // Each Commit recomputes the queues from the device layer, so leftovers from
                    // an earlier, partly drained push are discarded here.
                    clearDeviceDataToSync();
                    break;
            }
        }

        /// <summary>
        /// Called by the Releaser before the lock is freed, using the mode recorded when the lock
        /// was taken.
        /// </summary>
        private void stopTransaction(TransactionMode mode)
        {
            switch (mode)
            {
                case TransactionMode.Init:
                case TransactionMode.Pull:
                case TransactionMode.Push:
                    break;
                case TransactionMode.Commit:
                    // The deletion passes must run before the Ids are cleared below. With the Ids
                    // cleared first, every device item would be queued as Deleted.
                    markDoorsToDelete();
                    markSchedulesToDelete();
                    markAccessLevelsToDelete();
                    markAccessGroupsToDelete();
                    markUsersToDelete();
                    clearIdsCommittedToTransaction();
                    break;
            }
        }
    }
}
