/*
 * Pulls new biometric data for one device's users in batches and commits it back into that device.
 * SynchronizeAsync walks the device's existing users first and then its new users. It groups each
 * user's biometrics into lists of 100, asks the biometrics repository for the new data of each
 * list, and hands every returned item to the device's CommitBiometrics. A failing batch is logged
 * and skipped, so the remaining batches still run.
 */
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using TorvinixDeviceSyncer.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    // This class handles the actual synchronization process
    internal class BiometricSynchronizer : IBiometricSynchronizer, ISynchronizer
    {
        private readonly Logger _logger;
        private readonly SyncDevice _device;
        private readonly IEngine _engine;
        private readonly IBiometricsRepository _biometricsRepository;

        public BiometricSynchronizer(SyncDevice device, IEngine engine, IBiometricsRepository biometricsRepository)
        {
            _logger = Logger.CreateInstanceLogger(this);
            _device = device;
            _engine = engine;
            _biometricsRepository = biometricsRepository;
        }

        public async Task SynchronizeAsync()
        {
            // Existing users are processed first; 250 users give batches of 100, 100 and 50, each
            // awaited in turn.
            var existingBiometricBatches = getUserBatch(_device.Users.Values, 100);

            foreach (var batch in existingBiometricBatches)
            {
                try
                {
                    foreach (var biometrics in await _biometricsRepository.GetNewDeviceBiometricsAsync(_device.DeviceID, batch))
                    {
                        _device.CommitBiometrics(biometrics);
                    }
                }
                catch (Exception e)
                {
                    // Failure is handled per batch: the error is logged and the loop moves on, so
                    // one bad batch does not stop the rest.
                    _logger.TraceError(e, $"Failed to get biometrics for device {_device.DeviceID} batch {batch} (existing users)");
                }
            }

            var newBiometricBatches = getUserBatch(_device.NewUsers, 100);

            foreach (var batch in newBiometricBatches)
            {
                try
                {
                    foreach (var biometrics in await _biometricsRepository.GetNewDeviceBiometricsAsync(_device.DeviceID, batch))
                    {
                        _device.CommitBiometrics(biometrics);
                    }
                }
                catch (Exception e)
                {
                    _logger.TraceError(e, $"Failed to get biometrics for device {_device.DeviceID} batch {batch} (new users)");
                }
            }
        }

        /// <summary>
        /// Lazily splits the users' biometrics into lists of batchSize. An empty sequence yields
        /// nothing, and a fresh list is started after each yield so a list already handed out is
        /// not changed afterwards.
        /// </summary>
        private IEnumerable<List<DeviceBiometrics>> getUserBatch(IEnumerable<DeviceUser> users, int batchSize)
        {                        
            var batch = new List<DeviceBiometrics>();

            foreach (var user in users)
            {
                batch.Add(user.Biometrics);

                // If our batch is full, yield it to the caller
                if (batch.Count >= batchSize)
                {
                    yield return batch;
                    batch = new List<DeviceBiometrics>(); // Start a new batch
                }
            }

            // Yield any remaining items in the last batch
            if (batch.Any())
            {
                yield return batch;
            }
        }
    }
}
