using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities.CustomFields;
using TorvinixDeviceSyncer.GscRequests;
using TorvinixDeviceSyncer.Models;

namespace TorvinixDeviceSyncer.Repositories
{
    /// <summary>
    /// The users' biometrics: the face and fingerprint data newer than what a device holds, asked of the
    /// extractor (custom report), and the times of the data last pushed to each device (kept in memory).
    /// </summary>
    internal class BiometricsRepository : IBiometricsRepository
    {
        private readonly Logger _logger;
        private readonly IEngine _engine;
        private readonly IGscRepository _gscRepository;
        private readonly ICustomFieldService _customFieldService;
        private readonly Func<SqlConnection> _dbConnector;
        private readonly Guid _extractorPluginGuid;

        // (device id, user id) -> times of the face and fingerprint data last pushed to the device
        private readonly ConcurrentDictionary<(uint, uint), DeviceBiometrics> _pushedTimestamps = new ConcurrentDictionary<(uint, uint), DeviceBiometrics>();

        public BiometricsRepository(IEngine engine, IGscRepository gscRepository, ICustomFieldService customFieldService, Func<SqlConnection> dbConnector, Guid extractorPluginGuid)
        {
            _logger = Logger.CreateInstanceLogger(this);
            _engine = engine;
            _gscRepository = gscRepository;
            _customFieldService = customFieldService;
            _dbConnector = dbConnector;
            _extractorPluginGuid = extractorPluginGuid;
        }

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public void Refresh()
        {
            // The timestamps live in memory and each sync asks the extractor afresh: there is nothing to reload.
        }

        public Task<List<DeviceBiometrics>> GetDeviceBiometricsTimestampsAsync(uint deviceId, List<uint> userIds)
        {
            return Task.FromResult(userIds.Select(userId => timestampsOf(userId, _pushedTimestamps.GetValueOrDefault((deviceId, userId)))).ToList());
        }

        public async Task<List<DeviceBiometrics>> GetNewDeviceBiometricsAsync(uint deviceId, List<DeviceBiometrics> currentBiometrics)
        {
            var current = new Dictionary<Guid, DeviceBiometrics>();
            var request = new BiometricsDataRequest();
            foreach (var biometrics in currentBiometrics.Where(x => x != null))
            {
                var cardholderGuid = _gscRepository.GetCardholderGuid(biometrics.Id);
                if (cardholderGuid == Guid.Empty)
                {
                    continue;
                }
                current[cardholderGuid] = biometrics;
                var since = biometrics.UserFaces.Timestamp < biometrics.UserFingerprints.Timestamp ? biometrics.UserFaces.Timestamp : biometrics.UserFingerprints.Timestamp;
                request.userIdsWithTimestamp.Add(Tuple.Create(cardholderGuid, since));
            }
            if (request.userIdsWithTimestamp.Count == 0)
            {
                return new List<DeviceBiometrics>();
            }

            var response = await _engine.GetBiometricDataFromExtractor(request, _logger);
            var newBiometrics = new Dictionary<Guid, DeviceBiometrics>();
            DeviceBiometrics newFor(Guid cardholderGuid)
            {
                if (!newBiometrics.TryGetValue(cardholderGuid, out var biometrics))
                {
                    var old = current[cardholderGuid];
                    newBiometrics[cardholderGuid] = biometrics = new DeviceBiometrics(old.Id) { UserFaces = old.UserFaces, UserFingerprints = old.UserFingerprints };
                }
                return biometrics;
            }
            foreach (var (cardholderGuid, faces) in response.faces.Where(x => current.TryGetValue(x.Item1, out var old) && x.Item2.Timestamp > old.UserFaces.Timestamp))
            {
                newFor(cardholderGuid).UserFaces = faces;
            }
            foreach (var (cardholderGuid, fingerprints) in response.fingerprints.Where(x => current.TryGetValue(x.Item1, out var old) && x.Item2.Timestamp > old.UserFingerprints.Timestamp))
            {
                newFor(cardholderGuid).UserFingerprints = fingerprints;
            }
            _logger.TraceDebug($"{newBiometrics.Count} user(s) with new biometrics for device {deviceId}");
            return newBiometrics.Values.ToList();
        }

        public Task UpdateBiometricsTimestampsAsync(uint deviceId, List<DeviceBiometrics> biometrics)
        {
            foreach (var userBiometrics in biometrics.Where(x => x != null))
            {
                _pushedTimestamps[(deviceId, userBiometrics.Id)] = timestampsOf(userBiometrics.Id, userBiometrics);
            }
            return Task.CompletedTask;
        }

        private static DeviceBiometrics timestampsOf(uint userId, DeviceBiometrics biometrics)
        {
            var timestamps = new DeviceBiometrics(userId);
            if (biometrics != null)
            {
                timestamps.UserFaces = new UserFaces(biometrics.UserFaces.Timestamp);
                timestamps.UserFingerprints = new UserFingerprints(biometrics.UserFingerprints.Timestamp);
            }
            return timestamps;
        }
    }
}
