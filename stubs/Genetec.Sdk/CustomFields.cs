// Stand-in for the Genetec Security Center SDK custom fields: the system's custom field definitions and
// the values stored per entity (kept in memory by the engine).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Genetec.Sdk.Entities.CustomFields
{
    public class CustomField
    {
        public CustomField(string name, EntityType entityType, object defaultValue)
        {
            Id = Guid.NewGuid();
            Name = name;
            EntityType = entityType;
            DefaultValue = defaultValue;
        }

        public Guid Id { get; }
        public string Name { get; }
        public EntityType EntityType { get; }
        public object DefaultValue { get; }
    }

    public interface ICustomFieldService
    {
        IReadOnlyList<CustomField> CustomFields { get; }
        Task AddCustomFieldAsync(CustomField customField);
        object GetValue(CustomField customField, Guid entityGuid);
        T GetValue<T>(CustomField customField, Guid entityGuid);
        void SetValue(CustomField customField, Guid entityGuid, object value);
    }

    internal class CustomFieldService : ICustomFieldService
    {
        private readonly object m_lock = new object();
        private readonly List<CustomField> m_fields = new List<CustomField>();
        private readonly Dictionary<(Guid field, Guid entity), object> m_values = new Dictionary<(Guid, Guid), object>();

        public IReadOnlyList<CustomField> CustomFields { get { lock (m_lock) { return m_fields.ToList(); } } }

        public Task AddCustomFieldAsync(CustomField customField)
        {
            lock (m_lock)
            {
                if (m_fields.Any(f => f.Name == customField.Name && f.EntityType == customField.EntityType))
                {
                    throw new InvalidOperationException($"Custom field '{customField.Name}' already exists for {customField.EntityType}");
                }
                m_fields.Add(customField);
            }
            return Task.CompletedTask;
        }

        public object GetValue(CustomField customField, Guid entityGuid)
        {
            lock (m_lock)
            {
                checkField(customField);
                return m_values.TryGetValue((customField.Id, entityGuid), out var value) ? value : customField.DefaultValue;
            }
        }

        public T GetValue<T>(CustomField customField, Guid entityGuid)
        {
            var value = GetValue(customField, entityGuid);
            return value == null ? default : (T)Convert.ChangeType(value, typeof(T));
        }

        public void SetValue(CustomField customField, Guid entityGuid, object value)
        {
            lock (m_lock)
            {
                checkField(customField);
                m_values[(customField.Id, entityGuid)] = value;
            }
        }

        internal void RemoveValues(Guid entityGuid)
        {
            lock (m_lock)
            {
                foreach (var key in m_values.Keys.Where(k => k.entity == entityGuid).ToList())
                {
                    m_values.Remove(key);
                }
            }
        }

        private void checkField(CustomField customField)
        {
            if (!m_fields.Contains(customField))
            {
                throw new InvalidOperationException($"Unknown custom field '{customField?.Name}'");
            }
        }
    }
}
