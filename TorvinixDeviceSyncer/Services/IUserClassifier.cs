/*
 * Groups users to push into lists, each keyed by a string.
 */
using TorvinixDeviceSyncer.Models;
using System.Collections.Generic;

namespace TorvinixDeviceSyncer.Services
{
    public interface IUserClassifier
    {
        Dictionary<string, List<DeviceUser>> ClassifyUsers(IEnumerable<DeviceUser> usersToPush);
    }
}
