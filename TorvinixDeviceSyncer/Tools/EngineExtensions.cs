using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;

namespace TorvinixDeviceSyncer.Tools
{
    internal static class EngineExtensions
    {
        public const string TorvinixIdCustomFieldName = "Torvinix ID";

        // The entities that get a Torvinix id, kept in their "Torvinix ID" custom field.
        private static readonly EntityType[] TorvinixIdEntityTypes =
            { EntityType.Door, EntityType.Schedule, EntityType.AccessRule, EntityType.Cardholder, EntityType.Visitor };

        // The entities the sync reads.
        private static readonly EntityType[] CachedEntityTypes =
        {
            EntityType.CustomEntity, EntityType.AccessPoint, EntityType.Device, EntityType.Door, EntityType.AccessRule,
            EntityType.Schedule, EntityType.Cardholder, EntityType.Visitor, EntityType.Credential
        };

        /// <summary>Makes sure each entity type that gets a Torvinix id has the "Torvinix ID" custom field, and returns those fields.</summary>
        public static async Task<IEnumerable<CustomField>> LoadCustomFieldForRequiredEntities(this IEngine engine, ICustomFieldService customFieldService)
        {
            var customFields = new List<CustomField>();
            foreach (var entityType in TorvinixIdEntityTypes)
            {
                // Fields are added one entity type at a time, each awaited in turn. The default
                // value is the uint 0.
                customFields.Add(await customFieldService.GetOrAddCustomFieldAsync(TorvinixIdCustomFieldName, entityType, 0u));
            }
            return customFields;
        }

        /// <summary>The custom field of that name on that entity type; added, with its default value, when missing.</summary>
        public static async Task<CustomField> GetOrAddCustomFieldAsync(this ICustomFieldService customFieldService, string name, EntityType entityType, object defaultValue)
        {
            // The lookup needs both the same entity type and the exact, case-sensitive name. A
            // field of that name on another entity type does not count.
            var customField = customFieldService.CustomFields.FirstOrDefault(x => x.EntityType == entityType && x.Name == name);
            if (customField == null)
            {
                customField = new CustomField(name, entityType, defaultValue);
                await customFieldService.AddCustomFieldAsync(customField);
            }
            return customField;
        }

        /// <summary>Loads the entities the sync reads into the engine's cache.</summary>
        public static Task LoadCacheAsync(this IEngine engine)
        {
            // Runs on the thread pool so the caller is not blocked. The entities returned are
            // discarded; only the loading matters.
            return Task.Run(() =>
            {
                foreach (var entityType in CachedEntityTypes)
                {
                    engine.GetEntities<Entity>(entityType);
                }
            });
        }
    }
}
