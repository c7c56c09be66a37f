// Stand-in for the reader of the old SQL Server Compact database. That engine is not served and no
// file shows its schema, so past telling whether the file exists every read throws
// NotSupportedException. Compiled into 004_Migrator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Timesheets;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    internal class SourceDatabaseReader
    {
        private readonly string path;

        public SourceDatabaseReader(string path, string key)
        {
            this.path = path;
        }

        /// <summary>Null when the source file does not exist.</summary>
        public SourceDatabaseSettings GetSettings(CancellationToken cancellationToken) => File.Exists(this.path) ? Read<SourceDatabaseSettings>() : null;

        public SourceTimeline[] GetTimelines(MigrationInfo migration, CancellationToken cancellationToken) => Read<SourceTimeline[]>();
        public int GetActivityCount(int timelineId, CancellationToken cancellationToken) => Read<int>();
        public IEnumerable<SourceActivity> GetActivities(int timelineId, CancellationToken cancellationToken) => Read<SourceActivity[]>();
        public SourceFolder[] GetFoldersByKeys(string[] keys, CancellationToken cancellationToken) => Read<SourceFolder[]>();
        public SourceFolder[] GetFolders(int[] ids, CancellationToken cancellationToken) => Read<SourceFolder[]>();
        public SourceFolder[] GetTimelineFolders(int timelineId, CancellationToken cancellationToken) => Read<SourceFolder[]>();
        public SourceGroup[] GetGroupsByKeys(string[] keys, CancellationToken cancellationToken) => Read<SourceGroup[]>();
        public SourceGroup[] GetGroups(int[] ids, CancellationToken cancellationToken) => Read<SourceGroup[]>();
        public SourceGroupList[] GetGroupLists(int[] ids, CancellationToken cancellationToken) => Read<SourceGroupList[]>();
        public StatisticsGroup[] GetStatisticsGroups(CancellationToken cancellationToken) => Read<StatisticsGroup[]>();
        public Timesheet[] GetTimesheets(MigrationInfo migration, CancellationToken cancellationToken) => Read<Timesheet[]>();
        public LastActiveTagController GetLastActiveTag(CancellationToken cancellationToken) => Read<LastActiveTagController>();
        public LastStopwatchTag GetLastStopwatchTag(CancellationToken cancellationToken) => Read<LastStopwatchTag>();
        public LastTimerDurations GetLastTimerDurations(CancellationToken cancellationToken) => Read<LastTimerDurations>();
        public LastPomodoroTag GetLastPomodoroTag(CancellationToken cancellationToken) => Read<LastPomodoroTag>();
        public RecentSearches GetRecentSearches(MigrationInfo migration, CancellationToken cancellationToken) => Read<RecentSearches>();
        public QuickBooksSettings GetQuickBooksSettings(CancellationToken cancellationToken) => Read<QuickBooksSettings>();
        public Tuple<int, TagSourceInstanceDocument>[] GetTagSourceList(MigrationInfo migration, CancellationToken cancellationToken) => Read<Tuple<int, TagSourceInstanceDocument>[]>();
        public TagCombinationListDto[] GetTagCombinationListDtos(Dictionary<int, int> tagSourceIds, CancellationToken cancellationToken) => Read<TagCombinationListDto[]>();
        public TagShortcut[] GetTagShortcuts(CancellationToken cancellationToken) => Read<TagShortcut[]>();
        public PinnedTag[] GetPinnedTags(CancellationToken cancellationToken) => Read<PinnedTag[]>();
        public int? GetSelectedTimelineIndex(string name, CancellationToken cancellationToken) => Read<int?>();

        public (int? DatabaseId, SettingsServerDto[] Servers) GetSettingsServers(IStringFormatter stringFormatter, MigrationInfo migration, CancellationToken cancellationToken) =>
            Read<(int?, SettingsServerDto[])>();

        private T Read<T>() => throw new NotSupportedException($"SQL Server Compact is not available here to read '{this.path}'.");
    }
}
