// Stand-in for the Genetec Security Center SDK entities (the host's configuration): the members this
// plug-in reads, settable by the host that fills the engine. A change made through a setter or an
// Add/Remove method raises the engine's EntitiesInvalidated event.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Genetec.Sdk.Credentials;
using Genetec.Sdk.Entities.Coverages;
using Genetec.Sdk.Entities.CustomFields;

namespace Genetec.Sdk.Entities
{
    public abstract class Entity
    {
        private string m_name;

        protected Entity(EntityType entityType, string name, Guid guid = default)
        {
            Guid = guid == Guid.Empty ? Guid.NewGuid() : guid;
            EntityType = entityType;
            m_name = name;
        }

        public Guid Guid { get; }
        public EntityType EntityType { get; }
        public string Name { get => m_name; set => Set(ref m_name, value); }

        internal Engine Engine { get; set; }

        protected void Set<T>(ref T field, T value)
        {
            field = value;
            Engine?.OnEntityChanged(this);
        }

        protected void Changed() => Engine?.OnEntityChanged(this);
    }

    public class EntityStatus<TState> where TState : struct
    {
        public EntityStatus(TState state)
        {
            State = state;
        }

        public TState State { get; }

        public override bool Equals(object obj) => obj is EntityStatus<TState> other && other.State.Equals(State);
        public override int GetHashCode() => State.GetHashCode();
        public override string ToString() => State.ToString();
    }

    /// <summary>A list of entity Guids held by an entity; changes go through the owner.</summary>
    internal class GuidList
    {
        private readonly List<Guid> m_items = new List<Guid>();

        public Guid[] Items { get { lock (m_items) { return m_items.ToArray(); } } }

        public bool Add(Guid guid) { lock (m_items) { if (m_items.Contains(guid)) { return false; } m_items.Add(guid); return true; } }

        public bool Remove(Guid guid) { lock (m_items) { return m_items.Remove(guid); } }
    }

    public class Device : Entity
    {
        private string m_physicalName;

        public Device(string name, string physicalName) : base(EntityType.Device, name)
        {
            m_physicalName = physicalName;
        }

        public string PhysicalName { get => m_physicalName; set => Set(ref m_physicalName, value); }
    }

    public class AccessPoint : Entity
    {
        private readonly GuidList m_accessRules = new GuidList();
        private Guid m_device;

        public AccessPoint(string name, AccessPointType accessPointType, Guid door) : base(EntityType.AccessPoint, name)
        {
            AccessPointType = accessPointType;
            Door = door;
        }

        public AccessPointType AccessPointType { get; }
        public Guid Door { get; }
        /// <summary>The device (unit reader, input or output) this access point is wired to.</summary>
        public Guid Device { get => m_device; set => Set(ref m_device, value); }
        public IEnumerable<Guid> AccessRules => m_accessRules.Items;

        public void AddAccessRule(Guid accessRule)
        {
            if (m_accessRules.Add(accessRule)) { Changed(); }
        }

        public void RemoveAccessRule(Guid accessRule)
        {
            if (m_accessRules.Remove(accessRule)) { Changed(); }
        }
    }

    public class DoorSide
    {
        internal DoorSide(Door door, string side, AccessPointType readerType)
        {
            Reader = new AccessPoint($"{door.Name} {side} reader", readerType, door.Guid);
            Rex = new AccessPoint($"{door.Name} {side} REX", AccessPointType.Rex, door.Guid);
            EntrySensor = new AccessPoint($"{door.Name} {side} entry sensor", AccessPointType.EntrySensor, door.Guid);
        }

        public AccessPoint Reader { get; }
        public AccessPoint Rex { get; }
        public AccessPoint EntrySensor { get; }
    }

    public class DoorHeldSettings
    {
        public bool IsActive { get; set; }
        /// <summary>Seconds the door may stay open before it is held.</summary>
        public int TriggerTime { get; set; }
    }

    public class Door : Entity
    {
        private Guid m_doorLockDevice;
        private uint m_relockDelay = 5;
        private bool m_relockOnClose;

        public Door(string name) : base(EntityType.Door, name)
        {
            // The reader outside is the entrance, the one inside the exit.
            DoorSideOut = new DoorSide(this, "out", AccessPointType.Entrance);
            DoorSideIn = new DoorSide(this, "in", AccessPointType.Exit);
        }

        public DoorSide DoorSideIn { get; }
        public DoorSide DoorSideOut { get; }
        public Guid DoorLockDevice { get => m_doorLockDevice; set => Set(ref m_doorLockDevice, value); }
        public uint RelockDelayInSeconds { get => m_relockDelay; set => Set(ref m_relockDelay, value); }
        public bool RelockOnClose { get => m_relockOnClose; set => Set(ref m_relockOnClose, value); }
        public DoorHeldSettings DoorHeld { get; } = new DoorHeldSettings();

        internal IEnumerable<AccessPoint> AccessPoints => new[] { DoorSideOut, DoorSideIn }.SelectMany(s => new[] { s.Reader, s.Rex, s.EntrySensor });

