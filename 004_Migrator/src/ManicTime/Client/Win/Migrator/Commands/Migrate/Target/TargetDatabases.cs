using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastActiveTagController
    {
    }

    public class LastStopwatchTag
    {
    }

    public class LastTimerDurations
    {
    }

    public class LastPomodoroTag
    {
    }

    /// <summary>
    /// Keeps the last active, stopwatch, timer and pomodoro tags.
    /// </summary>
    public class LastActiveTagDatabase
    {
        /// <summary>
        /// Values of all four types, in the order they were saved.
        /// </summary>
        public List<object> Items { get; } = new List<object>();

        public Task SaveAsync(LastActiveTagController value, CancellationToken cancellationToken) => this.Add(value);

        public Task SaveAsync(LastStopwatchTag value, CancellationToken cancellationToken) => this.Add(value);

        public Task SaveAsync(LastTimerDurations value, CancellationToken cancellationToken) => this.Add(value);

        public Task SaveAsync(LastPomodoroTag value, CancellationToken cancellationToken) => this.Add(value);

        /// <summary>
        /// Every save completes at once; nothing is awaited.
        /// </summary>
        private Task Add(object value)
        {
            this.Items.Add(value);
            return Task.CompletedTask;
        }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags
{
    public class PinnedTag
    {
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearches
    {
    }

    public class RecentSearchesDatabase : MemoryStore<RecentSearches>
    {
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server
{
    public class SettingsServerDto
    {
        /// <summary>Null for the main server.</summary>
        public string Name { get; set; }
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics
{
    public class StatisticsGroup
    {
    }

    public class StatisticsDatabase : MemoryStore<StatisticsGroup>
    {
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts
{
    public class TagShortcut
    {
    }
}

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagSourceInstanceDocument
    {
        public int Id { get; set; }
    }

    public class TagCombinationListDto
    {
    }

    /// <summary>
    /// Gives each saved tag source the next id.
    /// </summary>
    public class TagSourceInstanceDatabase
    {
        public List<TagSourceInstanceDocument> Items { get; } = new List<TagSourceInstanceDocument>();

        public Task<TagSourceInstanceDocument> SaveAsync(TagSourceInstanceDocument document, CancellationToken cancellationToken)
        {
            // Ids run 1, 2, 3 in save order, taken from the list's count, so they stay unique only
            // while nothing is removed from Items. The passed document itself gets the id.
            document.Id = this.Items.Count + 1;
            this.Items.Add(document);
            return Task.FromResult(document);
        }
    }

    public class TagCombinationListDatabase : MemoryStore<TagCombinationListDto>
    {
    }
}
