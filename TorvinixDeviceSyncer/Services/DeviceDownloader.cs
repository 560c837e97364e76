/*
 * Loads a device's current configuration and biometric timestamps from the device repositories
 * into its SyncDevice. DownloadAsync runs under the device's Init transaction lock and pulls
 * doors, schedules, access levels, access groups and users in that order, passing each item to the
 * matching OnXPulled callback. DownloadBiometricsAsync runs under the Pull lock and asks the
 * biometrics repository for timestamps in groups of ten user IDs. For each user it reports a
 * DeviceBiometrics to the device that carries only face and fingerprint timestamps.
 */
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Services
{
    internal class DeviceDownloader : IDeviceDownloader
    {
        private readonly SyncDevice _syncDevice;
        private readonly Logger _logger;
        private readonly ITorvinixDeviceRepository _bioStarRepository;
        private readonly IBiometricsRepository _biometricsRepository;


        public DeviceDownloader(SyncDevice syncDevice, ITorvinixDeviceRepository bioStarRepository, IBiometricsRepository biometricsRepository)
        {
            _syncDevice = syncDevice;
            _logger = Logger.CreateInstanceLogger(this);
            _bioStarRepository = bioStarRepository;
            _biometricsRepository = biometricsRepository;
        }


        public async Task DownloadAsync()
        {            
            // The lock handle is disposed when the block ends, including when an exception
            // escapes, so the transaction is released either way.
            using (await _syncDevice.Transaction.LockAsync(SyncDevice.TransactionMode.Init))
            {
                try
                {
                    var deviceID = _syncDevice.DeviceID;

                    // Get door states
                    var doors = await _bioStarRepository.GetDoorsAsync(deviceID);                    
                    foreach(var door in doors)
                        _syncDevice.OnDoorPulled(door);

                    // Get schedules
                    var schedules = await _bioStarRepository.GetSchedules(deviceID);
                    foreach (var schedule in schedules)
                        _syncDevice.OnSchedulePulled(schedule);

                    // Get access levels
                    var accessLevels = await _bioStarRepository.GetAccessLevels(deviceID, doors, schedules);
                    foreach (var accessLevel in accessLevels)
                        _syncDevice.OnAccessLevelPulled(accessLevel);

                    var accessGroups = await _bioStarRepository.GetAccessGroups(deviceID, accessLevels);
                    foreach (var accessGroup in accessGroups)
                        _syncDevice.OnAccessGroupPulled(accessGroup);

                    var users = await _bioStarRepository.GetUsers(deviceID);
                    foreach (var user in users)
                        _syncDevice.OnUserPulled(user);
                }                     
                catch(Exception e)
                {
                    // The error is written to the console and rethrown, so the caller still sees
                    // the failure; callbacks already made for earlier items are not undone here.
                    System.Console.WriteLine("An error occurred: " + e.Message);
                    throw;
                }

            }
        }

        public async Task DownloadBiometricsAsync()
        {
            using (await _syncDevice.Transaction.LockAsync(SyncDevice.TransactionMode.Pull))
            {
                // Keys are split into groups of ten; 25 users give repository requests for 10, 10
                // and 5 IDs.
                var userIdBatches = getAllItemsToPushInBatches(_syncDevice.Users.Keys, 10);

                foreach (var userIdBatch in userIdBatches)
                {
                    // The returned timestamps are split again into groups of ten before being
                    // handed to the device one item at a time.
                    var biometricBatches = getBiometricItemsToPushInBatches(await _biometricsRepository.GetDeviceBiometricsTimestampsAsync(_syncDevice.DeviceID, userIdBatch), 10);

                    foreach (var batch in biometricBatches)
                    {
                        batch.ForEach(x =>
                        {
                            // Only the face and fingerprint timestamps are copied into the new
                            // object, not the biometric data itself.
                            var biometrics = new DeviceBiometrics(x.Id)
                            {
                                UserFaces = new UserFaces(x.UserFaces.Timestamp),
                                UserFingerprints = new UserFingerprints(x.UserFingerprints.Timestamp)
                            };
                            _syncDevice.OnBiometricsPulled(biometrics);
                        }
                           );
                    }
                }
            }
        }


        /// <summary>
        /// Uses the same batching as the biometrics helper below: lazy, a new list after each full
        /// batch, a final shorter batch if items remain, and nothing for empty input.
        /// </summary>
        private IEnumerable<List<uint>> getAllItemsToPushInBatches(IEnumerable<uint> keys, int batchSize)
        {

            var batch = new List<uint>();

            foreach (var key in keys)
            {
                batch.Add(key);

                // If our batch is full, yield it to the caller
                if (batch.Count >= batchSize)
                {
                    yield return batch;
                    batch = new List<uint>(); // Start a new batch
                }
            }

            // Yield any remaining items in the last batch
            if (batch.Any())
            {
                yield return batch;
            }
        }


        private IEnumerable<List<DeviceBiometrics>> getBiometricItemsToPushInBatches(IEnumerable<DeviceBiometrics> biometrics, int batchSize)
        {
            var batch = new List<DeviceBiometrics>();

            foreach (var biometric in biometrics)
            {
                batch.Add(biometric);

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
