/*
 * Declares the data-access contracts behind device sync. IGscRepository loads Genetec entities,
 * lists them per uint device id, and turns entity Guids into uint ids (and cardholder ids back
 * into Guids). It also finds the devices attached to a door and exposes fetch and change
 * timestamps. IBiometricsRepository handles per-device biometric timestamps. IEntitiesHandler
 * takes entity added, invalidated and removed events, and IRepositoryFactory creates the three
 * repository kinds.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;
using Genetec.Sdk.Queries;
using TorvinixDeviceSyncer.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace TorvinixDeviceSyncer.Repositories
{
    public interface IGscRepository
    {
        Task InitializeAsync();

        Task LoadEntitiesAsync();

        /// <summary>
        /// Each lookup takes a uint device id and returns entities keyed by their Guid.
        /// </summary>
        IReadOnlyDictionary<Guid, Door> GetDoorsByDevice(uint deviceId);
        IReadOnlyDictionary<Guid, Schedule> GetSchedulesByDevice(uint deviceId);
        IReadOnlyDictionary<Guid, AccessRule> GetAccessRulesByDevice(uint deviceId);
        IReadOnlyDictionary<Guid, Cardholder> GetCardholdersByDevice(uint deviceId);

        uint GetTorvinixDeviceId(Guid genetecAccessPointGuid);
        uint GetTorvinixDoorId(Guid genetecDoorGuid);
        uint GetTorvinixScheduleId(Guid genetecScheduleGuid);
        uint GetTorvinixAccessGroupId(Guid genetecAccessRuleGuid);
        uint GetTorvinixUserId(Guid genetecCardHolderGuid);
        Guid GetCardholderGuid(uint torvinixCardHolderId);
        Task<Cardholder> GetCardholderAsync(uint torvinixCardHolderId);
        List<Door> GetGenetecDoorsByAccessRule(Guid genetecAccessRuleGuid);
        List<Credential> GetGenetecCredentials(Guid genetecCardHolderGuid);

        Device GetEntryDevice(Door door);
        Device GetExitDevice(Door door);
        Device GetRelayDevice(Door door);
        /// <summary>
        /// Sensor and exit button lookups take an inside flag besides the door; entry, exit and
        /// relay lookups take the door alone.
        /// </summary>
        Device GetSensorDevice(Door door, bool inside);
        Device GetExitButtonDevice(Door door, bool inside);

        DateTime LastFetchTimestamp { get; }
        DateTime LastChangeTimestamp { get; }
        /// <summary>
        /// Takes (entity Guid, EntityType) pairs, with one change type applied to all of them.
        /// </summary>
        void UpdateLastChangeTimestamp(IEnumerable<Tuple<Guid, EntityType>> updateInfos, GscEntityChangeType changeType);

        Task<string> GetSuperUserPin(uint deviceId);

    }

    /// <summary>
    /// Byte-backed with implicit values 0 to 3 in declared order, so BiometricsUpdated is 3.
    /// </summary>
    public enum GscEntityChangeType : byte
    {
        Added,
        Updated,
        Removed,
        BiometricsUpdated
    }

    public interface IBiometricsRepository
    {
        Task InitializeAsync();
        void Refresh();
        Task<List<DeviceBiometrics>> GetDeviceBiometricsTimestampsAsync(uint deviceId, List<uint> userIds);
        /// <summary>
        /// Takes the device's current biometrics list alongside the device id and returns a list of
        /// the same element type.
        /// </summary>
        Task<List<DeviceBiometrics>> GetNewDeviceBiometricsAsync(uint deviceId, List<DeviceBiometrics> currentBiometrics);
        Task UpdateBiometricsTimestampsAsync(uint deviceId, List<DeviceBiometrics> biometrics);
    }

    public interface IEntitiesHandler
    {
        void HandleEntitiesAdded(object sender, EntitiesAddedEventArgs e);

        void HandleEntitiesInvalidated(object sender, EntitiesInvalidatedEventArgs e);

        void HandleEntitiesRemoved(object sender, EntitiesRemovedEventArgs e);
    }

    public interface IRepositoryFactory
    {
        /// <summary>
        /// cacheLoader is optional and defaults to null.
        /// </summary>
        IGscRepository CreateGscRepository(IEngine engine, ICustomFieldService customFieldService, Role pluginRole, Task cacheLoader = null);
        ITorvinixDeviceRepository CreateTorvinixDeviceRepository(Torvinix.SDKHelper.SDKHelperClass sdkHelper);

        /// <summary>
        /// Besides the engine, the biometrics repository is given the GSC repository, a
        /// SqlConnection factory and an extractor plugin Guid.
        /// </summary>
        IBiometricsRepository CreateBiometricsRepository(IEngine engine, IGscRepository gscRepository, ICustomFieldService customFieldService, Func<SqlConnection> dbConnector, Guid extractorPluginGuid);
    }
}
