/*
 * Declares one parameterless asynchronous upload; callers await the returned task.
 */
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    public interface IDeviceUploader
    {
        Task UploadAsync();
    }
}
