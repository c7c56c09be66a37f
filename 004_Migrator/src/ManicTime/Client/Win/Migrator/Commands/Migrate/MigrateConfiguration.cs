using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate
{
    public static class ConfigurationKeys
    {
        public const string SourcePath = "SourcePath";
        public const string MigrateSourceKey = "MigrateSourceKey";
    }

    /// <summary>
    /// The migrate command's values by key; a missing key gives default.
    /// </summary>
    public class MigrateConfiguration
    {
        private readonly IReadOnlyDictionary<string, object> values;

        public MigrateConfiguration(IReadOnlyDictionary<string, object> values)
        {
            this.values = values;
        }

        public T Get<T>(string key) => this.values.TryGetValue(key, out object value) && value is T typed ? typed : default;
    }

    /// <summary>
    /// What one migration's steps hand on to the later ones.
    /// </summary>
    public class MigrationInfo
    {
        public int? ServerDatabaseId { get; set; }
    }
}
