/*
 * Creates the repositories used by the device plugin and implements the one that talks to a device
 * through SDKHelperClass. Each read fetches raw structures for a device id, maps them into model
 * objects, and logs then rethrows any failure. Access levels are mapped against doors and
 * schedules that the caller has already read. Access groups are decoded here straight from
 * unmanaged memory. Uploads map models back to device structures and deletes send only ids.
 * EnsureSuperUsers wipes the device and creates a super admin when the helper's check fails.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;
using Torvinix.SDKHelper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using TorvinixDeviceSyncer.Mappers;
using TorvinixDeviceSyncer.Models;
using System.Runtime.InteropServices;
using Genetec.Sdk.Diagnostics.Logging.Core;

namespace TorvinixDeviceSyncer.Repositories
{
    /// <summary>
    /// Each factory method returns a new instance and passes its arguments straight through;
    /// cacheLoader defaults to null.
    /// </summary>
    public class RepositoryFactoryForDevicePlugin : IRepositoryFactory
    {
        public IBiometricsRepository CreateBiometricsRepository(IEngine engine, IGscRepository gscRepository, ICustomFieldService customFieldService, Func<SqlConnection> dbConnector, Guid extractorPluginGuid)
        {
            return new BiometricsRepository(engine, gscRepository, customFieldService, dbConnector, extractorPluginGuid);
        }

        public IGscRepository CreateGscRepository(IEngine engine, ICustomFieldService customFieldService, Role pluginRole, Task cacheLoader = null)
        {
            return new GscRepository(engine, customFieldService, pluginRole, cacheLoader);
        }

        public ITorvinixDeviceRepository CreateTorvinixDeviceRepository(SDKHelperClass sdkHelper)
        {
            return new TorvinixDeviceRepository(sdkHelper);
        }
    }

    /// <summary>
    /// Holds no state besides the helper and a logger, so every call goes directly to the device
    /// with no caching.
    /// </summary>
    class TorvinixDeviceRepository : ITorvinixDeviceRepository
    {

        private readonly SDKHelperClass _sdkHelper;
        private readonly Logger _logger;

        public TorvinixDeviceRepository(SDKHelperClass sdkHelper)
        {
            _sdkHelper = sdkHelper;
            _logger = Logger.CreateInstanceLogger(this);
        }

        /// <summary>
        /// Read methods log the exception and then use a bare throw, so the caller receives the
        /// original exception with its stack trace.
        /// </summary>
        public async Task<IEnumerable<DeviceDoor>> GetDoorsAsync(uint deviceId)
        {
            try
            {
                var devDoors = await this._sdkHelper.GetAllDoorsV2(deviceId);
                return DoorMapper.MapFromBS2DoorToDeviceDoor(devDoors);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error getting doors from device.");
                throw;
            }

        }

        public async Task<IEnumerable<DeviceSchedule>> GetSchedules(uint deviceId)
        {
            try
            {
                var devSchedules = await this._sdkHelper.GetAllSchedulesV2(deviceId);
                return ScheduleMapper.MapFromBS2ScheduleToDeviceSchedule(devSchedules);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error getting schedules from device.");
                throw;
            }
        }

        /// <summary>
        /// The mapper is given the doors and schedules read earlier, so callers fetch those first
        /// and pass them in.
        /// </summary>
        public async Task<IEnumerable<DeviceAccessLevel>> GetAccessLevels(uint deviceId, IEnumerable<DeviceDoor> doors, IEnumerable<DeviceSchedule> schedules)
        {
            try
            {
                var devAccessLevels = await this._sdkHelper.GetAllAccessLevelsV2(deviceId);
                return AccessLevelMapper.MapFromBS2AccessLevelToDeviceAccessLevel(devAccessLevels, doors, schedules);
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error getting access levels from device.");
                throw;
            }
        }

        public async Task<IEnumerable<DeviceAccessGroup>> GetAccessGroups(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevels)
        {
            try
            {
                // Item1 points to a contiguous native array of BS2AccessGroup structs, and Item2
                // holds how many there are.
                var resp = await this._sdkHelper.GetAllAccessGroupsV2(deviceId);
                var curAccessGroupObj = resp.Item1;
                // This is the stride for walking the native array. Element n is read at the base
                // pointer plus n times this size; for example, with a 100-byte struct the third
                // element starts 200 bytes in.
                int structSize = Marshal.SizeOf(typeof(BS2AccessGroup));

                // The Select lambda moves curAccessGroupObj forward on each call, so it must run
                // exactly once per element and in order. ToList forces that here, inside the try
                // block, so decoding errors are logged. A count of 0 yields an empty list.
                return Enumerable.Range(0, (int)resp.Item2).Select(idx =>
                {
                    var devAccessGroup = (BS2AccessGroup)Marshal.PtrToStructure(curAccessGroupObj, typeof(BS2AccessGroup));
                    curAccessGroupObj = (IntPtr)((long)curAccessGroupObj + structSize);

                    // The name bytes are decoded as UTF-8 and stripped of control characters. Zero
                    // entries in the access-level array are dropped, so levels {3, 0, 0} become
                    // [3]. FloorLevels keeps its empty default.
                    return new DeviceAccessGroup(devAccessGroup.id)
                    {
                        Name = Util.RemoveControlCharactersFromString(System.Text.Encoding.UTF8.GetString(devAccessGroup.name)),
                        AccessLevels = devAccessGroup.levelUnion.accessLevels.Where(x => x != 0).ToArray(),
                    };
                }).ToList();
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error getting access groups from device.");
                throw;
            }
        }

        public async Task<IEnumerable<DeviceUser>> GetUsers(uint deviceId)
        {
            try
            {
                var resp = await this._sdkHelper.GetAllUserInfoV2(deviceId);
                // The mapper receives a callback that releases user blob objects through the
                // helper; when that callback runs is decided by the mapper.
                return UserMapper.MapBS2UserBlobToDeviceUser(resp, (userBlob => this._sdkHelper.ReleaseUserBlobObjects(userBlob)));
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error getting users from device.");
                throw;
            }
        }

        /// <summary>
        /// Upload and delete methods have no try/catch, so their failures reach the caller without
        /// being logged here.
        /// </summary>
        public async Task UploadDoorsAsync(uint deviceId, IEnumerable<DeviceDoor> deviceDoors)
        {
            var bs2DeviceDoors = DoorMapper.MapFromDeviceDoorToBS2Door(deviceDoors);
            await this._sdkHelper.setDoorsV2(deviceId, bs2DeviceDoors);
        }

        public async Task UploadSchedulesAsync(uint deviceId, IEnumerable<DeviceSchedule> deviceSchedules)
        {
            var bs2Schedules = ScheduleMapper.MapFromDeviceScheduleToBS2Schedule(deviceSchedules);
            await this._sdkHelper.setSchedulesV2(deviceId, bs2Schedules);
        }

        public async Task UploadAccessGroupsAsync(uint deviceId, IEnumerable<DeviceAccessGroup> deviceAccessGroups)
        {
            var bs2AccessGroups = AccessGroupMapper.MapFromDeviceAccessGroupToBS2AccessGroup(deviceAccessGroups);
            await this._sdkHelper.setAccessGroupsV2(deviceId, bs2AccessGroups);
        }

        public async Task UploadAccessLevelsAsync(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevels)
        {
            var bs2AccessLevels = AccessLevelMapper.MapFromDeviceAccessLevelToBS2AccessLevel(deviceAccessLevels);
            await this._sdkHelper.setAccessLevelsV2(deviceId, bs2AccessLevels);
        }

        /// <summary>
        /// New users go through enrollment, while changed users with biometrics use a partial
        /// update. Both build face-ex blobs from the same mapper call with true.
        /// </summary>
        public async Task UploadNewUsersAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            var bs2UserFaceExBlobs = UserMapper.MapDeviceUserToBS2UserFaceExBlob(deviceUsers, true);
            await this._sdkHelper.EnrollUserExV2(deviceId, bs2UserFaceExBlobs);
        }

        public async Task UploadUpdatedUsersWithBiometricAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            var bs2UserFaceExBlobs = UserMapper.MapDeviceUserToBS2UserFaceExBlob(deviceUsers, true);
            await this._sdkHelper.PartialUpdateUsersFaceExV2(deviceId, bs2UserFaceExBlobs);
        }

        public async Task UploadUpdatedUsersWithoutBiometricAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            // Users without biometric changes are mapped to plain user blobs instead of face-ex
            // blobs, and the partial update is called with false.
            var bs2UserBlob = UserMapper.MapDeviceUserToBS2UserBlob(deviceUsers, false);

            await this._sdkHelper.PartialUpdateUsersV2(deviceId, bs2UserBlob, false);
        }

        public async Task DeleteUsersAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers)
        {
            // Only each model's Id is sent. The Select is lazy, so the sequence is enumerated when
            // the helper reads it.
            await this._sdkHelper.DeleteUsersV2(deviceId, deviceUsers.Select(x => x.Id));
        }

        public async Task DeleteDoorsAsync(uint deviceId, IEnumerable<DeviceDoor> deviceDoors)
        {
            await this._sdkHelper.DeleteDoorsV2(deviceId, deviceDoors.Select(x => x.Id));
        }

        public async Task DeleteSchedulesAsync(uint deviceId, IEnumerable<DeviceSchedule> deviceSchedules)
        {
            await this._sdkHelper.DeleteSchedulesV2(deviceId, deviceSchedules.Select(x => x.Id));
        }

        public async Task DeleteAccessLevelsAsync(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevel)
        {
            await this._sdkHelper.DeleteAccessLevelsV2(deviceId, deviceAccessLevel.Select(x => x.Id));
        }
        public async Task DeleteAccessGroupsAsync(uint deviceId, IEnumerable<DeviceAccessGroup> deviceAccessGroups)
        {
            await this._sdkHelper.DeleteAccessGroupsV2(deviceId, deviceAccessGroups.Select(x => x.Id));
        }

        public async Task EnsureSuperUsers(uint deviceId, string superUserPin)
        {
            try
            {
                // When CheckSsuV2 returns false, the device is reset: all data and then all logs
                // are deleted, and only then is the super admin created with the given PIN.
                // Creating the admin after the wipe keeps it out of DeleteAllDataV2. The admin is
                // created twice, once through the V2 call and once through the async call. When
                // the check returns true, nothing is changed. CheckSsuV2 is synchronous, unlike
                // the other calls.
                if (!this._sdkHelper.CheckSsuV2(deviceId))
                {
                    await this._sdkHelper.DeleteAllDataV2(deviceId);
                    await this._sdkHelper.DeleteAllLogs(deviceId);
                    await this._sdkHelper.CreateSuperAdminUserV2(deviceId, superUserPin);
                    await this._sdkHelper.CreateSuperAdminUserAsync(deviceId, superUserPin);
                }
            }
            catch (Exception e)
            {
                _logger.TraceError(e, "Error ensuring super users.");
                throw;
            }
        }
    }
}
