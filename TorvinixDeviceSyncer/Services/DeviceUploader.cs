/*
 * Pushes a device's pending sync changes through the device repository, one entity type at a time,
 * while holding the device's push lock. Each type's items are pulled lazily from the matching
 * Next...ToPush property in fixed-size batches. Doors, schedules, access levels and access groups
 * are split by SyncStatus, and each status list is sent with the matching repository call and the
 * device's pushed and failed callbacks. Users are first split into named groups by the user
 * classifier, and new or biometric-updated users also get their biometric timestamps saved. If a
 * bulk upload throws, the items are retried one at a time, so only the items that fail on their
 * own are reported as failed.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Helpers;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    public class DeviceUploader : IDeviceUploader
    {
        /// <summary>
        /// Sub-batch size for each repository call on doors, schedules, access levels and access
        /// groups. It is also the pull size for access groups. Pull sizes for the other types are
        /// written as literals at each call.
        /// </summary>
        private static uint _batchSize = 50;
        /// <summary>
        /// The four keys below are looked up in the dictionary returned by ClassifyUsers. A key
        /// that is absent means that group is skipped for the batch.
        /// </summary>
        private static string _newUsersKey = "NewUsers";
        private static string _nonBiometricUpdatedUsersKey = "NonBiometricUpdatedUsers";
        private static string _biometricUpdatedUsersKey = "BiometricUpdatedUsers";
        private static string _deleteddUsersKey = "DeletedUsers";

        private readonly SyncDevice _device;
        private readonly SDKHelperClass _sdkHelper;
        private readonly ITorvinixDeviceRepository _torvinixDeviceRepository;
        private readonly Logger _logger;
        private readonly IUserClassifier _userClassifier;
        private readonly IBiometricsRepository _biometricsRepository;

        public DeviceUploader(SyncDevice device,
                              SDKHelperClass sdkHelper,
                              ITorvinixDeviceRepository torvinixDeviceRepository,
                              IUserClassifier userClassifier,
                              IBiometricsRepository biometricsRepository)
        {
            _device = device;
            _sdkHelper = sdkHelper;
            _torvinixDeviceRepository = torvinixDeviceRepository;
            // Each instance gets its own logger, created from this instance.
            _logger = Logger.CreateInstanceLogger(this);
            _userClassifier = userClassifier;
            _biometricsRepository = biometricsRepository;
        }

        public async Task UploadAsync()
        {
            // The lock is held for the whole push, and the using block releases it even if an
            // upload throws. Types are pushed in a fixed order: doors, schedules, access levels,
            // access groups, then users.
            using (await _device.Transaction.LockAsync(SyncDevice.TransactionMode.Push))
            {
                // DOORS
                IEnumerable<List<DeviceDoor>> doorBatches = getAllItemsToPushInBatches<DeviceDoor>(() => _device.NextDoorToPush, 10);
                // getAllItemsToPushInBatches is an iterator, so creating scheduleBatches here
                // pulls nothing. No schedule is read until the schedule loop starts, after every
                // door batch has been handled.
                IEnumerable<List<DeviceSchedule>> scheduleBatches = getAllItemsToPushInBatches<DeviceSchedule>(() => _device.NextScheduleToPush, 10);

                // Each pass pulls up to 10 doors, and pulling resumes only after that batch's
                // uploads have finished. For example, 23 pending doors are handled as batches of
                // 10, 10 and 3.
                foreach (var batch in doorBatches)
                {
                    List<DeviceDoor> newDoors = new List<DeviceDoor>();
                    List<DeviceDoor> updatedDoors = new List<DeviceDoor>();
                    List<DeviceDoor> deletedDoors = new List<DeviceDoor>();

                    foreach (DeviceDoor door in batch)
                    {
                        _logger.TraceDebug($"Door Object to upload => {door.ToString()}");
                        // A door whose status is not New, Updated or Deleted lands in no list. It
                        // is neither uploaded nor passed to either callback in this pass.
                        switch (door.Status)
                        {
                            case SyncStatus.New:
                                newDoors.Add(door);
                                break;
                            case SyncStatus.Updated:
                                updatedDoors.Add(door);
                                break;
                            case SyncStatus.Deleted:
                                deletedDoors.Add(door);
                                break;
                        }
                    }

                    if (newDoors.Any())
                    {
                        // New and updated doors both use UploadDoorsAsync but go in separate
                        // calls, with new ones first. Each list holds at most 10 items, so the
                        // 50-item sub-batching gives a single call per list.
                        await uploadItemsInBatchesAsync(newDoors, _torvinixDeviceRepository.UploadDoorsAsync, _device.OnDoorPushed, _device.OnDoorFailed, _batchSize);
                    }
                    if (updatedDoors.Any())
                    {
                        await uploadItemsInBatchesAsync(updatedDoors, _torvinixDeviceRepository.UploadDoorsAsync, _device.OnDoorPushed, _device.OnDoorFailed, _batchSize);
                    }
                    if (deletedDoors.Any())
                    {
                        // Deletions go last and use the delete call, but they report through the
                        // same pushed and failed callbacks as uploads.
                        await uploadItemsInBatchesAsync(deletedDoors, _torvinixDeviceRepository.DeleteDoorsAsync, _device.OnDoorPushed, _device.OnDoorFailed, _batchSize);
                    }
                }
                //SCHEDULE
                foreach (var batch in scheduleBatches)
                {
                    List<DeviceSchedule> newSchedule = new List<DeviceSchedule>();
                    List<DeviceSchedule> updatedSchedules = new List<DeviceSchedule>();
                    List<DeviceSchedule> deletedSchedules = new List<DeviceSchedule>();

                    foreach (DeviceSchedule schedule in batch)
                    {
                        _logger.TraceDebug($"Schedule Object to upload => {schedule.ToString()}");
                        // Schedules follow the same rules as doors: batches of 10 and three status
                        // lists. An unmatched status is left out of every list.
                        switch (schedule.Status)
                        {
                            case SyncStatus.New:
                                newSchedule.Add(schedule);
                                break;
                            case SyncStatus.Updated:
                                updatedSchedules.Add(schedule);
                                break;
                            case SyncStatus.Deleted:
                                deletedSchedules.Add(schedule);
                                break;
                        }
                    }

                    if (newSchedule.Any())
                    {
                        await uploadItemsInBatchesAsync(newSchedule, _torvinixDeviceRepository.UploadSchedulesAsync, _device.OnSchedulePushed, _device.OnScheduleFailed, _batchSize);
                    }
                    if (updatedSchedules.Any())
                    {
                        await uploadItemsInBatchesAsync(updatedSchedules, _torvinixDeviceRepository.UploadSchedulesAsync, _device.OnSchedulePushed, _device.OnScheduleFailed, _batchSize);
                    }
                    if (deletedSchedules.Any())
                    {
                        await uploadItemsInBatchesAsync(deletedSchedules, _torvinixDeviceRepository.DeleteSchedulesAsync, _device.OnSchedulePushed, _device.OnScheduleFailed, _batchSize);
                    }
                }
                // Access Levels
                IEnumerable<List<DeviceAccessLevel>> accessLevelBatches = getAllItemsToPushInBatches<DeviceAccessLevel>(() => _device.NextAccessLevelToPush, 10);
                // Access levels are pulled 10 at a time and go through the same new, updated and
                // deleted steps as doors.
                foreach (var batch in accessLevelBatches)
                {
                    List<DeviceAccessLevel> newAccessLevels = new List<DeviceAccessLevel>();
                    List<DeviceAccessLevel> updatedAccessLevels = new List<DeviceAccessLevel>();
                    List<DeviceAccessLevel> deletedAccessLevels = new List<DeviceAccessLevel>();

                    foreach (DeviceAccessLevel accessLevel in batch)
                    {
                        _logger.TraceDebug($"Access Level to upload =>=> {accessLevel.ToString()} {accessLevel.Status}");
                        switch (accessLevel.Status)
                        {
                            case SyncStatus.New:
                                newAccessLevels.Add(accessLevel);
                                break;
                            case SyncStatus.Updated:
                                updatedAccessLevels.Add(accessLevel);
                                break;
                            case SyncStatus.Deleted:
                                deletedAccessLevels.Add(accessLevel);
                                break;
                        }
                    }
                    if (newAccessLevels.Any())
                    {
                        await uploadItemsInBatchesAsync(newAccessLevels, _torvinixDeviceRepository.UploadAccessLevelsAsync, _device.OnAccessLevelPushed, _device.OnAccessLevelFailed, _batchSize);
                    }
                    if (updatedAccessLevels.Any())
                    {
                        await uploadItemsInBatchesAsync(updatedAccessLevels, _torvinixDeviceRepository.UploadAccessLevelsAsync, _device.OnAccessLevelPushed, _device.OnAccessLevelFailed, _batchSize);
                    }
                    if (deletedAccessLevels.Any())
                    {
                        await uploadItemsInBatchesAsync(deletedAccessLevels, _torvinixDeviceRepository.DeleteAccessLevelsAsync, _device.OnAccessLevelPushed, _device.OnAccessLevelFailed, _batchSize);
                    }
                }

                //ACCESS GROUP
                IEnumerable<List<DeviceAccessGroup>> accessGroupBatches = getAllItemsToPushInBatches<DeviceAccessGroup>(() => _device.NextAccessGroupToPush, _batchSize);
                // Access groups are pulled in batches of _batchSize (50), so one pull can fill a
                // whole 50-item sub-batch.
                foreach (var batch in accessGroupBatches)
                {
                    List<DeviceAccessGroup> newAccessGroup = new List<DeviceAccessGroup>();
                    List<DeviceAccessGroup> updatedAccessGroups = new List<DeviceAccessGroup>();
                    List<DeviceAccessGroup> deletedAccessGroups = new List<DeviceAccessGroup>();

                    foreach (DeviceAccessGroup accessGroup in batch)
                    {
                        _logger.TraceDebug($"Access Group to upload => {accessGroup.ToString()} {accessGroup.Status}");
                        switch (accessGroup.Status)
                        {
                            case SyncStatus.New:
                                newAccessGroup.Add(accessGroup);
                                break;
                            case SyncStatus.Updated:
                                updatedAccessGroups.Add(accessGroup);
                                break;
                            case SyncStatus.Deleted:
                                deletedAccessGroups.Add(accessGroup);
                                break;
                        }
                    }
                    if (newAccessGroup.Any())
                    {
                        await uploadItemsInBatchesAsync(newAccessGroup, _torvinixDeviceRepository.UploadAccessGroupsAsync, _device.OnAccessGroupPushed, _device.OnAccessGroupFailed, _batchSize);
                    }
                    if (updatedAccessGroups.Any())
                    {
                        await uploadItemsInBatchesAsync(updatedAccessGroups, _torvinixDeviceRepository.UploadAccessGroupsAsync, _device.OnAccessGroupPushed, _device.OnAccessGroupFailed, _batchSize);
                    }
                    if (deletedAccessGroups.Any())
                    {
                        await uploadItemsInBatchesAsync(deletedAccessGroups, _torvinixDeviceRepository.DeleteAccessGroupsAsync, _device.OnAccessGroupPushed, _device.OnAccessGroupFailed, _batchSize);
                    }
                }

                //USERS
                IEnumerable<List<DeviceUser>> userBatches = getAllItemsToPushInBatches<DeviceUser>(() => _device.NextUserToPush, 50);

                // Users are pulled 50 at a time. Within each batch the four groups are uploaded in
                // order: new, updated without biometrics, updated with biometrics, then deleted.
                foreach (var userBatch in userBatches)
                {
                    // The classifier returns a dictionary keyed by the group names above. The
                    // shown code uses only the four known keys.
                    var userGroups = _userClassifier.ClassifyUsers(userBatch);

                    await uploadUserGroupAsync(userGroups, _newUsersKey, uploadNewUsers);
                    await uploadUserGroupAsync(userGroups, _nonBiometricUpdatedUsersKey, _torvinixDeviceRepository.UploadUpdatedUsersWithoutBiometricAsync);
                    await uploadUserGroupAsync(userGroups, _biometricUpdatedUsersKey, uploadBiometricUpdatedUsers);
                    await uploadUserGroupAsync(userGroups, _deleteddUsersKey, _torvinixDeviceRepository.DeleteUsersAsync);
                }
            }
        }

        // New users are enrolled with their biometrics, whose times are kept as for updated users.
        private async Task uploadNewUsers(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            // Timestamps are saved only after enrolment returns. If enrolment throws, the second
            // step is skipped and the exception reaches uploadItemsAsync, which calls this method
            // again for each user on their own.
            await _torvinixDeviceRepository.UploadNewUsersAsync(deviceId, deviceUsers);
            // The biometrics of every user in the call are passed as one list. With a single-user
            // retry, that list has one entry.
            await _biometricsRepository.UpdateBiometricsTimestampsAsync(deviceId, deviceUsers.Select(x => x.Biometrics).ToList());
        }

        private async Task uploadBiometricUpdatedUsers(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            // The error is logged here and then rethrown, so uploadItemsAsync still runs its
            // one-at-a-time retry and failure callbacks.
            try
            {
               await _torvinixDeviceRepository.UploadUpdatedUsersWithBiometricAsync(deviceId, deviceUsers);
               await _biometricsRepository.UpdateBiometricsTimestampsAsync(deviceId, deviceUsers.Select(x => x.Biometrics).ToList());
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Error uploading {typeof(DeviceUser).Name} to device {deviceId}");
                throw;
            }
        }

        /// <summary>
        /// Runs the same user steps as the user part of UploadAsync, but pulls 10 users per batch
        /// and does not take the device's push lock itself.
        /// </summary>
        internal async Task UploadUsersAsync()
        {
            IEnumerable<List<DeviceUser>> userBatches = getAllItemsToPushInBatches<DeviceUser>(() => _device.NextUserToPush, 10);

            foreach (var userBatch in userBatches)
            {
                var userGroups = _userClassifier.ClassifyUsers(userBatch);

                await uploadUserGroupAsync(userGroups, _newUsersKey, uploadNewUsers);
                await uploadUserGroupAsync(userGroups, _nonBiometricUpdatedUsersKey, _torvinixDeviceRepository.UploadUpdatedUsersWithoutBiometricAsync);
                await uploadUserGroupAsync(userGroups, _biometricUpdatedUsersKey, uploadBiometricUpdatedUsers);
                await uploadUserGroupAsync(userGroups, _deleteddUsersKey, _torvinixDeviceRepository.DeleteUsersAsync);
            }
        }

        /// <summary>
        /// Does nothing when the classifier produced no list under groupName. A present list is
        /// sent in sub-batches of 50, reporting through the device's user callbacks.
        /// </summary>
        private async Task uploadUserGroupAsync(Dictionary<string, List<DeviceUser>> userGroups, string groupName, Func<uint, IEnumerable<DeviceUser>, Task> uploadFunc)
        {
            if (userGroups.TryGetValue(groupName, out List<DeviceUser> users))
            {
                await uploadItemsInBatchesAsync(users, uploadFunc, _device.OnUserPushed, _device.OnUserFailed, 50);
            }
        }

        /// <summary>
        /// Each chunk that Batch yields is awaited in turn, so chunks go to the device one after
        /// another, never in parallel. A failure in one chunk is handled inside uploadItemsAsync
        /// and does not stop later chunks.
        /// </summary>
        private async Task uploadItemsInBatchesAsync<T>(IList<T> items, Func<uint, IEnumerable<T>, Task> uploadFunc, Action<T> onItemPushed, Action<T> onItemFailed, uint batchSize) where T : Syncable
        {
            var batches = items.Batch(batchSize);
            foreach (var batch in batches)
            {
                await uploadItemsAsync<T>(batch, uploadFunc, onItemPushed, onItemFailed);
            }
        }

        private async Task uploadItemsAsync<T>(IEnumerable<T> items, Func<uint, IEnumerable<T>, Task> uploadFunc, Action<T> onItemPushed, Action<T> onItemFailed) where T : Syncable
        {
            try
            {
                // An empty chunk makes no repository call and fires no callbacks.
                if (items.Any())
                {
                    int count = 0;
                    // The whole chunk goes in one call, and onItemPushed fires only after that
                    // call completes for all items. The count is logged afterwards.
                    await uploadFunc(_device.DeviceID, items);
                    foreach (var item in items)
                    {
                        onItemPushed(item);
                        count++;
                    }
                    _logger.TraceDebug($"{count} {typeof(T).Name}(s) uploaded to device {_device.DeviceID}");
                }
            }
            catch (Exception ex)
            {
                // Recovery path: every item in the chunk is sent again alone, each in its own try.
                // For example, if a chunk of 5 fails and item 3 also fails alone, items 1, 2, 4
                // and 5 get onItemPushed and item 3 gets onItemFailed.
                _logger.TraceWarning(ex, $"Error uploading {typeof(T).Name} to device {_device.DeviceID} Syncer will Retry one at a time.");
                foreach (var item in items)
                {
                    try
                    {
                        await uploadFunc(_device.DeviceID, new List<T>() { item });
                        onItemPushed(item);
                    }
                    catch (Exception innerEx)
                    {
                        _logger.TraceWarning(innerEx, $"Error uploading {item.ToString()} to device {_device.DeviceID}");
                        // An item that fails alone is reported here and the loop continues, so one
                        // bad item does not block the rest of the chunk.
                        onItemFailed.Invoke(item);
                    }
                }
            }
        }


        /// <summary>
        /// Calls getNextItem until it returns null, collecting items into lists of batchSize. A
        /// list is yielded each time it fills, and any leftover is yielded at the end. Because this
        /// is an iterator, items are pulled only as the caller enumerates, between its own uploads.
        /// </summary>
        private IEnumerable<List<T>> getAllItemsToPushInBatches<T>(Func<T> getNextItem, uint batchSize) where T : class
        {
            List<T> batch = new List<T>();
            T item;
            while ((item = getNextItem()) != null)
            {
                batch.Add(item);
                // With batchSize 0, the count is at least 1 after each add, so every yielded list
                // holds a single item.
                if (batch.Count >= batchSize)
                {
                    yield return batch;
                    // A fresh list is started after each yield, so a list already handed to the
                    // caller is never changed by later pulls.
                    batch = new List<T>();
                }
            }
            // A final partial list is yielded only if it has items. When nothing is pending, the
            // sequence is empty and the caller's loop body never runs.
            if (batch.Any())
            {
                yield return batch;
            }
        }
    }
}
