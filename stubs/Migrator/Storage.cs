// Stand-in for the maker's storage library (Shared.Storage): databases and transactions, timelines,
// their change logs and schemas, and the settings, timesheet and QuickBooks stores. No SQL is
// written: what is saved is kept in memory. Compiled into 004_Migrator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage
{
    /// <summary>Keeps what is saved, in order.</summary>
    public class MemoryStore<T>
    {
        public List<T> Items { get; } = new List<T>();

        public Task SaveAsync(T item, CancellationToken cancellationToken)
        {
            Items.Add(item);
            return Task.CompletedTask;
        }
    }
}

namespace Shared.Storage.Databases
{
    public interface IDatabaseTransaction : IDisposable
    {
        void Commit();
    }
}

namespace Shared.Storage.Databases.Sql
{
    public class SqlConnectionInfo
    {
        public SqlConnectionInfo(string path, string key, object connectionPool)
        {
        }
    }

    public interface ISqlDatabase
    {
        Task<IDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken);
    }
}

namespace Shared.Storage.Sqlite
{
    using Shared.Storage.Databases.Sql;

    public class SqliteSqlDatabaseProvider
    {
        public ISqlDatabase Get(SqlConnectionInfo connectionInfo) => new Database();

        private sealed class Database : ISqlDatabase
        {
            public Task<IDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken) =>
                Task.FromResult<IDatabaseTransaction>(new Transaction());
        }

        private sealed class Transaction : IDatabaseTransaction
        {
            public void Commit()
            {
            }

            public void Dispose()
            {
            }
        }
    }
}

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlChangeLog
    {
        public SqlChangeLog(ChangeLog header, int blockSize)
        {
            Header = header;
            BlockSize = blockSize;
        }

        public ChangeLog Header { get; }
        public int BlockSize { get; }
    }
}

namespace Shared.Storage.Timelines
{
    public class Timeline
    {
        public string Id { get; set; }
        public ChangeLogSchema Schema { get; set; }
    }

    public interface ITimelineService
    {
        Task<Timeline> CreateAsync(string schemaName, CancellationToken cancellationToken);
    }

    public class TimelineService : ITimelineService
    {
        public Task<Timeline> CreateAsync(string schemaName, CancellationToken cancellationToken) =>
            Task.FromResult(new Timeline { Id = Guid.NewGuid().ToString("N"), Schema = ChangeLogSchemas.Get(schemaName) });
    }

    /// <summary>A well-known folder or group: its key hash and the display key it is shown by.</summary>
    public class WellKnownKey
    {
        public WellKnownKey(string displayKey) => DisplayKey = displayKey;

        public string DisplayKey { get; }
        public string KeyHash => EntityKeyItem.ComputeHash(DisplayKey);
    }

    public static class DocumentFolderKeys
    {
        public static readonly WellKnownKey WebSites = new WellKnownKey("WebSites");
        public static readonly WellKnownKey Files = new WellKnownKey("Files");

        public static string GetDisplayKeyFromKeyHash(string keyHash) => new[] { WebSites, Files }.First(k => k.KeyHash == keyHash).DisplayKey;
    }

    public static class ComputerUsageKeys
    {
        public static readonly WellKnownKey Active = new WellKnownKey("Active");
        public static readonly WellKnownKey Away = new WellKnownKey("Away");
        public static readonly WellKnownKey SessionLocked = new WellKnownKey("SessionLocked");
        public static readonly WellKnownKey PowerOff = new WellKnownKey("PowerOff");

