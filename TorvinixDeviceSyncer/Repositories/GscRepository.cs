/*
 * Keeps an in-memory index of the Genetec doors, access rules, schedules, cardholders, visitors
 * and credentials that reach Torvinix devices owned by this plugin, and gives each of them a
 * numeric Torvinix ID stored in a custom field for its entity type. InitializeAsync must run
 * first: it loads the custom fields that every later ID read and write looks up by entity type,
 * and it loads the entity cache at the same time. LoadEntitiesAsync then rebuilds the index from
 * the entrance access points, reads the IDs already stored in the custom fields, and assigns fresh
 * IDs to the rest in batched transactions. The public getters answer lookups from the resulting
 * dictionaries. UpdateLastChangeTimestamp moves LastChangeTimestamp forward when a reported entity
 * change is of a kind that alters device data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Diagnostics.Logging.Core;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;
using Genetec.Sdk.Queries;
using TorvinixDeviceSyncer.Tools;

namespace TorvinixDeviceSyncer.Repositories
{
    public class GscRepository : IGscRepository
    {
        private readonly Logger _logger;
        private IEngine _engine;
        private readonly ICustomFieldService _customFieldService;
        private readonly Role _pluginRole;
        private readonly Task _externalCacheLoader;
        /// <summary>
        /// loadAllEntities considers only devices whose PhysicalName contains this text.
        /// </summary>
        private static readonly string torvinixDevicePrefix = "TorvinixDevice_";
        /// <summary>
        /// The largest number of custom-field writes that fillTorvinixIdsAsync puts in one
        /// transaction. For example, 2500 unmapped entities give batches of 1000, 1000 and 500.
        /// </summary>
        private static readonly int TorvinixIdUpdateBatchSize = 1000;

        /// <summary>
        /// Each *MaxId also marks an entity as not yet mapped: the loaders store it as the
        /// placeholder TorvinixId, and isEntityNotMapped compares against it. Each *MinId is the
        /// first ID handed out when no ID of that type is known yet.
        /// </summary>
        public static readonly uint TorvinixDoorMaxId = 65535;
        public static readonly uint TorvinixDoorMinId = 10;
        public static readonly uint TorvinixScheduleMaxId = UInt32.MaxValue; // ID 0 and 1 are reserved for Never and Always
        public static readonly uint TorvinixScheduleMinId = 10; // ID 0 and 1 are reserved for Never and Always
        public static readonly uint TorvinixAccessGroupMaxId = UInt32.MaxValue;
        public static readonly uint TorvinixAccessGroupMinId = 10;
        public static readonly uint TorvinixUserMaxId = UInt32.MaxValue;
        public static readonly uint TorvinixUserMinId = 100;
        /// <summary>
        /// The cardholder ID generator steps over these two values when the highest used ID plus
        /// one lands on one of them.
        /// </summary>
        public static readonly uint TorvinixSuId = 30067;
        public static readonly uint TorvinixSsuId = 7697267;
        /// <summary>
        /// Custom entities of this type that the plugin owns carry a Torvinix device ID in
        /// XmlExtra, and only those devices are loaded.
        /// </summary>
        public static readonly Guid TorvinixDeviceCustomEntityTypeGuid = new Guid("6D0B6DA5-F152-4490-B38E-5082B6C2B043");

        #region Torvinixin entities
        // TorvinixDevice Guid -> Torvinix Device ID
        private readonly Dictionary<Guid, uint> _deviceIdMappings = new Dictionary<Guid, uint>();

        // Entity Guid -> Torvinix ID and Entity
        private readonly Dictionary<Guid, IdEntityTuple> _allEntities = new Dictionary<Guid, IdEntityTuple>();

        // Torvinix Device ID -> (Entity Guid -> Entity) or (Schedule Guid -> Entity) ...
        private readonly Dictionary<uint, EntitiesDataSource> _allEntitiesByDevice = new Dictionary<uint, EntitiesDataSource>();

        // CardHolder Guid -> List of Credentials
        private readonly Dictionary<Guid, List<Credential>> _cardCredentials = new Dictionary<Guid, List<Credential>>();

        // Torvinix User ID -> CardHolder Guid
        private readonly Dictionary<uint, Guid> _cardholderGuidMapping = new Dictionary<uint, Guid>();

        // AccessRule Guid -> Device GUIDs
        private readonly Dictionary<Guid, HashSet<Guid>> _accessRuleDeviceMapping = new Dictionary<Guid, HashSet<Guid>>();

        // AccessRule Guid -> Door GUIDs
        private readonly Dictionary<Guid, HashSet<Guid>> _accessRuleDoorMapping = new Dictionary<Guid, HashSet<Guid>>();

        // CardHolder Guid -> Hash of the CardHolder object
        private readonly Dictionary<Guid, int> _hashMappings = new Dictionary<Guid, int>();
        #endregion

        #region Torvinix Ids
        /// <summary>
        /// These sets hold the used IDs for each entity type. They are kept sorted so the
        /// generators can read Max cheaply. clearData empties all four before each load.
        /// </summary>
        private readonly SortedSet<uint> _doorsIds = new SortedSet<uint>() { 0 };
        private readonly SortedSet<uint> _schedulesIds = new SortedSet<uint>() { 0, 1 };
        private readonly SortedSet<uint> _accessRulesIds = new SortedSet<uint>() { 0 };
        /// <summary>
        /// Cardholders and visitors share this set (see getIdSet), so the generator never gives one
        /// of each the same ID.
        /// </summary>
        private readonly SortedSet<uint> _cardholdersIds = new SortedSet<uint>() { 0 };
        #endregion

        /// <summary>
        /// Holds one custom field per entity type, filled by InitializeAsync. When a type has no
        /// entry, the indexer lookups in loadTorvinixId and assignTorvinixIdsForGroupAsync throw
        /// KeyNotFoundException, and those methods catch it.
        /// </summary>
        private readonly Dictionary<EntityType, CustomField> _customFields = new Dictionary<EntityType, CustomField>();

        /// <summary>
        /// Both timestamps are set to the same UTC time at the end of LoadEntitiesAsync. Only
        /// UpdateLastChangeTimestamp moves the change timestamp later.
        /// </summary>
        private DateTime _lastFetchTimestamp = DateTime.MinValue;
        public DateTime LastFetchTimestamp => _lastFetchTimestamp;

        private DateTime _lastChangeTimestamp = DateTime.MinValue;
        public DateTime LastChangeTimestamp => _lastChangeTimestamp;

        /// <summary>
        /// When cacheLoader is given, it is a task that loads the entity cache elsewhere, and
        /// loadCacheAsync waits on it instead of asking the engine to load the cache.
        /// </summary>
        public GscRepository(IEngine engine, ICustomFieldService customFieldService, Role pluginRole, Task cacheLoader = null)
        {
            _logger = Logger.CreateInstanceLogger(this);
            _engine = engine;
            _customFieldService = customFieldService;
            _pluginRole = pluginRole;
            _externalCacheLoader = cacheLoader;
        }

        /// <summary>
        /// This method should be called only after the entities are loaded.
        /// </summary>
        public IReadOnlyDictionary<Guid, AccessRule> GetAccessRulesByDevice(uint deviceId)
        {
            // The returned view is the device's own dictionary, not a copy. A later
            // LoadEntitiesAsync builds new data sources, so a view kept from before that call
            // stops changing. An unknown device ID gets a new empty dictionary rather than null.
            return _allEntitiesByDevice.TryGetValue(deviceId, out var dataSource) ? dataSource.AccessRuleEntities : new Dictionary<Guid, AccessRule>();
        }

        /// <summary>
        /// This method should be called only after the entities are loaded.
        /// </summary>
        public IReadOnlyDictionary<Guid, Cardholder> GetCardholdersByDevice(uint deviceId)
        {
            // Visitors are included here, because EntitiesDataSource.Set files every Cardholder
            // subtype in this dictionary.
            return _allEntitiesByDevice.TryGetValue(deviceId, out var dataSource) ? dataSource.CardHolderEntities : new Dictionary<Guid, Cardholder>();
        }

        /// <summary>
        /// This method should be called only after the entities are loaded.
        /// </summary>
        public IReadOnlyDictionary<Guid, Door> GetDoorsByDevice(uint deviceId)
        {
            return _allEntitiesByDevice.TryGetValue(deviceId, out var dataSource) ? dataSource.DoorEntities : new Dictionary<Guid, Door>();
        }

        /// <summary>
        /// This method should be called only after the entities are loaded.
        /// </summary>
        public IReadOnlyDictionary<Guid, Schedule> GetSchedulesByDevice(uint deviceId)
        {
            // A schedule reaches a device only through an access rule loaded from one of that
            // device's entrance access points.
            return _allEntitiesByDevice.TryGetValue(deviceId, out var dataSource) ? dataSource.ScheduleEntities : new Dictionary<Guid, Schedule>();
        }

        public uint GetTorvinixAccessGroupId(Guid genetecAccessRuleGuid)
        {
            // An unknown rule gives 0. A loaded rule still waiting for an ID gives the
            // TorvinixAccessGroupMaxId placeholder.
            _allEntities.TryGetValue(genetecAccessRuleGuid, out var iet);
            return iet?.TorvinixId ?? 0;
        }

        public uint GetTorvinixDeviceId(Guid genetecAccessPointGuid)
        {
            // The key is the device Guid taken from the access point. The result is 0 when the
            // device was not loaded.
            return _deviceIdMappings.TryGetValue(genetecAccessPointGuid, out var id) ? id : 0;
        }

        public uint GetTorvinixDoorId(Guid genetecDoorGuid)
        {
            // A loaded door returns its stored ID, which is TorvinixDoorMaxId when no ID has been
            // assigned yet.
            if (_allEntities.TryGetValue(genetecDoorGuid, out var idEntityTuple))
            {
                return idEntityTuple.TorvinixId;
            }

            // For a door that is not in the index, the stored custom field value is read directly.
            // The int is reinterpreted as uint, and 0 means the door has no ID.
            if (_customFields.TryGetValue(EntityType.Door, out var customField))
            {
                var value = (uint)_customFieldService.GetValue<int>(customField, genetecDoorGuid);
                if (value > 0)
                {
                    return value;
                }
            }

            return 0;
        }

        public uint GetTorvinixScheduleId(Guid genetecScheduleGuid)
        {
            // This uses an indexer lookup, so a schedule that was not loaded throws
            // KeyNotFoundException instead of returning 0.
            return _allEntities[genetecScheduleGuid].TorvinixId;
        }

        public uint GetTorvinixUserId(Guid genetecCardHolderGuid)
        {
            // This uses an indexer lookup, so an unloaded cardholder or visitor throws
            // KeyNotFoundException. A loaded one still waiting for an ID returns
            // TorvinixUserMaxId.
            return _allEntities[genetecCardHolderGuid].TorvinixId;
        }

        public Device GetEntryDevice(Door door)
        {
            // Each device getter returns null when the door side has no device configured
            // (Guid.Empty); otherwise it resolves the device entity through the engine.
            return door.DoorSideOut.Reader.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideOut.Reader.Device) : null;
        }

        /// <summary>
        /// When inside is true, the request-to-exit device of DoorSideIn is used; otherwise the one
        /// of DoorSideOut.
        /// </summary>
        public Device GetExitButtonDevice(Door door, bool inside)
        {
            if (inside)
            {
                return door.DoorSideIn.Rex.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideIn.Rex.Device) : null;
            }
            return door.DoorSideOut.Rex.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideOut.Rex.Device) : null;
        }

        public Device GetExitDevice(Door door)
        {
            return door.DoorSideIn.Reader.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideIn.Reader.Device) : null;
        }

        public Device GetRelayDevice(Door door)
        {
            // The lock output comes from the door itself, not from one of its sides.
            return door.DoorLockDevice != Guid.Empty ? _engine.GetEntity<Device>(door.DoorLockDevice) : null;
        }

        /// <summary>
        /// When inside is true, DoorSideIn's entry sensor is used; otherwise DoorSideOut's.
        /// </summary>
        public Device GetSensorDevice(Door door, bool inside)
        {
            if (inside)
            {
                return door.DoorSideIn.EntrySensor.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideIn.EntrySensor.Device) : null;
            }
            return door.DoorSideOut.EntrySensor.Device != Guid.Empty ? _engine.GetEntity<Device>(door.DoorSideOut.EntrySensor.Device) : null;
        }

        /// <summary>
        /// Builds the device-level index. Doors and access rules must be loaded for every access
        /// point before cardholders and visitors, because those two steps find their devices only
        /// through _accessRuleDeviceMapping, which loadAccessRules fills.
        /// </summary>
        private void loadAllEntities()
        {
            var torvinixDeviceIdSet = getTorvinixDeviceIdsForPlugin();
            var accessPoints = _engine.GetEntities<AccessPoint>(EntityType.AccessPoint);

            foreach (var accessPoint in accessPoints)
            {
                // Only entrance access points with a device attached are used, so each door is
                // reached through its entrance side.
                if (accessPoint.Device == Guid.Empty || accessPoint.AccessPointType != AccessPointType.Entrance)
                {
                    continue;
                }

                var device = _engine.GetEntity<Device>(accessPoint.Device);

                // This cheap name check runs before the device info call.
                if (!device.PhysicalName.Contains(torvinixDevicePrefix))
                {
                    continue;
                }

                var deviceInfo = device.GetDeviceInfo();
                // Devices without device info, or whose ID is not owned by a plugin custom entity,
                // are skipped.
                if (deviceInfo is null || !torvinixDeviceIdSet.Contains(deviceInfo.DeviceId))
                {
                    _logger.TraceInformation($"Device {device.Guid} is not configured for the plugin.");
                    continue;
                }

                // The data source must exist before loadDoors and loadAccessRules run, because
                // both index _allEntitiesByDevice directly. Several access points can map to the
                // same device ID, and they then share one data source.
                if (!_allEntitiesByDevice.ContainsKey(deviceInfo.DeviceId))
                {
                    _allEntitiesByDevice[deviceInfo.DeviceId] = new EntitiesDataSource();
                }

                // This must come before the loaders, which turn the device Guid back into its
                // Torvinix ID through this map.
                _deviceIdMappings[device.Guid] = deviceInfo.DeviceId;
                loadDoors(device.Guid, accessPoint);
                // Access rules come from the access point, so only rules attached to a plugin
                // device's entrance are indexed.
                loadAccessRules(device.Guid, accessPoint);
            }

            loadCardholders();
            loadVisitors();
        }

        /// <summary>
        /// Collects the device IDs of plugin-owned custom entities of the Torvinix device type. The
        /// set keeps a duplicate ID only once.
        /// </summary>
        private ISet<uint> getTorvinixDeviceIdsForPlugin()
        {
            var torvinixDeviceIdSet = new HashSet<uint>();

            // Filter the Torvinix device set belong to this plugin
            var entities = _engine.GetEntities<CustomEntity>(EntityType.CustomEntity);
            foreach (var entity in entities)
            {
                if (entity.CustomEntityType != TorvinixDeviceCustomEntityTypeGuid || !entity.IsOwnedByPlugin)
                {
                    continue;
                }

                try
                {
                    // uint.Parse throws on empty, non-numeric or out-of-range text. Such an entity
                    // is logged and skipped so the others still load.
                    torvinixDeviceIdSet.Add(uint.Parse(entity.XmlExtra));
                }
                catch (Exception ex)
                {
                    _logger.TraceError(ex, $"Error while parsing Torvinix Device ID from Custom Entity {entity.Guid}. Failed to load the device.");
                }
            }

            return torvinixDeviceIdSet;
        }

        private void loadDoors(Guid deviceGuid, AccessPoint accessPoint)
        {
            _logger.TraceDebug($"Loading Doors for Device {deviceGuid} With Access Point {accessPoint.Door}");

            // An access point without a door adds nothing.
            if (accessPoint.Door == Guid.Empty)
            {
                return;
            }

            var door = _engine.GetEntity<Door>(accessPoint.Door);
            _logger.TraceDebug($"Loading Door {door.Guid} for Device {deviceGuid} With Access Point {accessPoint.Door}");

            // The max ID is a placeholder meaning unmapped, which loadTorvinixId or
            // fillTorvinixIdsAsync replaces. Loading the same door again overwrites its entry with
            // a new placeholder.
            _allEntities[door.Guid] = new IdEntityTuple()
            {
                TorvinixId = TorvinixDoorMaxId,
                Entity = door,
            };

            _allEntitiesByDevice[_deviceIdMappings[deviceGuid]].Set(door.Guid, door);
        }

        /// <summary>
        /// For each rule on the access point, records the rule and its schedule under the device
        /// and remembers which devices and doors the rule reaches. Cardholders are later matched to
        /// devices through these maps.
        /// </summary>
        private void loadAccessRules(Guid deviceGuid, AccessPoint accessPoint)
        {
            _logger.TraceDebug($"Loading Access Rules for Device {deviceGuid} With Access Point {accessPoint.Guid}");

            var torvinixDeviceId = _deviceIdMappings[deviceGuid];
            foreach (var accessRuleGuid in accessPoint.AccessRules)
            {
                var accessRule = _engine.GetEntity<AccessRule>(accessRuleGuid);

                _logger.TraceDebug($"Access Rule - {accessRule.Guid} - {accessRule.Name}");

                _allEntities[accessRule.Guid] = new IdEntityTuple()
                {
                    TorvinixId = TorvinixAccessGroupMaxId,
                    Entity = accessRule
                };
                _allEntitiesByDevice[torvinixDeviceId].Set(accessRule.Guid, accessRule);

                loadSchedules(deviceGuid, accessRule);

                if (!_accessRuleDeviceMapping.ContainsKey(accessRule.Guid))
                {
                    _accessRuleDeviceMapping[accessRule.Guid] = new HashSet<Guid>();
                }

                // A rule used at several access points collects every device and door it reaches.
                // For example, one rule on the entrances of devices A and B maps to {A, B}.
                _accessRuleDeviceMapping[accessRule.Guid].Add(deviceGuid);
                _accessRuleDoorMapping.TryAdd(accessRule.Guid, new HashSet<Guid>());
                _accessRuleDoorMapping[accessRule.Guid].Add(accessPoint.Door);
            }
        }

        private void loadSchedules(Guid deviceGuid, AccessRule accessRule)
        {
            _logger.TraceDebug($"Loading Schedules for Access Rule {accessRule.Guid} --- {accessRule.ScheduleGuid}");

            // A rule without a schedule adds no schedule entry.
            var schedule = accessRule.Schedule;
            if (schedule == null)
            {
                return;
            }

            _logger.TraceDebug($"Loading Schedule {schedule.Name} for Access Rule {accessRule.Guid}");
            // A schedule shared by several rules is written again, with a new placeholder, each
            // time it is met; the last write stands.
            _allEntities[schedule.Guid] = new IdEntityTuple()
            {
                TorvinixId = TorvinixScheduleMaxId,
                Entity = schedule
            };
            _allEntitiesByDevice[_deviceIdMappings[deviceGuid]].Set(schedule.Guid, schedule);
        }

        /// <summary>
        /// Skips cardholders that are not active. Each active one is placed under every loaded
        /// device that one of its access rules reaches, and its credentials and change hash are
        /// recorded.
        /// </summary>
        private void loadCardholders()
        {
            var cardholders = _engine.GetEntities<Cardholder>(EntityType.Cardholder);
            _logger.TraceInformation($"Loading {cardholders.Count} Cardholders...");

            StopWatches.Instance.Start("Cardholder Loading", TimeSpan.FromHours(1));
            foreach (var cardholder in cardholders)
            {
                if (cardholder.Status.State != CardholderState.Active)
                {
                    _logger.TraceDebug($"Skip Inactive Cardholder {cardholder.Guid}");
                    continue;
                }

                _allEntities[cardholder.Guid] = new IdEntityTuple()
                {
                    TorvinixId = TorvinixUserMaxId,
                    Entity = cardholder,
                };

                // The devices are a union over all of the cardholder's rules, so a cardholder that
                // reaches the same device through two rules is added once. Rules not loaded from
                // any plugin device contribute nothing. A cardholder with no such rule still gets
                // an ID entry in _allEntities.
                var fullDeviceSet = new HashSet<Guid>();
                foreach (var accessRuleGuid in cardholder.AccessRules)
                {
                    if (_accessRuleDeviceMapping.TryGetValue(accessRuleGuid, out var deviceGuids))
                    {
                        fullDeviceSet.UnionWith(deviceGuids);
                    }
                }

                foreach (var deviceGuid in fullDeviceSet)
                {
                    if (_deviceIdMappings.TryGetValue(deviceGuid, out var torvinixDeviceId))
                    {
                        _allEntitiesByDevice[torvinixDeviceId].Set(cardholder.Guid, cardholder);
                    }
                }

                loadCardCredentials(cardholder);

                _logger.TraceDebug($"Cardholder {cardholder.Guid} loaded for Devices {string.Join(",", fullDeviceSet)}");
                // This hash is the baseline that UpdateLastChangeTimestamp compares a later hash
                // against.
                _hashMappings[cardholder.Guid] = getHashForCardholder(cardholder);
            }
            StopWatches.Instance.Stop("Cardholder Loading");
        }

        /// <summary>
        /// Follows the same steps as loadCardholders, but for visitors. Because a Visitor is passed
        /// where a Cardholder is expected, visitors land in the cardholder dictionaries and share
        /// the cardholder ID set.
        /// </summary>
        private void loadVisitors()
        {
            var visitors = _engine.GetEntities<Visitor>(EntityType.Visitor);

            _logger.TraceDebug($"Loading {visitors.Count} Visitors...");

            StopWatches.Instance.Start("Visitor Loading", TimeSpan.FromHours(1));

            foreach (var visitor in visitors)
            {
                if (visitor.Status.State != CardholderState.Active)
                {
                    _logger.TraceInformation($"Skip Inactive Visitor {visitor.Guid}");
                    continue;
                }

                _allEntities[visitor.Guid] = new IdEntityTuple()
                {
                    TorvinixId = TorvinixUserMaxId,
                    Entity = visitor,
                };

                var fullDeviceSet = new HashSet<Guid>();
                foreach (var accessRuleGuid in visitor.AccessRules)
                {
                    if (_accessRuleDeviceMapping.TryGetValue(accessRuleGuid, out var deviceGuids))
                    {
                        fullDeviceSet.UnionWith(deviceGuids);
                    }
                }

                foreach (var deviceGuid in fullDeviceSet)
                {
                    if (_deviceIdMappings.TryGetValue(deviceGuid, out var torvinixDeviceId))
                    {
                        _allEntitiesByDevice[torvinixDeviceId].Set(visitor.Guid, visitor);
                    }
                }

                loadCardCredentials(visitor);
                _logger.TraceDebug($"Visitor {visitor.Guid} loaded for Devices {string.Join(",", fullDeviceSet)}");
                _hashMappings[visitor.Guid] = getHashForCardholder(visitor);
            }
            StopWatches.Instance.Stop("Visitor Loading");
        }

        /// <summary>
        /// Keeps only active credentials, with no duplicate Guid per cardholder. A cardholder
        /// without any active credential gets no entry in _cardCredentials.
        /// </summary>
        private void loadCardCredentials(Cardholder cardholder)
        {
            _logger.TraceDebug($"Loading Card Credentials for Cardholder {cardholder.Guid}");

            foreach (var credentialGuid in cardholder.Credentials)
            {
                var credential = _engine.GetEntity<Credential>(credentialGuid);
                _logger.TraceDebug($"Loading Card Credentials {credential.Name}: status={credential.Status}");

                if (credential.Status.State != CredentialState.Active)
                {
                    _logger.TraceDebug("Skip Inactive Credential " + credential.Name);
                }
                else if (!_cardCredentials.ContainsKey(cardholder.Guid))
                {
                    _logger.TraceDebug("Init Credentials " + credential.Name);
                    _cardCredentials[cardholder.Guid] = new List<Credential>() { credential };
                }
                else if (!_cardCredentials[cardholder.Guid].Select(x => x.Guid).Contains(credential.Guid))
                {
                    _logger.TraceDebug("Append new Credentials " + credential.Name);
                    _cardCredentials[cardholder.Guid].Add(credential);
                }
            }
        }

        /// <summary>
        /// Runs the full reload in order: clear, index entities, read stored IDs, then assign
        /// missing IDs. InitializeAsync must have loaded the custom fields first; otherwise every
        /// stored ID reads as 0 and writing new IDs throws inside the transaction.
        /// </summary>
        public async Task LoadEntitiesAsync()
        {
            clearData();
            loadAllEntities();
            loadTorvinixId();
            await fillTorvinixIdsAsync();

            _lastFetchTimestamp = DateTime.UtcNow;
            _lastChangeTimestamp = _lastFetchTimestamp;
        }

        /// <summary>
        /// Resets the per-device data, credentials, rule mappings and used-ID sets. _allEntities,
        /// _cardholderGuidMapping and _hashMappings are not cleared here; the loaders overwrite the
        /// entries of the entities they find again.
        /// </summary>
        private void clearData()
        {
            _allEntitiesByDevice.Clear();
            _deviceIdMappings.Clear();
            _cardCredentials.Clear();
            _accessRuleDeviceMapping.Clear();
            _accessRuleDoorMapping.Clear();

            _doorsIds.Clear();
            _schedulesIds.Clear();
            _accessRulesIds.Clear();
            _cardholdersIds.Clear();
        }

        /// <summary>
        /// Loads the custom fields and the entity cache concurrently. A custom field failure is
        /// rethrown and faults this task, while a cache failure is only logged.
        /// </summary>
        public async Task InitializeAsync()
        {
            await Task.WhenAll(loadTorvinixIdCustomFieldToEntities(), loadCacheAsync());
        }

        /// <summary>
        /// Reads the stored ID of every indexed entity from the custom field for its type. A value
        /// of 0, or a failed read, leaves the placeholder, so fillTorvinixIdsAsync treats the
        /// entity as unmapped. Found IDs go into the used-ID set, so generated IDs start above
        /// them.
        /// </summary>
        private void loadTorvinixId()
        {
            foreach (var kvp in _allEntities)
            {
                int value;
                try
                {
                    value = _customFieldService.GetValue<int>(_customFields[kvp.Value.Entity.EntityType], kvp.Key);
                }
                catch (Exception ex)
                {
                    _logger.TraceError($"Error while getting Custom Field Value for {kvp.Value.Entity.EntityType} {kvp.Key} {ex}");
                    value = 0;
                }

                if (value == 0)
                {
                    continue;
                }

                var id = (uint)value;
                // This changes the tuple object, not the dictionary, so the enumeration over
                // _allEntities stays valid.
                _allEntities[kvp.Key].TorvinixId = id;

                if (kvp.Value.Entity.EntityType == EntityType.Cardholder || kvp.Value.Entity.EntityType == EntityType.Visitor)
                {
                    // This lets GetCardholderGuid map a Torvinix user ID back to the cardholder or
                    // visitor.
                    _cardholderGuidMapping[id] = kvp.Key;
                }

                var ids = getIdSet(kvp.Value.Entity.EntityType);
                ids.Add(id);
            }
        }

        /// <summary>
        /// Unmapped entities are numbered 0, 1, 2 and so on, then split by index /
        /// TorvinixIdUpdateBatchSize, so each batch writes its custom fields in a separate
        /// transaction. GroupBy buffers the whole filtered sequence before it yields a group, so
        /// the unmapped test runs before any ID is assigned. Each batch method generates its IDs
        /// synchronously up to its first await, so ID generation runs one batch after another even
        /// though the transactions may be pending together.
        /// </summary>
        public async Task fillTorvinixIdsAsync()
        {
            _logger.TraceInformation("Filling Torvinix IDs for entities...");

            StopWatches.Instance.Start("Torvinix ID Filling", TimeSpan.FromHours(1));
            // Having too many transactions in a single one may cause Transaction Manager blocking access to the database.
            await Task.WhenAll(_allEntities
                .Where(kvp => isEntityNotMapped(kvp.Value))
                .Select((kvp, index) => new { Index = index, IdEntityTuple = kvp.Value })
                .GroupBy(x => x.Index / TorvinixIdUpdateBatchSize)
                .Select(group => assignTorvinixIdsForGroupAsync(group)));

            StopWatches.Instance.Stop("Torvinix ID Filling");
        }

        /// <summary>
        /// An entity counts as unmapped while its ID equals the max placeholder for its type.
        /// Entity types not listed here are never assigned an ID.
        /// </summary>
        private bool isEntityNotMapped(IdEntityTuple iet)
        {
            return iet.Entity.EntityType switch
            {
                EntityType.Door => iet.TorvinixId == TorvinixDoorMaxId,
                EntityType.Schedule => iet.TorvinixId == TorvinixScheduleMaxId,
                EntityType.AccessRule => iet.TorvinixId == TorvinixAccessGroupMaxId,
                EntityType.Cardholder => iet.TorvinixId == TorvinixUserMaxId,
                EntityType.Visitor => iet.TorvinixId == TorvinixUserMaxId,
                _ => false
            };
        }

        /// <summary>
        /// Gives the placeholder that a reverted entity returns to. It matches the values
        /// isEntityNotMapped tests for.
        /// </summary>
        private uint getMaxIdForEntity(EntityType entityType)
        {
            return entityType switch
            {
                EntityType.Door => TorvinixDoorMaxId,
                EntityType.Schedule => TorvinixScheduleMaxId,
                EntityType.AccessRule => TorvinixAccessGroupMaxId,
                EntityType.Cardholder => TorvinixUserMaxId,
                EntityType.Visitor => TorvinixUserMaxId,
                _ => uint.MaxValue
            };
        }

        /// <summary>
        /// Works in two phases: first it generates and records IDs in memory for the whole batch,
        /// then it persists them in one transaction. On any exception, the batch's IDs are removed
        /// from the used-ID sets and from the reverse cardholder map, and the placeholders are
        /// restored, so these entities count as unmapped again.
        /// </summary>
        private async Task assignTorvinixIdsForGroupAsync(IEnumerable<dynamic> group)
        {
            // Prepare values
            foreach (var item in group)
            {
                IdEntityTuple iet = item.IdEntityTuple;
                // Each ID is added to its set right away, so the next generated ID moves on. For
                // example, with door IDs {10, 11}, three new doors get 12, 13 and 14.
                var id = generateUniqueTorvinixId(iet.Entity);
                iet.TorvinixId = id;

                var ids = getIdSet(iet.Entity.EntityType);
                ids.Add(id);

                if (iet.Entity.EntityType == EntityType.Cardholder || iet.Entity.EntityType == EntityType.Visitor)
                {
                     _cardholderGuidMapping[id] = iet.Entity.Guid;
                }

                _logger.TraceInformation($"Assigned Torvinix ID for {iet.Entity.EntityType} {iet.Entity.Guid}: {id}");
            }

            try
            {
                // group is enumerated a second time here. It is a grouping that GroupBy has
                // already buffered, so it yields the same items in the same order.
                await _engine.TransactionManager.ExecuteTransactionAsync(() =>
                {
                    foreach (var item in group)
                    {
                        IdEntityTuple iet = item.IdEntityTuple;
                        _logger.TraceDebug(
                            $"Setting Torvinix ID for {iet.Entity.EntityType} {iet.Entity.Guid} {iet.TorvinixId}");
                        this._customFieldService.SetValue(this._customFields[iet.Entity.EntityType], iet.Entity.Guid,
                            iet.TorvinixId);
                        _logger.TraceDebug(
                            $"Torvinix ID assigned for {iet.Entity.EntityType} {iet.Entity.Guid} {iet.TorvinixId}");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, $"Error while assigning Torvinix IDs. Reverting {group}");
                // Revert Ids
                foreach (var item in group)
                {
                    IdEntityTuple iet = item.IdEntityTuple;
                    if (iet.Entity.EntityType == EntityType.Cardholder || iet.Entity.EntityType == EntityType.Visitor)
                    {
                        // This removes the entry by the ID just assigned, before the placeholder
                        // below overwrites that ID.
                        _cardholderGuidMapping.Remove(iet.TorvinixId);
                    }

                    var ids = getIdSet(iet.Entity.EntityType);
                    ids.Remove(iet.TorvinixId);
                    iet.TorvinixId = getMaxIdForEntity(iet.Entity.EntityType);
                }
            }
        }

        /// <summary>
        /// Only the types that isEntityNotMapped can report as unmapped reach this switch; any
        /// other type throws ArgumentOutOfRangeException.
        /// </summary>
        private uint generateUniqueTorvinixId(Entity entity)
        {
            return entity.EntityType switch
            {
                EntityType.Door => generateUniqueTorvinixIdForDoor(),
                EntityType.Schedule => generateUniqueTorvinixIdForSchedule(),
                EntityType.AccessRule => generateUniqueTorvinixIdForAccessRule(),
                EntityType.Cardholder => generateUniqueTorvinixIdForCardholder(),
                EntityType.Visitor => generateUniqueTorvinixIdForCardholder(),
                _ => throw new ArgumentOutOfRangeException()
            };
        }

        /// <summary>
        /// Returns TorvinixDoorMinId when no door ID is known; otherwise returns one above the
        /// highest used ID, so gaps below the maximum are not reused. The caller, not this method,
        /// adds the ID to _doorsIds.
        /// </summary>
        private uint generateUniqueTorvinixIdForDoor()
        {
            uint id;
            if (_doorsIds.Count == 0)
            {
                id = TorvinixDoorMinId;
            }
            else
            {
                id = _doorsIds.Max + 1;
            }

            return id;
        }

        /// <summary>
        /// Follows the same rule as the door generator, starting at TorvinixScheduleMinId.
        /// </summary>
        private uint generateUniqueTorvinixIdForSchedule()
        {
            uint id;
            if (_schedulesIds.Count == 0)
            {
                id = TorvinixScheduleMinId;
            }
            else
            {
                id = _schedulesIds.Max + 1;
            }

            return id;
        }

        /// <summary>
        /// Follows the same rule as the door generator, starting at TorvinixAccessGroupMinId.
        /// </summary>
        private uint generateUniqueTorvinixIdForAccessRule()
        {
            uint id;
            if (_accessRulesIds.Count == 0)
            {
                id = TorvinixAccessGroupMinId;
            }
            else
            {
                id = _accessRulesIds.Max + 1;
            }

            return id;
        }

        /// <summary>
        /// Follows the same rule as the other generators, starting at TorvinixUserMinId, with one
        /// step over TorvinixSuId and TorvinixSsuId. For example, if the highest used ID is 30066,
        /// the next ID is 30068 rather than 30067.
        /// </summary>
        private uint generateUniqueTorvinixIdForCardholder()
        {
            Console.WriteLine($"Generating new Torvinix ID for Cardholder while _card list = {_cardholdersIds.Count}");
            uint id;
            if (_cardholdersIds.Count == 0)
            {
                id = TorvinixUserMinId;
            }
            else
            {
                id = _cardholdersIds.Max + 1;
                if (id == TorvinixSuId || id == TorvinixSsuId)
                {
                    id += 1;
                }
            }
            _logger.TraceDebug($"New Torvinix ID for Cardholder {id}");
            return id;
        }

        /// <summary>
        /// Cardholders and visitors share one set, so their generated IDs come from a single
        /// sequence.
        /// </summary>
        private ISet<uint> getIdSet(EntityType entityType)
        {
            return entityType switch
            {
                EntityType.Door => _doorsIds,
                EntityType.Schedule => _schedulesIds,
                EntityType.AccessRule => _accessRulesIds,
                EntityType.Cardholder => _cardholdersIds,
                EntityType.Visitor => _cardholdersIds,
                _ => throw new ArgumentOutOfRangeException(),
            };
        }

        /// <summary>
        /// Waits for the external cache task when one was given; otherwise asks the engine to load
        /// its cache. Every exception is caught and logged, so a cache failure does not fault
        /// InitializeAsync, and the finished message is logged either way.
        /// </summary>
        private async Task loadCacheAsync()
        {
            try
            {
                if (_externalCacheLoader != null)
                {
                    _logger.TraceInformation("Loading Entities cache from external source...");
                    if (!_externalCacheLoader.IsCompleted)
                    {
                        // The blocking wait runs on a thread-pool thread so the awaiting caller is
                        // not blocked. GetResult rethrows the task's own exception, which reaches
                        // the catch below.
                        await Task.Run(() =>
                        {
                            // In case there are multiple users, the plugin could be run before the cache is loaded.
                            // Wait until it's loaded and may throw an exception if the query for some reason took too long and even timed out.
                            _externalCacheLoader.GetAwaiter().GetResult();
                        });
                    }

                    // This covers a loader that had already finished in a faulted state before it
                    // was checked.
                    if (_externalCacheLoader.Exception != null)
                    {
                        throw _externalCacheLoader.Exception;
                    }
                }
                else
                {
                    _logger.TraceInformation("Loading Entities cache started...");
                    await _engine.LoadCacheAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while loading query");
            }
            finally
            {
                _logger.TraceInformation("Loading Entities cache finished.");
            }
        }

        /// <summary>
        /// Stores one custom field per entity type, and a later field of the same type replaces the
        /// earlier one. Failures are logged and rethrown so that InitializeAsync fails.
        /// </summary>
        private async Task loadTorvinixIdCustomFieldToEntities()
        {
            try
            {
                _logger.TraceInformation("Loading Custom Fields");
                var customFields = await _engine.LoadCustomFieldForRequiredEntities(_customFieldService);
                foreach (var customField in customFields)
                {
                    _customFields[customField.EntityType] = customField;
                }
            }
            catch (Exception ex)
            {
                _logger.TraceError(ex, "Error while loading Custom Fields");
                throw;
            }
        }

        /// <summary>
        /// Returns Guid.Empty for an ID that was not read or assigned during the last load.
        /// </summary>
        public Guid GetCardholderGuid(uint torvinixUserId)
        {
            if (!_cardholderGuidMapping.TryGetValue(torvinixUserId, out var cardholderGuid))
            {
                return Guid.Empty;
            }

            return cardholderGuid;
        }

        /// <summary>
        /// Looks in the in-memory map first. For an unknown ID, it runs a cardholder configuration
        /// report filtered on the ID custom field and returns the first row that resolves to a
        /// Cardholder, or null if none does. The query result is not added to the map.
        /// </summary>
        public async Task<Cardholder> GetCardholderAsync(uint torvinixUserId)
        {
            var cardholderGuid = GetCardholderGuid(torvinixUserId);

            if (cardholderGuid != Guid.Empty)
            {
                return _engine.GetEntity<Cardholder>(cardholderGuid);
            }

            // Fallback query when event listener not active (temporary solution).
            if (_customFields.TryGetValue(EntityType.Cardholder, out var customField))
            {
                var query = (CardholderConfigurationQuery)_engine.ReportManager.CreateReportQuery(ReportType.CardholderConfiguration);
                // The custom field holds the ID as an int, so the uint is cast back for the
                // equality filter.
                query.CustomFields.Add(new CustomFieldFilter(customField, (int)torvinixUserId, FieldRangeType.Equal));

                // Wraps the Begin/End query pair in a task.
                var result = await Task.Factory.FromAsync<QueryCompletedEventArgs>(query.BeginQuery, query.EndQuery, null);
                if (result.Data.Rows.Count > 0)
                {
                    foreach (var entity in result.Data.AsEnumerable().Select(row => _engine.GetEntity(row.Field<Guid>("Guid"))).OfType<Cardholder>())
                    {
                        return entity;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Only doors still present in _allEntities are returned. The order follows the HashSet and
        /// is not defined.
        /// </summary>
        public List<Door> GetGenetecDoorsByAccessRule(Guid genetecAccessRuleGuid)
        {
            var doors = new List<Door>();

            if (_accessRuleDoorMapping.TryGetValue(genetecAccessRuleGuid, out var doorGuids))
            {
                doors.AddRange(doorGuids.Where(doorGuid => _allEntities.ContainsKey(doorGuid)).Select(doorGuid => (Door)_allEntities[doorGuid].Entity));
            }

            return doors;
        }

        /// <summary>
        /// Returns the cached list itself, not a copy. An unknown cardholder gets a new empty list.
        /// </summary>
        public List<Credential> GetGenetecCredentials(Guid genetecCardHolderGuid)
        {
            if (_cardCredentials.ContainsKey(genetecCardHolderGuid))
            {
                return _cardCredentials[genetecCardHolderGuid];
            }

            return new List<Credential>();
        }

        /// <summary>
        /// Reads the PIN from the plugin role's restricted configuration. When none is stored, the
        /// built-in default is returned; if there is a role, the default is also saved there in a
        /// transaction so later calls read it back. With no role, the default is returned on every
        /// call.
        /// </summary>
        public async Task<string> GetSuperUserPin(uint deviceId)
        {
            var superUserPin = "1234";
            var superUserName = "SU_PIN";

            SecureString ss = null;
            if (_pluginRole != null && _pluginRole.RestrictedConfiguration.TryGetPrivateValue(superUserName, out ss))
            {
                superUserPin = secureStringToString(ss);
            }
            else
            {
                var newSecureString = new SecureString();
                var pinChars = superUserPin.ToCharArray();
                foreach (var c in pinChars)
                {
                    newSecureString.AppendChar(c);
                }

                if (_pluginRole != null)
                {
                    await _engine.TransactionManager.ExecuteTransactionAsync(() => _pluginRole.RestrictedConfiguration.SetPrivateValue(superUserName, newSecureString));
                }
            }

            return superUserPin;
        }

        /// <summary>
        /// Copies the secure string into an unmanaged Unicode buffer and builds a managed string
        /// from it. The finally block zeroes and frees the buffer even when the copy fails.
        /// </summary>
        private string secureStringToString(SecureString value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        /// <summary>
        /// Moves LastChangeTimestamp to now when any item in the batch is of a kind that affects
        /// device data for this change type, and stops at the first such item. Added counts only
        /// credentials. Removed counts cardholders, credentials and visitors. Updated always counts
        /// access rules, credentials, cardholder groups and schedules, but counts cardholders or
        /// visitors only when their hash changed. A null list or an unlisted change type leaves the
        /// timestamp alone.
        /// </summary>
        public void UpdateLastChangeTimestamp(IEnumerable<Tuple<Guid, EntityType>> updateInfos, GscEntityChangeType changeType)
        {
            if (updateInfos is null)
            {
                return;
            }

            switch (changeType)
            {
                case GscEntityChangeType.Added:
                {
                    foreach (var updateInfo in updateInfos)
                    {
                        // Only for credentials due to lazy loading card holder event.
                        if (updateInfo.Item2 == EntityType.Credential)
                        {
                            _lastChangeTimestamp = DateTime.UtcNow;
                            _logger.TraceInformation($"Last Change Timestamp updated to {_lastChangeTimestamp} due to {updateInfo.Item2} {updateInfo.Item1} addition.");
                            return;
                        }
                    }
                    break;
                }
                case GscEntityChangeType.Removed:
                {
                    foreach (var updateInfo in updateInfos)
                    {
                        if (updateInfo.Item2 == EntityType.Cardholder || updateInfo.Item2 == EntityType.Credential || updateInfo.Item2 == EntityType.Visitor)
                        {
                            _lastChangeTimestamp = DateTime.UtcNow;
                            _logger.TraceInformation($"Last Change Timestamp updated to {_lastChangeTimestamp} due to {updateInfo.Item2} {updateInfo.Item1} deletion.");
                            return;
                        }
                    }
                    break;
                }
                case GscEntityChangeType.Updated:
                {
                    foreach (var updateInfo in updateInfos)
                    {
                        if (updateInfo.Item2 == EntityType.AccessRule || updateInfo.Item2 == EntityType.Credential || updateInfo.Item2 == EntityType.CardholderGroup || updateInfo.Item2 == EntityType.Schedule)
                        {
                            _lastChangeTimestamp = DateTime.UtcNow;
                            _logger.TraceInformation($"Last Change Timestamp updated to {_lastChangeTimestamp} due to {updateInfo.Item2} {updateInfo.Item1} update.");
                            return;
                        }

                        if (updateInfo.Item2 == EntityType.Cardholder || updateInfo.Item2 == EntityType.Visitor)
                        {
                            // Only a loaded cardholder or visitor that has a recorded hash and a
                            // matching entity type is compared. A Status or Name change alters the
                            // hash; changes to other properties do not.
                            if (_allEntities.TryGetValue(updateInfo.Item1, out var iet) &&
                                _hashMappings.TryGetValue(updateInfo.Item1, out var oldHash) &&
                                iet.Entity.EntityType == updateInfo.Item2 &&
                                oldHash != getHashForCardholder((Cardholder)iet.Entity))
                            {
                                _lastChangeTimestamp = DateTime.UtcNow;
                                _logger.TraceInformation($"Last Change Timestamp updated to {_lastChangeTimestamp} due to {updateInfo.Item2} {updateInfo.Item1} update.");
                                return;
                            }
                        }
                    }
                    break;
                }
                case GscEntityChangeType.BiometricsUpdated:
                {
                    // Any item at all triggers the update, so only an empty list leaves the
                    // timestamp as it was.
                    foreach (var updateInfo in updateInfos)
                    {
                        // We can't pass this to Torvinix because it's per user replacement and the time required is unpredictable.
                        _lastChangeTimestamp = DateTime.UtcNow;
                        _logger.TraceInformation($"Last Change Timestamp updated to {_lastChangeTimestamp} due to {updateInfo.Item2} {updateInfo.Item1} biometric update.");
                        return;
                    }
                    break;
                }
                default:
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Combines only Status and Name, by XOR. The result is only compared with hashes computed
        /// in the same process.
        /// </summary>
        private int getHashForCardholder(Cardholder cardholder)
        {
            return cardholder.Status.GetHashCode() ^ cardholder.Name.GetHashCode();
        }

        #region Helper Classes

        /// <summary>
        /// Holds per-device buckets keyed by entity Guid. Set files an entity by its runtime type,
        /// ignores any other type, and replaces an existing entry with the same Guid.
        /// </summary>
        private class EntitiesDataSource
        {
            private readonly Dictionary<Guid, Door> _doorEntities = new Dictionary<Guid, Door>();
            private readonly Dictionary<Guid, Schedule> _scheduleEntities = new Dictionary<Guid, Schedule>();
            private readonly Dictionary<Guid, AccessRule> _accessRuleEntities = new Dictionary<Guid, AccessRule>();
            private readonly Dictionary<Guid, Cardholder> _cardholderEntities = new Dictionary<Guid, Cardholder>();

            /// <summary>
            /// These are read-only views over the live dictionaries, not copies.
            /// </summary>
            public IReadOnlyDictionary<Guid, Door> DoorEntities => _doorEntities;
            public IReadOnlyDictionary<Guid, Schedule> ScheduleEntities => _scheduleEntities;
            public IReadOnlyDictionary<Guid, AccessRule> AccessRuleEntities => _accessRuleEntities;
            public IReadOnlyDictionary<Guid, Cardholder> CardHolderEntities => _cardholderEntities;

            public void Set<T>(Guid key, T value) where T : Entity
            {
                switch (value)
                {
                    case Door door:
                        _doorEntities[key] = door;
                        break;
                    case Schedule schedule:
                        _scheduleEntities[key] = schedule;
                        break;
                    case AccessRule accessRule:
                        _accessRuleEntities[key] = accessRule;
                        break;
                    case Cardholder cardholder:
                        _cardholderEntities[key] = cardholder;
                        break;
                }
            }
        }

        /// <summary>
        /// This is a class, not a struct, so a tuple taken from _allEntities or from a batch can be
        /// updated in place, and every holder sees the new ID.
        /// </summary>
        private class IdEntityTuple
        {
            public uint TorvinixId { get; set; } = 0;
            public Entity Entity { get; set; }
        }

        #endregion
    }
}
