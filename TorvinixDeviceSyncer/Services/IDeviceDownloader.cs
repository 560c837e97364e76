/*
 * Declares an asynchronous download, plus a separate asynchronous biometrics download.
 */
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    public interface IDeviceDownloader
    {
        Task DownloadAsync();
        Task DownloadBiometricsAsync();
    }
}
