// Stand-in for the Genetec Security Center SDK engine (the host): an in-memory directory of entities that
// the host fills (Add/Remove), with the custom field service, transaction, report and request managers,
// and the entity events (added, invalidated when a property changes, removed).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.CustomFields;
using Genetec.Sdk.Queries;
using Genetec.Sdk.Workflows;

namespace Genetec.Sdk
{
    public interface IEngine
    {
        TransactionManager TransactionManager { get; }
        ReportManager ReportManager { get; }
        RequestManager RequestManager { get; }

        event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
        event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
        event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;

        Entity GetEntity(Guid entityGuid);
        T GetEntity<T>(Guid entityGuid) where T : Entity;
        List<T> GetEntities<T>(EntityType entityType) where T : Entity;
    }

    public class Engine : IEngine
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();

        /// <summary>
        /// Unlike the SDK's Engine, which fills its entity cache from the Directory only after a
        /// logon, this stub starts with a single SystemConfiguration entity and holds only what Add
        /// puts in.
        /// </summary>
        public Engine()
        {
            CustomFieldService = new CustomFieldService();
            TransactionManager = new TransactionManager();
            ReportManager = new ReportManager(this);
            RequestManager = new RequestManager();
            Add(new SystemConfiguration(CustomFieldService));
        }

        public TransactionManager TransactionManager { get; }
        public ReportManager ReportManager { get; }
        public RequestManager RequestManager { get; }
        internal CustomFieldService CustomFieldService { get; }

        public event EventHandler<EntitiesAddedEventArgs> EntitiesAdded;
        public event EventHandler<EntitiesInvalidatedEventArgs> EntitiesInvalidated;
        public event EventHandler<EntitiesRemovedEventArgs> EntitiesRemoved;

        public Entity GetEntity(Guid entityGuid)
        {
            lock (m_lock)
            {
                return m_entities.TryGetValue(entityGuid, out var entity) ? entity : null;
            }
        }

        public T GetEntity<T>(Guid entityGuid) where T : Entity => GetEntity(entityGuid) as T;

        public List<T> GetEntities<T>(EntityType entityType) where T : Entity
        {
            lock (m_lock)
            {
                return m_entities.Values.Where(e => e.EntityType == entityType).OfType<T>().ToList();
            }
        }

        /// <summary>Adds an entity (a door brings its access points) to the directory.</summary>
        public T Add<T>(T entity) where T : Entity
        {
            var added = entity is Door door ? new Entity[] { door }.Concat(door.AccessPoints).ToList() : new List<Entity> { entity };
            lock (m_lock)
            {
                foreach (var e in added)
                {
                    e.Engine = this;
                    m_entities[e.Guid] = e;
                }
            }
            EntitiesAdded?.Invoke(this, new EntitiesAddedEventArgs(Infos(added)));
            return entity;
        }

        /// <summary>Deletes an entity, its door access points, its custom field values and the links to it.</summary>
        public void Remove(Guid entityGuid)
        {
            var entity = GetEntity(entityGuid);
            if (entity == null)
            {
                return;
            }
            var removed = entity is Door door ? new Entity[] { door }.Concat(door.AccessPoints).ToList() : new List<Entity> { entity };
            lock (m_lock)
            {
                foreach (var e in removed)
                {
                    m_entities.Remove(e.Guid);
                    e.Engine = null;
                    CustomFieldService.RemoveValues(e.Guid);
                }
            }
            foreach (var cardholder in GetEntities<Cardholder>(EntityType.Cardholder).Concat(GetEntities<Visitor>(EntityType.Visitor)))
            {
                cardholder.RemoveAccessRule(entityGuid);
                cardholder.RemoveCredential(entityGuid);
            }
            foreach (var accessPoint in GetEntities<AccessPoint>(EntityType.AccessPoint))
            {
                accessPoint.RemoveAccessRule(entityGuid);
            }
            EntitiesRemoved?.Invoke(this, new EntitiesRemovedEventArgs(Infos(removed)));
        }

        internal void OnEntityChanged(Entity entity)
        {
            EntitiesInvalidated?.Invoke(this, new EntitiesInvalidatedEventArgs(Infos(new[] { entity })));
        }

        private static List<Tuple<Guid, EntityType>> Infos(IEnumerable<Entity> entities)
        {
            return entities.Select(e => Tuple.Create(e.Guid, e.EntityType)).ToList();
        }
    }

    /// <summary>Runs each transaction's action, one transaction at a time.</summary>
    public class TransactionManager
    {
        private readonly SemaphoreSlim m_lock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// This stub only runs the action on the thread pool, one at a time; nothing is rolled back
        /// if the action throws, unlike an SDK transaction, whose changes are rolled back when its
        /// action fails.
        /// </summary>
        public async Task ExecuteTransactionAsync(Action action)
        {
            await m_lock.WaitAsync();
            try
            {
                await Task.Run(action);
            }
            finally
            {
                m_lock.Release();
            }
        }
    }

    public abstract class EntitiesEventArgs : EventArgs
    {
        protected EntitiesEventArgs(IReadOnlyList<Tuple<Guid, EntityType>> entities)
        {
            Entities = entities;
        }

        /// <summary>The entities concerned: Guid and type.</summary>
        public IReadOnlyList<Tuple<Guid, EntityType>> Entities { get; }
    }

    public class EntitiesAddedEventArgs : EntitiesEventArgs
    {
        public EntitiesAddedEventArgs(IReadOnlyList<Tuple<Guid, EntityType>> entities) : base(entities) { }
    }

    public class EntitiesInvalidatedEventArgs : EntitiesEventArgs
    {
        public EntitiesInvalidatedEventArgs(IReadOnlyList<Tuple<Guid, EntityType>> entities) : base(entities) { }
    }

    public class EntitiesRemovedEventArgs : EntitiesEventArgs
    {
        public EntitiesRemovedEventArgs(IReadOnlyList<Tuple<Guid, EntityType>> entities) : base(entities) { }
    }
}
