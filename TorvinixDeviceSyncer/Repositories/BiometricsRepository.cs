/*
 * Works out which users' face and fingerprint data a device needs, and records what has been
 * pushed to it. GetDeviceBiometricsTimestampsAsync gives the times a device is known to hold.
 * GetNewDeviceBiometricsAsync asks the extractor for data newer than those times and returns full
 * sets for the users that changed. After an upload, UpdateBiometricsTimestampsAsync stores the new
 * times per device, in the cache and in the cardholder's custom field. InitializeAsync must run
 * first for anything to be persisted. All access to the cache and to the field map happens under
 * the lock on _timestamps, and users with no cardholder Guid are skipped or get no times.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities.CustomFields;
using Newtonsoft.Json;
using TorvinixDeviceSyncer.GscRequests;
using TorvinixDeviceSyncer.Models;
using TorvinixDeviceSyncer.Tools;

namespace TorvinixDeviceSyncer.Repositories
{
    /// <summary>
    /// The users' biometrics: the face and fingerprint data newer than what a device holds, asked of the
    /// extractor (custom report), and the times of the data last pushed to each device. Those times are kept
    /// on the cardholder, in its custom field "Torvinix biometrics" (JSON: device id -> [face, fingerprints]),
    /// and cached; Refresh drops the cache.
    /// </summary>
    internal class BiometricsRepository : IBiometricsRepository
    {
        public const string TimestampsCustomFieldName = "Torvinix biometrics";
        /// <summary>
        /// Visitors get the field too, because customFieldOf picks the field by the entity's own
        /// type.
        /// </summary>
        private static readonly EntityType[] UserEntityTypes = { EntityType.Cardholder, EntityType.Visitor };

        private readonly Logger _logger;
        private readonly IEngine _engine;
        private readonly IGscRepository _gscRepository;
        private readonly ICustomFieldService _customFieldService;
        private readonly Func<SqlConnection> _dbConnector;
        private readonly Guid _extractorPluginGuid;
        /// <summary>
        /// A type missing from this map has no field to persist to, so its timestamps are kept only
        /// in the cache.
        /// </summary>
        private readonly Dictionary<EntityType, CustomField> _customFields = new Dictionary<EntityType, CustomField>();

        // cardholder Guid -> device id -> times of the face and fingerprint data last pushed to the device
        private readonly Dictionary<Guid, Dictionary<uint, DateTime[]>> _timestamps = new Dictionary<Guid, Dictionary<uint, DateTime[]>>();

        public BiometricsRepository(IEngine engine, IGscRepository gscRepository, ICustomFieldService customFieldService, Func<SqlConnection> dbConnector, Guid extractorPluginGuid)
        {
            _logger = Logger.CreateInstanceLogger(this);
            _engine = engine;
            _gscRepository = gscRepository;
            _customFieldService = customFieldService;
            _dbConnector = dbConnector;
            _extractorPluginGuid = extractorPluginGuid;
        }

        /// <summary>Makes sure cardholders and visitors have the custom field that keeps the timestamps.</summary>
        public async Task InitializeAsync()
        {
            try
            {
                foreach (var entityType in UserEntityTypes)
                {
                    // The empty default is read by timestampsOf as holding no timestamps.
                    var customField = await _customFieldService.GetOrAddCustomFieldAsync(TimestampsCustomFieldName, entityType, string.Empty);
                    lock (_timestamps)
                    {
                        _customFields[entityType] = customField;
                    }
                }
            }
            catch (Exception ex)
            {
                // The loop sits inside the try, so a failure on Cardholder also leaves Visitor
                // without a field.
                _logger.TraceError(ex, "Error while loading the biometrics custom field; the timestamps are kept in memory only");
            }
        }

        public void Refresh()
        {
            lock (_timestamps)
            {
                // With the cache cleared, the next read of each cardholder reloads its custom
                // field.
                _timestamps.Clear();
            }
        }

        public Task<List<DeviceBiometrics>> GetDeviceBiometricsTimestampsAsync(uint deviceId, List<uint> userIds)
        {
            var result = new List<DeviceBiometrics>();
            lock (_timestamps)
            {
                foreach (var userId in userIds)
                {
                    var biometrics = new DeviceBiometrics(userId);
                    // Index 0 is the face time and index 1 the fingerprint time, the order
                    // UpdateBiometricsTimestampsAsync writes. A user with no entry for this device
                    // keeps the DeviceBiometrics as constructed.
                    if (timestampsOf(_gscRepository.GetCardholderGuid(userId)).TryGetValue(deviceId, out var timestamps))
                    {
                        biometrics.UserFaces = new UserFaces(timestamps[0]);
                        biometrics.UserFingerprints = new UserFingerprints(timestamps[1]);
                    }
                    result.Add(biometrics);
                }
            }
            // The work is done synchronously under the lock; Task.FromResult only fits the
            // asynchronous interface.
            return Task.FromResult(result);
        }

        /// <summary>
        /// The biometrics of the users whose face or fingerprint data are newer in Security Center than on the
        /// device, with both kinds of data: an upload replaces both on the device.
        /// </summary>
        public async Task<List<DeviceBiometrics>> GetNewDeviceBiometricsAsync(uint deviceId, List<DeviceBiometrics> currentBiometrics)
        {
            var current = new Dictionary<Guid, DeviceBiometrics>();
            // A later entry with the same cardholder Guid replaces an earlier one, and users with
            // no Guid are dropped.
            foreach (var biometrics in currentBiometrics.Where(x => x != null))
            {
                var cardholderGuid = _gscRepository.GetCardholderGuid(biometrics.Id);
                if (cardholderGuid != Guid.Empty)
                {
                    current[cardholderGuid] = biometrics;
                }
            }

            var faces = new Dictionary<Guid, UserFaces>();
            var fingerprints = new Dictionary<Guid, UserFingerprints>();
            // Asked from the older of the two times, the answer holds whatever kind is newer.
            await askExtractorAsync(current.ToDictionary(x => x.Key, x => x.Value.UserFaces.Timestamp < x.Value.UserFingerprints.Timestamp ? x.Value.UserFaces.Timestamp : x.Value.UserFingerprints.Timestamp), faces, fingerprints);
            // A user has changed when either kind in the answer is newer than what the device
            // holds. A kind missing from the answer gives null, and a lifted comparison with null
            // is false. Example: device faces at 10:00 and fingerprints at 09:00, so the request
            // asks since 09:00; an answer with faces at 11:00 marks the user.
            var changed = current.Where(x => faces.GetValueOrDefault(x.Key)?.Timestamp > x.Value.UserFaces.Timestamp ||
                fingerprints.GetValueOrDefault(x.Key)?.Timestamp > x.Value.UserFingerprints.Timestamp).ToList();

            // The kind that did not change comes in the answer only when it is newer than the time asked for.
            var incomplete = changed.Where(x => (!faces.ContainsKey(x.Key) && x.Value.UserFaces.Timestamp > DateTime.MinValue) ||
                (!fingerprints.ContainsKey(x.Key) && x.Value.UserFingerprints.Timestamp > DateTime.MinValue)).ToDictionary(x => x.Key, x => DateTime.MinValue);
            // Only changed users that miss a kind the device already holds are asked again, from
            // MinValue, so the upload carries real data instead of replacing it with nothing.
            // Example: faces newer, fingerprints unchanged since 09:00, so the first answer lacks
            // fingerprints and this request fetches them. A missing kind that was MinValue on the
            // device needs no second request.
            await askExtractorAsync(incomplete, faces, fingerprints);

            _logger.TraceDebug($"{changed.Count} user(s) with new biometrics for device {deviceId}");
            // A kind still absent after both requests is sent with a MinValue time.
            return changed.Select(x => new DeviceBiometrics(x.Value.Id)
            {
                UserFaces = faces.GetValueOrDefault(x.Key) ?? new UserFaces(DateTime.MinValue),
                UserFingerprints = fingerprints.GetValueOrDefault(x.Key) ?? new UserFingerprints(DateTime.MinValue)
            }).ToList();
        }

        public async Task UpdateBiometricsTimestampsAsync(uint deviceId, List<DeviceBiometrics> biometrics)
        {
            try
            {
                // The custom field writes below all run inside one engine transaction.
                await _engine.TransactionManager.ExecuteTransactionAsync(() =>
                {
                    lock (_timestamps)
                    {
                        foreach (var userBiometrics in biometrics.Where(x => x != null))
                        {
                            var cardholderGuid = _gscRepository.GetCardholderGuid(userBiometrics.Id);
                            var timestamps = new[] { userBiometrics.UserFaces.Timestamp, userBiometrics.UserFingerprints.Timestamp };
                            var deviceTimestamps = timestampsOf(cardholderGuid);
                            var old = deviceTimestamps.GetValueOrDefault(deviceId) ?? new[] { DateTime.MinValue, DateTime.MinValue };
                            // For an empty Guid, timestampsOf returns a new, uncached dictionary,
                            // so nothing is stored. Times equal to the old ones skip the write.
                            if (cardholderGuid == Guid.Empty || old.SequenceEqual(timestamps))
                            {
                                continue;
                            }
                            deviceTimestamps[deviceId] = timestamps;
                            if (customFieldOf(cardholderGuid) is CustomField customField)
                            {
                                // The whole map of the cardholder's devices is serialized, which
                                // keeps the other devices' entries in the field.
                                _customFieldService.SetValue(customField, cardholderGuid, JsonConvert.SerializeObject(deviceTimestamps));
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure is only logged; cache entries already updated in this call stay
                // updated.
                _logger.TraceError(ex, $"Error while saving the biometrics timestamps of device {deviceId}");
            }
        }

        private async Task askExtractorAsync(Dictionary<Guid, DateTime> since, Dictionary<Guid, UserFaces> faces, Dictionary<Guid, UserFingerprints> fingerprints)
        {
            if (since.Count == 0)
            {
                return;
            }
            var request = new BiometricsDataRequest();
            // Each cardholder Guid is sent with the time it must be newer than.
            request.userIdsWithTimestamp.AddRange(since.Select(x => Tuple.Create(x.Key, x.Value)));
            var response = await _engine.GetBiometricDataFromExtractor(request, _logger);
            foreach (var (cardholderGuid, userFaces) in response.faces)
            {
                // TryAdd keeps the first answer, so the second request in
                // GetNewDeviceBiometricsAsync only fills kinds the first one lacked.
                faces.TryAdd(cardholderGuid, userFaces);
            }
            foreach (var (cardholderGuid, userFingerprints) in response.fingerprints)
            {
                fingerprints.TryAdd(cardholderGuid, userFingerprints);
            }
        }

        // Under the lock: the cached timestamps of a cardholder, read from its custom field the first time.
        private Dictionary<uint, DateTime[]> timestampsOf(Guid cardholderGuid)
        {
            if (cardholderGuid == Guid.Empty)
            {
                // This dictionary is not cached, so anything written to it is lost.
                return new Dictionary<uint, DateTime[]>();
            }
            if (!_timestamps.TryGetValue(cardholderGuid, out var deviceTimestamps))
            {
                try
                {
                    var json = customFieldOf(cardholderGuid) is CustomField customField ? _customFieldService.GetValue(customField, cardholderGuid) as string : null;
                    // Unparseable JSON goes to the catch; deviceTimestamps then stays null and
                    // becomes an empty map below.
                    deviceTimestamps = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<Dictionary<uint, DateTime[]>>(json);
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, $"Error while reading the biometrics timestamps of cardholder {cardholderGuid}");
                }
                // The result is cached even after a failure, so the field is not read again until
                // Refresh.
                _timestamps[cardholderGuid] = deviceTimestamps ??= new Dictionary<uint, DateTime[]>();
            }
            return deviceTimestamps;
        }

        private CustomField customFieldOf(Guid cardholderGuid)
        {
            var entity = _engine.GetEntity(cardholderGuid);
            // Null when the entity is not found or its type got no field in InitializeAsync.
            return entity != null && _customFields.TryGetValue(entity.EntityType, out var customField) ? customField : null;
        }
    }
}
