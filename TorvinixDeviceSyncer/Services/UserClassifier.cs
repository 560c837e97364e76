/*
 * Sorts users to push into lists under the four key constants by their Status. A key appears only
 * when at least one user falls under it. An updated user goes to the biometric group when its
 * biometrics are New or Updated. Users with any other status are dropped.
 */
using System.Collections.Generic;
using TorvinixDeviceSyncer.Models;

namespace TorvinixDeviceSyncer.Services
{
    /// <summary>Splits users to push by what the device must do with them (the keys DeviceUploader reads).</summary>
    internal class UserClassifier : IUserClassifier
    {
        public const string NewUsers = "NewUsers";
        public const string NonBiometricUpdatedUsers = "NonBiometricUpdatedUsers";
        public const string BiometricUpdatedUsers = "BiometricUpdatedUsers";
        public const string DeletedUsers = "DeletedUsers";

        public Dictionary<string, List<DeviceUser>> ClassifyUsers(IEnumerable<DeviceUser> usersToPush)
        {
            var userGroups = new Dictionary<string, List<DeviceUser>>();
            foreach (var user in usersToPush)
            {
                // The guarded Updated arm must come before the plain one. Example: an Updated user
                // with Biometrics null, or with Biometrics in another status, lands in
                // NonBiometricUpdatedUsers.
                var key = user.Status switch
                {
                    SyncStatus.New => NewUsers,
                    SyncStatus.Deleted => DeletedUsers,
                    SyncStatus.Updated when user.Biometrics?.Status is SyncStatus.New or SyncStatus.Updated => BiometricUpdatedUsers,
                    SyncStatus.Updated => NonBiometricUpdatedUsers,
                    _ => null
                };
                if (key == null)
                {
                    // Statuses other than New, Deleted and Updated have no group, so those users
                    // are not pushed.
                    continue;
                }
                if (!userGroups.TryGetValue(key, out var users))
                {
                    userGroups[key] = users = new List<DeviceUser>();
                }
                users.Add(user);
            }
            return userGroups;
        }
    }
}