        /// <summary>Applies an access rule to both sides of the door.</summary>
        public void AddAccessRule(Guid accessRule)
        {
            DoorSideOut.Reader.AddAccessRule(accessRule);
            DoorSideIn.Reader.AddAccessRule(accessRule);
        }
    }

    public class Schedule : Entity
    {
        private Coverage m_coverage;

        public Schedule(string name, Coverage coverage) : base(EntityType.Schedule, name)
        {
            m_coverage = coverage;
            CreatedOn = DateTime.UtcNow;
        }

        public Coverage Coverage { get => m_coverage; set => Set(ref m_coverage, value); }
        public DateTime CreatedOn { get; }
    }

    public class AccessRule : Entity
    {
        private Guid m_scheduleGuid;

        public AccessRule(string name, Guid scheduleGuid) : base(EntityType.AccessRule, name)
        {
            m_scheduleGuid = scheduleGuid;
        }

        public Guid ScheduleGuid { get => m_scheduleGuid; set => Set(ref m_scheduleGuid, value); }
        public Schedule Schedule => Engine?.GetEntity<Schedule>(m_scheduleGuid);
    }

    public class Cardholder : Entity
    {
        private readonly GuidList m_accessRules = new GuidList();
        private readonly GuidList m_credentials = new GuidList();
        private EntityStatus<CardholderState> m_status = new EntityStatus<CardholderState>(CardholderState.Active);

        public Cardholder(string name) : this(EntityType.Cardholder, name) { }

        protected Cardholder(EntityType entityType, string name) : base(entityType, name) { }

        public EntityStatus<CardholderState> Status { get => m_status; set => Set(ref m_status, value); }
        public IEnumerable<Guid> AccessRules => m_accessRules.Items;
        public IEnumerable<Guid> Credentials => m_credentials.Items;

        public void AddAccessRule(Guid accessRule) { if (m_accessRules.Add(accessRule)) { Changed(); } }
        public void RemoveAccessRule(Guid accessRule) { if (m_accessRules.Remove(accessRule)) { Changed(); } }
        public void AddCredential(Guid credential) { if (m_credentials.Add(credential)) { Changed(); } }
        public void RemoveCredential(Guid credential) { if (m_credentials.Remove(credential)) { Changed(); } }
    }

    public class Visitor : Cardholder
    {
        public Visitor(string name) : base(EntityType.Visitor, name) { }
    }

    public class Credential : Entity
    {
        private EntityStatus<CredentialState> m_status = new EntityStatus<CredentialState>(CredentialState.Active);
        private CredentialFormat m_format;

        public Credential(string name, CredentialFormat format) : base(EntityType.Credential, name)
        {
            m_format = format;
        }

        public EntityStatus<CredentialState> Status { get => m_status; set => Set(ref m_status, value); }
        public CredentialFormat Format { get => m_format; set => Set(ref m_format, value); }
        public CredentialType Type => m_format is KeypadCredentialFormat ? CredentialType.Pin : CredentialType.Card;
    }

    public class Role : Entity
    {
        private string m_specificConfiguration;

        public Role(string name) : base(EntityType.Role, name) { }

        /// <summary>The role's own configuration, in the form its plug-in reads.</summary>
        public string SpecificConfiguration { get => m_specificConfiguration; set => Set(ref m_specificConfiguration, value); }

        public RestrictedConfiguration RestrictedConfiguration { get; } = new RestrictedConfiguration();
    }

    /// <summary>The role's private (secret) values.</summary>
    public class RestrictedConfiguration
    {
        private readonly Dictionary<string, SecureString> m_values = new Dictionary<string, SecureString>();

        public bool TryGetPrivateValue(string key, out SecureString value)
        {
            lock (m_values)
            {
                value = m_values.TryGetValue(key, out var stored) ? stored.Copy() : null;
                return value != null;
            }
        }

        public void SetPrivateValue(string key, SecureString value)
        {
            lock (m_values)
            {
                m_values[key] = value.Copy();
            }
        }
    }

    public class CustomEntity : Entity
    {
        private string m_xml;
        private string m_xmlExtra;
        private string m_stateExtra;
        private State m_runningState;

        public CustomEntity(string name, Guid customEntityType) : base(EntityType.CustomEntity, name)
        {
            CustomEntityType = customEntityType;
        }

        public Guid CustomEntityType { get; }
        public bool IsOwnedByPlugin { get; set; }
        public string Xml { get => m_xml; set => Set(ref m_xml, value); }
        public string XmlExtra { get => m_xmlExtra; set => Set(ref m_xmlExtra, value); }
        public State RunningState { get => m_runningState; set => Set(ref m_runningState, value); }
        public string StateExtra { get => m_stateExtra; set => Set(ref m_stateExtra, value); }
    }

    public class SystemConfiguration : Entity
    {
        internal SystemConfiguration(ICustomFieldService customFieldService)
            : base(EntityType.SystemConfiguration, "System configuration", SystemConfigurationGuid)
        {
            CustomFieldService = customFieldService;
        }

        public static Guid SystemConfigurationGuid { get; } = new Guid("2BE70B53-641B-42E9-96C0-7762E8EF2C85");

        public ICustomFieldService CustomFieldService { get; }
    }
}
