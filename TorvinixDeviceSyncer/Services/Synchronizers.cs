using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    /// <summary>
    /// One commit of a device: Security Center first (it makes the new users), then their biometrics, under
    /// one Commit lock; releasing it marks what was not committed as deleted.
    /// </summary>
    internal class Synchronizers : ISynchronizer
    {
        private readonly SyncDevice _device;
        private readonly IGscSynchronizer _gscSynchronizer;
        private readonly IBiometricSynchronizer _biometricSynchronizer;

        public Synchronizers(SyncDevice device, IGscSynchronizer gscSynchronizer, IBiometricSynchronizer biometricSynchronizer)
        {
            _device = device;
            _gscSynchronizer = gscSynchronizer;
            _biometricSynchronizer = biometricSynchronizer;
        }

        public async Task SynchronizeAsync()
        {
            // The Commit lock is held across both passes and released by dispose, which also runs
            // when either pass throws, so a failed commit still releases it.
            using (await _device.Transaction.LockAsync(SyncDevice.TransactionMode.Commit))
            {
                // Must finish before the biometric pass, because that pass works on the users this
                // one adds.
                await _gscSynchronizer.SynchronizeAsync();
                await _biometricSynchronizer.SynchronizeAsync();
            }
        }
    }
}
