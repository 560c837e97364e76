/*
 * Builds the four synchronization services behind IServiceFactory by handing the caller's
 * dependencies unchanged to each concrete class's constructor. The factory keeps no fields, so
 * every call returns a fresh instance and sharing repositories between services is up to the
 * caller.
 */
using Genetec.Sdk;
using Torvinix.SDKHelper;
using TorvinixDeviceSyncer.Repositories;

namespace TorvinixDeviceSyncer.Services
{
    /// <summary>
    /// DevicePlugin에서 사용하는 서비스 팩토리 구현체
    /// </summary>
    public class ServiceFactoryForDevicePlugin : IServiceFactory
    {
        /// <summary>
        /// BiometricSynchronizer를 생성합니다.
        /// </summary>
        public IBiometricSynchronizer CreateBiometricSynchronizer(
            SyncDevice syncDevice,
            IEngine engine,
            IBiometricsRepository biometricsRepository)
        {
            // A new instance is made on every call, so two calls with the same SyncDevice yield
            // independent synchronizers.
            return new BiometricSynchronizer(syncDevice, engine, biometricsRepository);
        }

        /// <summary>
        /// DeviceDownloader를 생성합니다.
        /// </summary>
        public IDeviceDownloader CreateDeviceDownloader(
            SyncDevice syncDevice,
            ITorvinixDeviceRepository torvinixRepository,
            IBiometricsRepository biometricsRepository)
        {
            // Unlike the biometric synchronizer, the downloader receives no IEngine.
            return new DeviceDownloader(syncDevice, torvinixRepository, biometricsRepository);
        }

        /// <summary>
        /// DeviceUploader를 생성합니다.
        /// </summary>
        public IDeviceUploader CreateDeviceUploader(
            SyncDevice syncDevice,
            SDKHelperClass sdkHelper,
            ITorvinixDeviceRepository torvinixRepository,
            IUserClassifier userClassifer,
            IBiometricsRepository biometricsRepository)
        {
            // This is the only service that also receives an SDK helper and a user classifier.
            return new DeviceUploader(syncDevice, sdkHelper, torvinixRepository, userClassifer, biometricsRepository);
        }

        /// <summary>
        /// GscSynchronizer를 생성합니다.
        /// </summary>
        public IGscSynchronizer CreateGscSynchronizer(
            SyncDevice syncDevice,
            IGscRepository gscRepository)
        {
            // Receives just the device and its repository.
            return new GscSynchronizer(syncDevice, gscRepository);
        }
    }
}
