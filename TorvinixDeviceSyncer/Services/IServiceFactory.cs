/*
 * Creates the services for one SyncDevice; every method takes that device along with the
 * repositories or engine the returned service works on.
 */
using Genetec.Sdk;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Repositories;

namespace TorvinixDeviceSyncer.Services
{
    public interface IServiceFactory
    {
        IDeviceDownloader CreateDeviceDownloader(SyncDevice syncDevice, ITorvinixDeviceRepository torvinixRepository, IBiometricsRepository biometricsRepository);
        /// <summary>
        /// Only the uploader also receives the SDK helper and a user classifier.
        /// </summary>
        IDeviceUploader CreateDeviceUploader(SyncDevice syncDevice, SDKHelperClass sdkHelper, ITorvinixDeviceRepository torvinixRepository, IUserClassifier userClassifer, IBiometricsRepository biometricsRepository);
        IBiometricSynchronizer CreateBiometricSynchronizer(SyncDevice syncDevice, IEngine engine, IBiometricsRepository biometricsRepository);
        IGscSynchronizer CreateGscSynchronizer(SyncDevice syncDevice, IGscRepository gscRepository);
    }
}