        public static string GetDisplayKeyFromKeyHash(string keyHash) =>
            new[] { Active, Away, SessionLocked, PowerOff }.First(k => k.KeyHash == keyHash).DisplayKey;
    }
}

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class ChangeLog
    {
        public string Id { get; set; }
        public RandomSequence FirstSequence { get; private set; }
        public RandomSequence LastSequence { get; private set; }
        public int LastChangeId { get; private set; }

        public ChangeLog WithSequences(RandomSequence first, RandomSequence last, RandomSequence deleted) =>
            new ChangeLog { Id = Id, FirstSequence = first, LastSequence = last, LastChangeId = LastChangeId };

        public ChangeLog WithLastChangeId(int lastChangeId) =>
            new ChangeLog { Id = Id, FirstSequence = FirstSequence, LastSequence = LastSequence, LastChangeId = lastChangeId };
    }

    /// <summary>A change's place in its log: each is the one before it plus a random step.</summary>
    public class RandomSequence
    {
        private RandomSequence(long value) => Value = value;

        public long Value { get; }

        public static RandomSequence Next(RandomSequence previous) => new RandomSequence((previous?.Value ?? 0) + Random.Shared.Next(1, 1024));
    }

    /// <summary>An entity's values by name.</summary>
    public class EntityValues
    {
        private readonly Dictionary<string, object> values;

        public EntityValues()
            : this(new Dictionary<string, object>())
        {
        }

        private EntityValues(Dictionary<string, object> values) => this.values = values;

        public IReadOnlyDictionary<string, object> Values => values;

        public EntityValues With(string name, object value) => new EntityValues(new Dictionary<string, object>(values) { [name] = value });

        public object GetValue(string name) => values.TryGetValue(name, out var value) ? value : null;

        public T GetValue<T>(string name) => (T)GetValue(name);
    }

    public class Change
    {
        public Change(RandomSequence sequence, string entityType, int id, EntityValues values)
        {
            Sequence = sequence;
            EntityType = entityType;
            Id = id;
            Values = values;
        }

        public RandomSequence Sequence { get; }
        public string EntityType { get; }
        public int Id { get; }
        public EntityValues Values { get; }
    }

    public static class StringValueConvert
    {
        public static string ToString(object value) => value switch
        {
            null => null,
            int[] ids => string.Join("|", ids),
            _ => value.ToString()
        };
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public static class EntityTypes
    {
        public const string Folder = "Folder";
        public const string Group = "Group";
        public const string GroupList = "GroupList";
        public const string Activity = "Activity";
    }

    public class EntitySchema
    {
        public EntitySchema(string primaryKey) => PrimaryKey = primaryKey;

        public string PrimaryKey { get; }
    }

    public class SchemaDefinition
    {
        public SchemaDefinition(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>A timeline kind and its entities: folders and groups are known by key, group lists by their groups.</summary>
    public class ChangeLogSchema
    {
        public ChangeLogSchema(string name) => Definition = new SchemaDefinition(name);

        public SchemaDefinition Definition { get; }

        public IReadOnlyDictionary<string, EntitySchema> Entities { get; } = new Dictionary<string, EntitySchema>
        {
            [EntityTypes.Folder] = new EntitySchema("Key"),
            [EntityTypes.Group] = new EntitySchema("Key"),
            [EntityTypes.GroupList] = new EntitySchema("GroupIds"),
            [EntityTypes.Activity] = new EntitySchema(null)
        };
    }

    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema Application = new ChangeLogSchema("Applications");
        public static readonly ChangeLogSchema Document = new ChangeLogSchema("Documents");
        public static readonly ChangeLogSchema ComputerUsage = new ChangeLogSchema("ComputerUsage");

        public static ChangeLogSchema Get(string name) =>
            new[] { Application, Document, ComputerUsage }.FirstOrDefault(s => s.Definition.Name == name) ?? new ChangeLogSchema(name);
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey
{
    public class EntityKeyItem
    {
        public EntityKeyItem(string entityType, string keyHash, long sequence, int changeId)
        {
            EntityType = entityType;
            KeyHash = keyHash;
            Sequence = sequence;
            ChangeId = changeId;
        }

        public string EntityType { get; }
        public string KeyHash { get; }
        public long Sequence { get; }
        public int ChangeId { get; }

        public static string ComputeHash(string value) =>
            value == null ? null : Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(value)));
    }

    public interface IChangeLogEntityKeyIndexDatabase
    {
        Task SaveAsync(IDatabaseTransaction transaction, ChangeLog changeLog, EntityKeyItem[] items, CancellationToken cancellationToken);
    }

    public class ChangeLogEntityKeyIndexDatabase : IChangeLogEntityKeyIndexDatabase
    {
        public Dictionary<string, EntityKeyItem[]> Items { get; } = new Dictionary<string, EntityKeyItem[]>();

        public Task SaveAsync(IDatabaseTransaction transaction, ChangeLog changeLog, EntityKeyItem[] items, CancellationToken cancellationToken)
        {
            Items[changeLog.Id] = items;
            return Task.CompletedTask;
        }
    }
}

namespace Shared.Storage.Serialization.Dtos
{
    public class ChangeDto
    {
        public long Sequence { get; set; }
        public string EntityType { get; set; }
        public int Id { get; set; }
        public IReadOnlyDictionary<string, object> Values { get; set; }

        public static ChangeDto CreateFrom(Change change) =>
            new ChangeDto { Sequence = change.Sequence.Value, EntityType = change.EntityType, Id = change.Id, Values = change.Values.Values };
    }
}

namespace Shared.Storage.DocumentDb.Sql
{
    public static class ChangeSerializer
    {
        public static byte[] Serialize(ChangeDto[] changes) => JsonSerializer.SerializeToUtf8Bytes(changes);
    }
}

namespace Shared.Storage.AppSettings
{
    public class DynamicSettings
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public DynamicSettings WithValue(string name, object value)
        {
            var settings = new DynamicSettings();
            foreach (var item in values)
                settings.values[item.Key] = item.Value;
            settings.values[name] = value;
            return settings;
        }
    }

    public class SettingsDatabase : MemoryStore<DynamicSettings>
    {
    }
}

namespace Shared.Storage.Timesheets
{
    public class Timesheet
    {
    }

    public class TimesheetDatabase : MemoryStore<Timesheet>
    {
    }
}

namespace Shared.Storage.QuickBooksSettings
{
    public class QuickBooksSettings
    {
    }

    public class QuickBooksSettingsDatabase : MemoryStore<QuickBooksSettings>
    {
    }
}
