/*
 * The in-memory database that stands in for the application's relational store: one table per
 * entity type, each row keeping the concurrency stamp and the fields it was last saved with. One
 * instance per application (a singleton).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;

namespace Volo.Abp.Domain.Repositories;

public class InMemoryDataStore : ISingletonDependency
{
    private readonly Dictionary<Type, Table> _tables = new();

    public Table GetTable(Type entityType)
    {
        lock (_tables)
        {
            if (!_tables.TryGetValue(entityType, out var table))
            {
                table = new Table();
                _tables[entityType] = table;
            }

            return table;
        }
    }

    /// <summary>Row counts per entity type, soft-deleted rows included.</summary>
    public IReadOnlyDictionary<Type, int> CountRows()
    {
        lock (_tables)
        {
            return _tables.ToDictionary(x => x.Key, x => x.Value.Count);
        }
    }

    public class Row
    {
        private static readonly MethodInfo CloneMethod =
            typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!;

        private object _saved = default!;

        public object Entity { get; set; } = default!;
        public string? SavedStamp => (_saved as IHasConcurrencyStamp)?.ConcurrencyStamp;

        /// <summary>Keeps a copy of the entity's fields as they are saved now.</summary>
        public void Save() => _saved = CloneMethod.Invoke(Entity, null)!;

        /// <summary>Puts the fields last saved back on the stored entity, as a refused save leaves a database row.</summary>
        public void Restore()
        {
            for (var type = Entity.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(Entity, field.GetValue(_saved));
                }
            }
        }
    }

    public class Table
    {
        private readonly Dictionary<string, Row> _rows = new();
        private long _lastIdentity;

        public object SyncRoot => _rows;

        public int Count
        {
            get { lock (_rows) return _rows.Count; }
        }

        public List<object> Snapshot()
        {
            lock (_rows) return _rows.Values.Select(x => x.Entity).ToList();
        }

        public Row? Find(string key) => _rows.TryGetValue(key, out var row) ? row : null;

        public void Add(string key, Row row) => _rows.Add(key, row);

        public bool Remove(string key) => _rows.Remove(key);

        public long NextIdentity() => ++_lastIdentity;

        public void SeenIdentity(long id) => _lastIdentity = Math.Max(_lastIdentity, id);
    }
}
