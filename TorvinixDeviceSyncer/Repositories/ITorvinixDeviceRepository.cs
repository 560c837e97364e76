using TorvinixDeviceSyncer.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Repositories
{
    /// <summary>
    /// Reads must run in order: GetAccessLevels takes the doors and schedules already read, and
    /// GetAccessGroups takes those levels. Fetch doors and schedules first.
    /// </summary>
    public interface ITorvinixDeviceRepository
    {
        /// <summary>
        /// Gets the list of doors on the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>A list of the doors.</returns>
        Task<IEnumerable<DeviceDoor>> GetDoorsAsync(uint deviceId);

        /// <summary>
        /// Gets the list of schedules on the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>A list of the schedules.</returns>
        Task<IEnumerable<DeviceSchedule>> GetSchedules(uint deviceId);

        /// <summary>
        /// Gets the list of access levels on the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>A list of the access levels.</returns>
        Task<IEnumerable<DeviceAccessLevel>> GetAccessLevels(uint deviceId, IEnumerable<DeviceDoor> doors, IEnumerable<DeviceSchedule> schedules);

        /// <summary>
        /// Gets the list of access groups on the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>A list of the access groups.</returns>
        Task<IEnumerable<DeviceAccessGroup>> GetAccessGroups(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevels);

        /// <summary>
        /// Gets the list of users on the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <returns>A list of the users.</returns>
        Task<IEnumerable<DeviceUser>> GetUsers(uint deviceId);

        /// <summary>
        /// Uploads doors to the device.
        /// </summary>
        /// <param name="deviceId">The ID of the device.</param>
        /// <param name="deviceDoors">The list of doors to be created.</param>
        /// <returns>A task.</returns>
        Task UploadDoorsAsync(uint deviceId, IEnumerable<DeviceDoor> deviceDoors);
        Task UploadSchedulesAsync(uint deviceId, IEnumerable<DeviceSchedule> deviceSchedules);
        Task UploadAccessGroupsAsync(uint deviceId, IEnumerable<DeviceAccessGroup> deviceAccessGroups);
        Task UploadNewUsersAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers);
        /// <summary>
        /// Access levels are built from doors and schedules when read. This interface enforces no
        /// upload order between them.
        /// </summary>
        Task UploadAccessLevelsAsync(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevels);

        /// <summary>
        /// Updated users go through one of two calls, split by whether biometric data is sent. New
        /// users use UploadNewUsersAsync.
        /// </summary>
        Task UploadUpdatedUsersWithBiometricAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers);
        Task UploadUpdatedUsersWithoutBiometricAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers);

        /// <summary>
        /// Deletes take the same model types the getters return, so read items can be passed back
        /// directly.
        /// </summary>
        Task DeleteUsersAsync(uint deviceId, IEnumerable<DeviceUser> deviceUsers);
        Task DeleteDoorsAsync(uint deviceId, IEnumerable<DeviceDoor> deviceDoors);
        Task DeleteSchedulesAsync(uint deviceId, IEnumerable<DeviceSchedule> deviceSchedules);
        Task DeleteAccessLevelsAsync(uint deviceId, IEnumerable<DeviceAccessLevel> deviceAccessLevel);
        Task DeleteAccessGroupsAsync(uint deviceId, IEnumerable<DeviceAccessGroup> deviceAccessGroups);
        /// <summary>
        /// Takes only a PIN string, not an item list.
        /// </summary>
        Task EnsureSuperUsers(uint deviceId, string superUserPin);
    }
}
