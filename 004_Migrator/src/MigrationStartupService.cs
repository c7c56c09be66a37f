/*
 * Copies user data from a source database into a set of target stores as a startup service.
 * StartAsync runs the steps in a fixed order (bootstrap, settings, timelines, timesheets, tag
 * sources) and passes one MigrationInfo to each, so values found by the settings step are there
 * for the steps after it. For each timeline, source folders, groups, group lists and activities
 * become numbered Change records. Shared dictionaries map source ids to change ids, so each entity
 * is created once and later records can point at it. The changes are queued and written in
 * serialized blocks to the target change log inside one transaction, and each block write overlaps
 * with mapping the next batch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.PinnedTags;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Server;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using ManicTime.Client.Win.Migrator.Infrastructure;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.StartupServices;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage;
using Shared.Storage.AppSettings;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Serialization.Dtos;
using Shared.Storage.Sqlite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timesheets;

// ReSharper disable ArrangeRedundantParentheses
#pragma warning disable SA1204

internal partial class MigrationStartupService : IStartupService
{
	/// <summary>
	/// Progress share, out of 100, that all timeline steps split between them in proportion to
	/// their activity counts (see BeginStep in MigrateTimelineAsync).
	/// </summary>
	private const double CriticalSectionPercentage = 95;

	/// <summary>
	/// Target-side store that receives the bootstrap data, change log headers, change blocks and
	/// saved values during timeline migration.
	/// </summary>
	private readonly TargetCoreDatabase sourceBootstrapTarget;

	private readonly IDeviceInfoReader deviceInfoReader;

	/// <summary>
	/// SQL database opened from the provider in the constructor; the bootstrap step opens its
	/// transaction on it.
	/// </summary>
	private readonly ISqlDatabase target;

	private readonly ITimelineService targetTimelineService;

	private readonly IChangeLogEntityKeyIndexDatabase targetChangeLogIndex;

	private readonly GlobalAppSettings targetAppSettings;

	private readonly ProgressReport targetProgressReport;

	private readonly StatisticsDatabase targetStatisticsDatabase;

	private readonly TimesheetDatabase targetTimesheetDatabase;

	private readonly LastActiveTagDatabase lastActiveTagDatabase;

	private readonly RecentSearchesDatabase recentSearchesDatabase;

	private readonly QuickBooksSettingsDatabase quickBooksSettingsDatabase;

	private readonly SettingsDatabase settingsDatabase;

	private readonly TagSourceInstanceDatabase tagSourceInstanceDatabase;

	private readonly TagCombinationListDatabase tagCombinationListDatabase;

	private readonly IStringFormatter stringFormatter;

	/// <summary>
	/// Reader over the source database; every Migrate* step pulls its input through it.
	/// </summary>
	private readonly SourceDatabaseReader source;

	public MigrationStartupService(
		MigrateConfiguration fileConfiguration,
		SqliteSqlDatabaseProvider databaseProvider,
		TargetCoreDatabase sourceBootstrapTarget,
		IDeviceInfoReader deviceInfoReader,
		ITimelineService targetTimelineService,
		IChangeLogEntityKeyIndexDatabase targetChangeLogIndex,
		GlobalAppSettings targetAppSettings,
		ProgressReport targetProgressReport,
		StatisticsDatabase targetStatisticsDatabase,
		TimesheetDatabase targetTimesheetDatabase,
		LastActiveTagDatabase lastActiveTagDatabase,
		RecentSearchesDatabase recentSearchesDatabase,
		QuickBooksSettingsDatabase quickBooksSettingsDatabase,
		SettingsDatabase settingsDatabase,
		TagSourceInstanceDatabase tagSourceInstanceDatabase,
		TagCombinationListDatabase tagCombinationListDatabase,
		IStringFormatter stringFormatter)
	{
		this.sourceBootstrapTarget = sourceBootstrapTarget;
		this.deviceInfoReader = deviceInfoReader;
		this.targetTimelineService = targetTimelineService;
		this.targetChangeLogIndex = targetChangeLogIndex;
		this.targetAppSettings = targetAppSettings;
		this.targetProgressReport = targetProgressReport;
		this.targetStatisticsDatabase = targetStatisticsDatabase;
		this.targetTimesheetDatabase = targetTimesheetDatabase;
		this.lastActiveTagDatabase = lastActiveTagDatabase;
		this.recentSearchesDatabase = recentSearchesDatabase;
		this.quickBooksSettingsDatabase = quickBooksSettingsDatabase;
		this.settingsDatabase = settingsDatabase;
		this.tagSourceInstanceDatabase = tagSourceInstanceDatabase;
		this.tagCombinationListDatabase = tagCombinationListDatabase;
		this.stringFormatter = stringFormatter;
		// The connection takes its first value from the current app settings snapshot and its
		// second from the MigrateSourceKey configuration value, with no connection pool.
		this.target = databaseProvider.Get(
			new SqlConnectionInfo(
				targetAppSettings.Snapshot().Get<string>(ResourceStrings.GetString(27838)),
				fileConfiguration.Get<string>(ConfigurationKeys.MigrateSourceKey),
				connectionPool: null));
		// The reader receives the configured source path and the same MigrateSourceKey value that
		// the target connection uses.
		this.source = new SourceDatabaseReader(fileConfiguration.Get<string>(ConfigurationKeys.SourcePath), fileConfiguration.Get<string>(ConfigurationKeys.MigrateSourceKey));
	}

	/// <summary>
	/// Each step awaits the previous one, so a failure or cancellation in one step stops all the
	/// steps after it and the method returns nothing.
	/// </summary>
	public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		// Shared by all the steps below. MigrateSettingsServer stores ServerDatabaseId on it, so
		// the settings step must run before the timeline, timesheet and tag source steps that also
		// receive it.
		MigrationInfo migration = new MigrationInfo();

		await this.MigrateSourceBootstrapTargetAsync(cancellationToken).ConfigureAwait(false);
		await this.MigrateSettingsAsync(migration, cancellationToken).ConfigureAwait(false);
		await this.MigrateTimelinesAsync(migration, cancellationToken).ConfigureAwait(false);
		await this.MigrateTimesheetsAsync(migration, cancellationToken).ConfigureAwait(false);
		await this.MigrateTagsSourceAsync(migration, cancellationToken).ConfigureAwait(false);

		// Runs only after every step has finished without throwing.
		Console.CursorVisible = true;

		return StartupServiceStartResult.Success;
	}

	/// <summary>
	/// There is nothing to stop, so the method returns a completed task right away.
	/// </summary>
	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult(true);
	}

	/// <summary>
	/// Builds an index entry from the hash of the change's primary key value, together with its
	/// sequence and id. Returns null when the entity type's schema declares no primary key.
	/// </summary>
	public static EntityKeyItem CreateEntityKeyItem(Change change, ChangeLogSchema schema)
	{
		string entityPrimaryKey = schema.Entities[change.EntityType].PrimaryKey;
		if (entityPrimaryKey != null)
		{
			return new EntityKeyItem(change.EntityType, ComputeHash(change.Values.GetValue(entityPrimaryKey)), change.Sequence.Value, change.Id);
		}

		return null;
	}

	/// <summary>
	/// The value is first turned into a string with StringValueConvert, so values of different
	/// types hash through one string form.
	/// </summary>
	private static string ComputeHash(object value)
	{
		return EntityKeyItem.ComputeHash(StringValueConvert.ToString(value));
	}

	/// <summary>
	/// Sorts timelines with a matching Category first and, within each group, application-schema
	/// timelines first. OrderBy is stable, so ties keep their source order. MigrateActivities fills
	/// applicationActivities only for the application schema, so this order lets those mappings
	/// exist before later timelines are mapped.
	/// </summary>
	private static IEnumerable<SourceTimeline> OrderTimelines(IEnumerable<SourceTimeline> timelines)
	{
		return timelines
			.OrderBy(x => string.Equals(x.Category, ResourceStrings.GetString(28368)) ? 0 : 1)
			.ThenBy(x => string.Equals(x.SchemaName, ChangeLogSchemas.Application.Definition.Name) ? 0 : 1);
	}

	/// <summary>
	/// Returns true when the folder was migrated now or earlier, and false when it is neither
	/// pending nor mapped. A migrated folder is removed from folders and mapped to its change id,
	/// so a second call for it takes the early branch and returns true.
	/// </summary>
	private static bool MigrateFolder(string schemaName, int folderId, Dictionary<int, int> migratedFolders, Dictionary<int, SourceFolder> folders, List<Change> changes, ref RandomSequence changeRandomSequence, ref int changeId)
	{
		if (!folders.TryGetValue(folderId, out SourceFolder folder))
		{
			return migratedFolders.ContainsKey(folderId);
		}

		changeRandomSequence = RandomSequence.Next(changeRandomSequence);
		changeId = changeId + 1;
		Change change = new Change(changeRandomSequence, EntityTypes.Folder, changeId, EntityValuesFactory.FromFolder(schemaName, folder));
		changes.Add(change);

		folders.Remove(folder.Id);
		migratedFolders[folder.Id] = change.Id;
		return true;
	}

	/// <summary>
	/// Returns early when the source has no settings, and the later steps in StartAsync still run.
	/// Otherwise it may copy the data directory setting and then writes the bootstrap data in its
	/// own transaction.
	/// </summary>
	private async Task MigrateSourceBootstrapTargetAsync(CancellationToken cancellationToken)
	{
		using var scopeContext = LogContext.Push($"{nameof(this.MigrateSourceBootstrapTargetAsync)}");

		SourceDatabaseSettings sourceSettings = this.source.GetSettings(cancellationToken);
		if (sourceSettings == null)
		{
			Log.LogInformation("Source database file does not exist");
			return;
		}

		// The data directory is copied only when the source marks it as non-default. If the flag
		// is missing, it is copied only when it differs from the current default directory. A null
		// or empty directory is never copied.
		if (!string.IsNullOrEmpty(sourceSettings.DataDirectory) &&
			(sourceSettings.IsDefaultDataDirectory == false ||
				(!sourceSettings.IsDefaultDataDirectory.HasValue &&
					sourceSettings.DataDirectory != SystemEnvironment.Current.DataDirectory)))
		{
			using (IGlobalAppSettingsUpdater updater = await this.targetAppSettings.BeginUpdateAsync(cancellationToken).ConfigureAwait(false))
			{
				updater.Set(ResourceStrings.GetString(28217), sourceSettings.DataDirectory);
				await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		// The bootstrap write is committed only after MigrateAsync completes; an exception skips
		// Commit.
		using (IDatabaseTransaction transaction = await this.target.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
		{
			await this.sourceBootstrapTarget.MigrateAsync(transaction, sourceSettings.LastModificationTime, cancellationToken).ConfigureAwait(false);
			transaction.Commit();
		}
	}

	/// <summary>
	/// Returns null when the timeline has no activities. Otherwise it returns the saved change log
	/// header and an index of key items for every non-activity change. Everything written here goes
	/// through the caller's transaction.
	/// </summary>
	private async Task<Tuple<ChangeLog, EntityKeyItem[]>> MigrateTimelineAsync(IDatabaseTransaction transaction, SourceTimeline sourceTimeline, Timeline targetTimeline, int activityCount, int totalActivityCount, Dictionary<int, int> applicationActivities, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateTimelineAsync)}");

		Log.LogInformation(ResourceStrings.GetString(28615), targetTimeline.Schema.Definition.Name);

		if (activityCount == 0)
		{
			return null;
		}

		// Example: 200 activities out of 1000 in total gives this step a weight of 95 * 200 / 1000
		// = 19.
		Action<long> reportProgress = this.targetProgressReport.BeginStep(activityCount, CriticalSectionPercentage * activityCount / totalActivityCount);

		// The block size and header id of this change log decide how the queued changes are cut
		// into blocks and where they are written.
		SqlChangeLog targetChangeLog = await this.sourceBootstrapTarget.GetChangeLogAsync(transaction, targetTimeline.Id, cancellationToken).ConfigureAwait(false);

		// Map source ids to the change ids that created them. They are shared by every batch of
		// this timeline, so an entity met again in a later batch is not created twice.
		Dictionary<int, int> migratedFolders = new Dictionary<int, int>();
		Dictionary<int, int> migratedGroups = new Dictionary<int, int>();
		Dictionary<int, int> migratedGroupLists = new Dictionary<int, int>();
		Dictionary<int, string> groupNames = new Dictionary<int, string>();
		// A concurrent queue because the background flush dequeues from it while the loop keeps
		// enqueueing the next batch.
		ConcurrentQueue<Change> pendingChanges = new ConcurrentQueue<Change>();
		Dictionary<string, int> groupsCreateChanges = new Dictionary<string, int>(StringComparer.Ordinal);
		Dictionary<string, int> groupListsCreateChanges = new Dictionary<string, int>();
		int lastChangeNumber = 0;
		int migratedActivityCount = 0;
		List<EntityKeyItem> index = new List<EntityKeyItem>();

		// Every change goes through here. Folders, groups and group lists also get an index entry,
		// but activities do not.
		Action<Change> handler = change =>
		{
			pendingChanges.Enqueue(change);
			if (change.EntityType != EntityTypes.Activity)
			{
				index.Add(CreateEntityKeyItem(change, targetTimeline.Schema));
			}
		};

		// Default entities get change ids from 1. The first change's sequence becomes the log's
		// start sequence and the last one becomes the running sequence that later changes follow.
		Change[] defaultChanges = this.MigrateDefaultEntities(sourceTimeline.SchemaName, targetTimeline.Schema, migratedFolders, migratedGroups, groupNames, groupsCreateChanges, cancellationToken);

		RandomSequence changeRandomSequence = defaultChanges.FirstOrDefault()?.Sequence;
		RandomSequence createChangeRandomSequence = defaultChanges.LastOrDefault()?.Sequence;
		int changeId = defaultChanges.Any()
			? defaultChanges.Max(c => c.Id)
			: 0;

		EnumerableHelper.Each(defaultChanges, handler);

		// The running sequence and id are passed by value, so the new values are read back from
		// the returned changes. When nothing is returned, the old values stay.
		Change[] timelineChanges = this.MigrateTimelineFolders(sourceTimeline.SchemaName, sourceTimeline.Id, migratedFolders, createChangeRandomSequence, changeId, cancellationToken);

		// The start sequence is set only if no earlier change exists.
		changeRandomSequence = changeRandomSequence ?? timelineChanges.FirstOrDefault()?.Sequence;
		createChangeRandomSequence = timelineChanges.LastOrDefault()?.Sequence ?? createChangeRandomSequence;
		changeId = timelineChanges.Any()
			? timelineChanges.Max(c => c.Id)
			: changeId;

		EnumerableHelper.Each(timelineChanges, handler);

		// Writes full blocks only. Calls never overlap, because each one is awaited before the
		// next starts, so lastChangeNumber and migratedActivityCount change one writer at a time.
		Func<Task> flush = async () =>
		{
			using (LogContext.Push(ResourceStrings.GetString(28443)))
			{
				Tuple<int, int> written = await this.WriteChangesAsync(transaction, pendingChanges, lastChangeNumber, targetChangeLog.BlockSize, targetChangeLog.Header.Id, false, cancellationToken).ConfigureAwait(false);
				lastChangeNumber = written.Item1;
				migratedActivityCount += written.Item2;
				reportProgress(migratedActivityCount);
			}
		};

		// At most one flush is in flight. It writes the previous batch while the next batch is
		// read and mapped.
		Task pendingFlush = null;
		// A logging scope stays open while the enumerator reads the next batch from the source. It
		// is closed when a batch arrives and reopened after the flush is scheduled.
		IDisposable readScope = LogContext.Push(ResourceStrings.GetString(28620));
		try
		{
			// The batch size comes from the resource lookup. Reading is lazy, so the source query
			// runs as the loop advances.
			foreach (SourceActivity[] batch in EnumerableHelper.Batch(this.source.GetActivities(sourceTimeline.Id, cancellationToken), ResourceLookup.GetIntValue(17)))
			{
				// Set to null so the finally block does not dispose the same scope twice if
				// mapping this batch throws.
				readScope.Dispose();
				readScope = null;

				using (LogContext.Push("shared.migrate_batch"))
				{
					Change[] activityChanges = this.MigrateActivities(sourceTimeline.SchemaName, targetTimeline.Schema, batch, migratedFolders, migratedGroups, migratedGroupLists, groupNames, groupsCreateChanges, groupListsCreateChanges, applicationActivities, createChangeRandomSequence, changeId, cancellationToken);

					changeRandomSequence = changeRandomSequence ?? activityChanges.FirstOrDefault()?.Sequence;
					createChangeRandomSequence = activityChanges.LastOrDefault()?.Sequence ?? createChangeRandomSequence;
					changeId = activityChanges.Any()
						? activityChanges.Max(c => c.Id)
						: changeId;

					EnumerableHelper.Each(activityChanges, handler);
				}

				using (LogContext.Push("update_progress"))
				{
					// Waits for the previous flush before starting another, keeping block numbers
					// in order and lastChangeNumber consistent.
					if (pendingFlush != null)
					{
						await pendingFlush.ConfigureAwait(false);
					}
				}

				pendingFlush = Task.Run(flush, cancellationToken);
				readScope = LogContext.Push(ResourceStrings.GetString(28620));
			}
		}
		finally
		{
			// Disposes the scope reopened after the last batch, or the one left open when the
			// enumeration throws.
			readScope?.Dispose();
		}

		// The last background flush must finish before the final write, which reads
		// lastChangeNumber.
		using (LogContext.Push("update_progress"))
		{
			if (pendingFlush != null)
			{
				await pendingFlush.ConfigureAwait(false);
			}
		}

		using (LogContext.Push(ResourceStrings.GetString(28657)))
		{
			// With flushAll the remainder, smaller than one block, is written too. The activity
			// count is not needed any more.
			Tuple<int, int> written = await this.WriteChangesAsync(transaction, pendingChanges, lastChangeNumber, targetChangeLog.BlockSize, targetChangeLog.Header.Id, true, cancellationToken).ConfigureAwait(false);
			lastChangeNumber = written.Item1;
		}

		// Progress is set to the full count even when some activities were skipped and never
		// written.
		reportProgress(activityCount);

		// Null only when this timeline produced no change at all. In that case the header keeps
		// its original sequences and last change id.
		if (changeRandomSequence != null)
		{
			SqlChangeLog actualTargetChangeLog = new SqlChangeLog(
				targetChangeLog.Header.WithSequences(changeRandomSequence, createChangeRandomSequence, null).WithLastChangeId(changeId),
				targetChangeLog.BlockSize);
			targetChangeLog = await this.sourceBootstrapTarget.SaveChangeLogAsync(transaction, actualTargetChangeLog, cancellationToken).ConfigureAwait(false);
		}

		// Stores the number of the last written block under a key built from the change log id. It
		// is skipped when no block was written.
		if (lastChangeNumber > 0)
		{
			await this.sourceBootstrapTarget.SaveValueAsync(
				transaction,
				string.Concat(ResourceStrings.GetString(28546), targetChangeLog.Header.Id, ResourceStrings.GetString(28560)),
				lastChangeNumber,
				cancellationToken).ConfigureAwait(false);
		}

		// The header is the saved one when it was updated above, otherwise the one first read.
		return Tuple.Create<ChangeLog, EntityKeyItem[]>(targetChangeLog.Header, index.ToArray());
	}

	/// <summary>
	/// Dynamic settings go first because that step sets ServerDatabaseId on migration before recent
	/// searches read it.
	/// </summary>
	private async Task MigrateSettingsAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		await this.MigrateDynamicSettingsAsync(migration, cancellationToken).ConfigureAwait(false);
		await this.MigrateStatisticsAsync(cancellationToken).ConfigureAwait(false);
		await this.MigrateLastActiveTagAsync(cancellationToken).ConfigureAwait(false);
		await this.MigrateRecentSearchesAsync(migration, cancellationToken).ConfigureAwait(false);
		await this.MigrateQuickBooksSettingsAsync(cancellationToken).ConfigureAwait(false);
	}

	private async Task MigrateStatisticsAsync(CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateStatisticsAsync)}");

		Log.LogInformation("Statistics migration started.");

		var stats = this.source.GetStatisticsGroups(cancellationToken);

		foreach (var stat in stats)
		{
			await this.targetStatisticsDatabase.SaveAsync(stat, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Each timesheet is saved on its own, in the order the source returns them.
	/// </summary>
	private async Task MigrateTimesheetsAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateTimesheetsAsync)}");

		Log.LogInformation("Timesheet migration started.");

		Timesheet[] timesheets = this.source.GetTimesheets(migration, cancellationToken);

		foreach (Timesheet timesheet in timesheets)
		{
			await this.targetTimesheetDatabase.SaveAsync(timesheet, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Four independent optional values; each is saved only when the source returns a non-null
	/// value.
	/// </summary>
	private async Task MigrateLastActiveTagAsync(CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateLastActiveTagAsync)}");

		Log.LogInformation("Last active tag migration started.");

		{
			LastActiveTagController lastActiveTag = this.source.GetLastActiveTag(cancellationToken);
			if (lastActiveTag != null)
			{
				await this.lastActiveTagDatabase.SaveAsync(lastActiveTag, cancellationToken).ConfigureAwait(false);
			}
		}
		{
			LastStopwatchTag lastStopwatchTag = this.source.GetLastStopwatchTag(cancellationToken);
			if (lastStopwatchTag != null)
			{
				await this.lastActiveTagDatabase.SaveAsync(lastStopwatchTag, cancellationToken).ConfigureAwait(false);
			}
		}
		{
			LastTimerDurations lastTimerDurations = this.source.GetLastTimerDurations(cancellationToken);
			if (lastTimerDurations != null)
			{
				await this.lastActiveTagDatabase.SaveAsync(lastTimerDurations, cancellationToken).ConfigureAwait(false);
			}
		}
		{
			LastPomodoroTag lastPomodoroTag = this.source.GetLastPomodoroTag(cancellationToken);
			if (lastPomodoroTag != null)
			{
				await this.lastActiveTagDatabase.SaveAsync(lastPomodoroTag, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Receives migration, so it relies on ServerDatabaseId having been set by the dynamic settings
	/// step.
	/// </summary>
	private async Task MigrateRecentSearchesAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateRecentSearchesAsync)}");

		Log.LogInformation("Recent searches migration started.");

		RecentSearches recentSearches = this.source.GetRecentSearches(migration, cancellationToken);

		if (recentSearches != null)
		{
			await this.recentSearchesDatabase.SaveAsync(recentSearches, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task MigrateQuickBooksSettingsAsync(CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateQuickBooksSettingsAsync)}");

		Log.LogInformation("Quick books settings migration started.");

		QuickBooksSettings quickBooksSettings = this.source.GetQuickBooksSettings(cancellationToken);

		if (quickBooksSettings != null)
		{
			await this.quickBooksSettingsDatabase.SaveAsync(quickBooksSettings, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// WithValue returns a settings value that is assigned back through ref, so each step works on
	/// the result of the one before. All of them are stored by a single SaveAsync.
	/// </summary>
	private async Task MigrateDynamicSettingsAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateDynamicSettingsAsync)}");

		Log.LogInformation("Dynamic settings migration started.");

		DynamicSettings settings = new DynamicSettings();
		this.MigrateSettingsServer(migration, ref settings, cancellationToken);
		this.MigrateDynamicSettings(ref settings, cancellationToken);
		this.MigratePinnedTags(ref settings, cancellationToken);
		this.MigrateVolatileValues(ref settings, cancellationToken);

		await this.settingsDatabase.SaveAsync(settings, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Tag source instances are saved first because the tag combination lists are built from the id
	/// map that those saves produce.
	/// </summary>
	private async Task MigrateTagsSourceAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateTagsSourceAsync)}");

		Log.LogInformation("Tags source migration started.");

		Tuple<int, TagSourceInstanceDocument>[] sources = this.source.GetTagSourceList(migration, cancellationToken);
		var allIds = new Dictionary<int, int>();
		foreach (var tagSource in sources)
		{
			int databaseId = tagSource.Item1;
			TagSourceInstanceDocument savedInstance = await this.tagSourceInstanceDatabase.SaveAsync(tagSource.Item2, cancellationToken).ConfigureAwait(false);
			// Maps the source database id to the id assigned on save. A repeated source id keeps
			// the last saved instance.
			allIds[databaseId] = savedInstance.Id;
		}

		// Uses allIds to turn source tag source ids into the saved instance ids.
		var tagCombinationListDtos = this.source.GetTagCombinationListDtos(allIds, cancellationToken);

		foreach (var tagCombinationListDto in tagCombinationListDtos)
		{
			await this.tagCombinationListDatabase.SaveAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
		}
	}

	private void MigrateDynamicSettings(ref DynamicSettings settings, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateDynamicSettings)}");

		TagShortcut[] tagShortcuts = this.source.GetTagShortcuts(cancellationToken);
		// Only a non-empty shortcut list is stored; an empty one leaves the setting unset.
		if (tagShortcuts.Any())
		{
			settings = settings.WithValue(ResourceStrings.GetString(28005), tagShortcuts);
		}
	}

	private void MigratePinnedTags(ref DynamicSettings settings, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigratePinnedTags)}");

		PinnedTag[] pinnedTag = this.source.GetPinnedTags(cancellationToken);
		// Unlike shortcuts, an empty pinned tag array is still stored; only null is skipped.
		if (pinnedTag != null)
		{
			settings = settings.WithValue(ResourceStrings.GetString(27905), pinnedTag);
		}
	}

	private void MigrateVolatileValues(ref DynamicSettings settings, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateVolatileValues)}");

		int? selectedTimelineIndex = this.source.GetSelectedTimelineIndex(ResourceStrings.GetString(27946), cancellationToken);
		// Missing or 0 leaves the setting unset; for example, an index of 2 is stored as 2.
		if (!selectedTimelineIndex.HasValue || selectedTimelineIndex == 0)
		{
			return;
		}

		settings = settings.WithValue(ResourceStrings.GetString(27964), selectedTimelineIndex.Value);
	}

	private void MigrateSettingsServer(MigrationInfo migration, ref DynamicSettings settings, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateSettingsServer)}");

		(int? databaseId, SettingsServerDto[] targetSettingsServersDto) = this.source.GetSettingsServers(this.stringFormatter, migration, cancellationToken);
		// With no servers, ServerDatabaseId stays unset on migration.
		if (!targetSettingsServersDto.Any())
		{
			return;
		}

		migration.ServerDatabaseId = databaseId;
		// The entry with a null Name is treated as the main server; First throws when no entry has
		// a null Name.
		SettingsServerDto settingsManicTimeServer = targetSettingsServersDto.First(x => x.Name == null);
		// Except also drops duplicates, so equal entries among the other servers are stored once.
		SettingsServerDto[] settingsServers = targetSettingsServersDto.Except(new[] { settingsManicTimeServer }).ToArray();
		settings = settings.WithValue(ResourceStrings.GetString(28133), settingsManicTimeServer);
		settings = settings.WithValue(ResourceStrings.GetString(28140), settingsServers);
	}

	/// <summary>
	/// Creates the fixed entities that some schemas need before any activity, with change ids
	/// starting from 1. It throws when the source lacks any of them, and other schemas get no
	/// changes.
	/// </summary>
	private Change[] MigrateDefaultEntities(string schemaName, ChangeLogSchema schema, Dictionary<int, int> migratedFolders, Dictionary<int, int> migratedGroups, Dictionary<int, string> groupNames, Dictionary<string, int> groupsCreateChanges, CancellationToken cancellationToken)
	{
		using (LogContext.Push(ResourceStrings.GetString(28155)))
		{
			// Document timelines need both folders; their missing display keys are joined into the
			// exception message.
			if (schemaName == ChangeLogSchemas.Document.Definition.Name)
			{
				string[] keys = { DocumentFolderKeys.WebSites.KeyHash, DocumentFolderKeys.Files.KeyHash };
				Dictionary<int, SourceFolder> folders = this.source.GetFoldersByKeys(keys, cancellationToken).ToDictionary(x => x.Id);

				string[] missingKeys = keys
					.Where(key => folders.Values.All(folder => folder.Key != key))
					.Select(DocumentFolderKeys.GetDisplayKeyFromKeyHash)
					.ToArray();
				if (missingKeys.Any())
				{
					throw new InvalidOperationException(string.Concat(ResourceStrings.GetString(28060), string.Join(ResourceStrings.GetString(28069), missingKeys), ResourceStrings.GetString(28064)));
				}

				List<Change> changes = new List<Change>();
				RandomSequence changeRandomSequence = null;
				int changeId = 0;
				// Folders are migrated in the order of keys, not the order the source returns
				// them. If two folders share a key, the first match is used.
				foreach (SourceFolder folder in keys.Select(key => folders.Values.First(x => x.Key == key)))
				{
					MigrateFolder(schemaName, folder.Id, migratedFolders, folders, changes, ref changeRandomSequence, ref changeId);
				}

				return changes.ToArray();
			}

			// Computer usage timelines need all four groups. Their folders are loaded first so
			// that each group can point at a migrated folder.
			if (schemaName == ChangeLogSchemas.ComputerUsage.Definition.Name)
			{
				string[] keys =
				{
					ComputerUsageKeys.Active.KeyHash,
					ComputerUsageKeys.Away.KeyHash,
					ComputerUsageKeys.SessionLocked.KeyHash,
					ComputerUsageKeys.PowerOff.KeyHash,
				};
				Dictionary<int, SourceGroup> groups = this.source.GetGroupsByKeys(keys, cancellationToken).ToDictionary(x => x.Id);

				string[] missingKeys = keys
					.Where(key => groups.Values.All(group => group.Key != key))
					.Select(ComputerUsageKeys.GetDisplayKeyFromKeyHash)
					.ToArray();
				if (missingKeys.Any())
				{
					throw new InvalidOperationException(string.Concat(ResourceStrings.GetString(28084), string.Join(ResourceStrings.GetString(28069), missingKeys), ResourceStrings.GetString(28064)));
				}

				List<Change> changes = new List<Change>();
				RandomSequence changeRandomSequence = null;
				int changeId = 0;

				// Skips folders already mapped by an earlier step, so they are not loaded or
				// created again.
				int[] folderIds = groups.Values
					.Where(x => x.FolderId.HasValue)
					.Select(x => x.FolderId.Value)
					.Distinct()
					.Where(x => !migratedFolders.ContainsKey(x))
					.ToArray();
				Dictionary<int, SourceFolder> folders = new Dictionary<int, SourceFolder>();
				if (folderIds.Any())
				{
					Finkit.ManicTime.Shared.CollectionExtensions.AddRange(folders, this.source.GetFolders(folderIds, cancellationToken).ToDictionary(x => x.Id));
				}

				// Groups are created in the order of keys, so their change ids follow that order.
				foreach (SourceGroup group in keys.Select(key => groups.Values.First(x => x.Key == key)))
				{
					MigrateGroup(schemaName, schema, group.Id, migratedFolders, migratedGroups, groupNames, groups, folders, changes, groupsCreateChanges, ref changeRandomSequence, ref changeId);
				}

				return changes.ToArray();
			}

			return new Change[0];
		}
	}

	/// <summary>
	/// The sequence and id parameters are copies, so the caller reads the new values back from the
	/// returned changes.
	/// </summary>
	private Change[] MigrateTimelineFolders(string schemaName, int sourceTimelineId, Dictionary<int, int> migratedFolders, RandomSequence changeRandomSequence, int changeId, CancellationToken cancellationToken)
	{
		using (LogContext.Push(ResourceStrings.GetString(28092)))
		{
			SourceFolder[] folders = this.source.GetTimelineFolders(sourceTimelineId, cancellationToken).ToArray();
			// Early exit when every folder of the timeline was already migrated.
			int[] newFolderIds = folders
				.Select(x => x.Id)
				.Distinct()
				.Where(x => !migratedFolders.ContainsKey(x))
				.ToArray();
			if (!newFolderIds.Any())
			{
				return new Change[0];
			}

			List<Change> changes = new List<Change>();
			foreach (SourceFolder folder in folders)
			{
				// Holds only folders not yet mapped; for an already mapped folder MigrateFolder
				// finds no entry and creates no change.
				Dictionary<int, SourceFolder> newFolders = folders.Where(x => newFolderIds.Contains(x.Id)).ToDictionary(x => x.Id);
				MigrateFolder(schemaName, folder.Id, migratedFolders, newFolders, changes, ref changeRandomSequence, ref changeId);
			}

			return changes.ToArray();
		}
	}

	/// <summary>
	/// Cuts the queue into blocks and writes each as a numbered change block. Returns the last
	/// block number and how many activities were written. Without flushAll it stops once fewer than
	/// blockSize changes remain. With flushAll the rest is taken as one block. With blockSize 100
	/// and 250 queued, that gives two blocks of 100 and then one block of 50.
	/// </summary>
	private async Task<Tuple<int, int>> WriteChangesAsync(IDatabaseTransaction transaction, ConcurrentQueue<Change> changes, int lastChangeNumber, int blockSize, string changeLogId, bool flushAll, CancellationToken cancellationToken)
	{
		int changeNumber = lastChangeNumber;
		int activityCount = 0;

		List<Change[]> blocks = new List<Change[]>();
		// Without flushAll the threshold is blockSize, so every block taken here is full. With
		// flushAll any remaining change is taken.
		while (changes.Count >= (flushAll ? 1 : blockSize))
		{
			blocks.Add(QueueExtensions.DequeueRange(changes, changes.Count >= blockSize ? blockSize : changes.Count).ToArray());
		}

		// Blocks are serialized in parallel. Ordering by the saved index restores queue order
		// before they are numbered and written.
		var serializedBlocks = blocks
			.Select((block, index) => new { Index = index, Changes = block })
			.AsParallel()
			.Select(x => new { x.Index, x.Changes, Data = ChangeSerializer.Serialize(x.Changes.Select(ChangeDto.CreateFrom).ToArray()) })
			.OrderBy(x => x.Index)
			.ToArray();

		foreach (var block in serializedBlocks)
		{
			// Numbering continues from lastChangeNumber; for example, 4 followed by three blocks
			// writes 5, 6 and 7 and returns 7.
			changeNumber++;
			await this.sourceBootstrapTarget.InsertChangeBlockAsync(transaction, changeLogId, changeNumber, block.Data, cancellationToken).ConfigureAwait(false);
			// Records the sequence of the block's last change and the block number, so the change
			// log stays in step with the written blocks.
			await this.sourceBootstrapTarget.UpdateChangeLogAsync(transaction, changeLogId, block.Changes.Last().Sequence.Value, changeNumber, cancellationToken).ConfigureAwait(false);
			// Only activity changes count toward progress; folders, groups and group lists are
			// written without being counted.
			activityCount += block.Changes.Count(x => x.EntityType == EntityTypes.Activity);
		}

		return Tuple.Create(changeNumber, activityCount);
	}

	/// <summary>
	/// Loads the group lists, groups and folders this batch needs and not yet migrated, in three
	/// stages, and then emits dependency changes before each activity change. Sequence and id are
	/// copies, so the caller reads them back from the result.
	/// </summary>
	private Change[] MigrateActivities(string schemaName, ChangeLogSchema schema, SourceActivity[] activities, Dictionary<int, int> migratedFolders, Dictionary<int, int> migratedGroups, Dictionary<int, int> migratedGroupLists, Dictionary<int, string> groupNames, Dictionary<string, int> groupsCreateChanges, Dictionary<string, int> groupListsCreateChanges, Dictionary<int, int> applicationActivities, RandomSequence createChangeRandomSequence, int changeId, CancellationToken cancellationToken)
	{
		// Cancellation is checked before each source query and before the mapping loop.
		cancellationToken.ThrowIfCancellationRequested();

		// Each group list is loaded once per batch, skipping those already mapped.
		int[] groupListIds = activities
			.Where(x => x.GroupListId.HasValue)
			.Select(x => x.GroupListId.Value)
			.Distinct()
			.Where(x => !migratedGroupLists.ContainsKey(x))
			.ToArray();
		Dictionary<int, SourceGroupList> groupLists = new Dictionary<int, SourceGroupList>();
		if (groupListIds.Any())
		{
			EnumerableHelper.Each(this.source.GetGroupLists(groupListIds, cancellationToken), x => groupLists[x.Id] = x);

			// Missing ids are only logged. Activities that point at them are skipped later, when
			// MigrateGroupList finds neither a loaded nor a mapped entry.
			var missingGroupListIds = groupListIds.Where(x => !groupLists.ContainsKey(x)).ToArray();
			if (missingGroupListIds.Any())
			{
				Log.LogDebug($"Missing timelineIds {string.Join(",", missingGroupListIds)}");
			}
		}

		cancellationToken.ThrowIfCancellationRequested();

		// Includes the member groups of the loaded group lists, so MigrateGroupList can create
		// them.
		int[] groupIds = activities
			.Where(x => x.GroupId.HasValue)
			.Select(x => x.GroupId.Value)
			.Concat(groupLists.Values.SelectMany(x => x.GroupIds))
			.Distinct()
			.Where(x => !migratedGroups.ContainsKey(x))
			.ToArray();
		Dictionary<int, SourceGroup> groups = new Dictionary<int, SourceGroup>();
		if (groupIds.Any())
		{
			EnumerableHelper.Each(this.source.GetGroups(groupIds, cancellationToken), x => groups[x.Id] = x);

			var missingGroupIds = groupIds.Where(x => !groups.ContainsKey(x)).ToArray();
			if (missingGroupIds.Any())
			{
				Log.LogDebug($"Missing groupIds {string.Join(",", missingGroupIds)}");
			}
		}

		cancellationToken.ThrowIfCancellationRequested();

		// Folders come from the loaded groups only, which is why groups are loaded first.
		int[] folderIds = groups.Values
			.Where(x => x.FolderId.HasValue)
			.Select(x => x.FolderId.Value)
			.Distinct()
			.Where(x => !migratedFolders.ContainsKey(x))
			.ToArray();
		Dictionary<int, SourceFolder> folders = new Dictionary<int, SourceFolder>();
		if (folderIds.Any())
		{
			EnumerableHelper.Each(this.source.GetFolders(folderIds, cancellationToken), x => folders[x.Id] = x);

			var missingFolderIds = folderIds.Where(x => !folders.ContainsKey(x)).ToArray();
			if (missingFolderIds.Any())
			{
				Log.LogDebug($"Missing folderIds {string.Join(",", missingFolderIds)}");
			}
		}

		List<Change> changes = new List<Change>();
		foreach (SourceActivity activity in activities)
		{
			// An activity is skipped when its group cannot be migrated.
			if (activity.GroupId.HasValue &&
				!MigrateGroup(schemaName, schema, activity.GroupId.Value, migratedFolders, migratedGroups, groupNames, groups, folders, changes, groupsCreateChanges, ref createChangeRandomSequence, ref changeId))
			{
				continue;
			}

			// Runs after the group check, so member groups created here follow the activity's own
			// group in the change order.
			if (activity.GroupListId.HasValue &&
				!this.MigrateGroupList(schemaName, schema, activity.GroupListId.Value, migratedFolders, migratedGroups, migratedGroupLists, groupNames, groupLists, groups, folders, changes, groupsCreateChanges, groupListsCreateChanges, ref createChangeRandomSequence, ref changeId))
			{
				continue;
			}

			// The groups, group lists and, for application activities, earlier activities are all
			// mapped to change ids by this point. A null result skips the activity.
			EntityValues actualActivity = EntityValuesFactory.FromActivity(schemaName, activity, groupNames, migratedGroups, migratedGroupLists, applicationActivities);
			if (actualActivity == null)
			{
				continue;
			}

			// Each created change advances both the running sequence and the id, so ids stay
			// consecutive in creation order.
			createChangeRandomSequence = RandomSequence.Next(createChangeRandomSequence);
			changeId = changeId + 1;
			Change change = new Change(createChangeRandomSequence, EntityTypes.Activity, changeId, actualActivity);

			changes.Add(change);

			// Records the change id for each application activity so that activities of other
			// timelines mapped later can refer to it through applicationActivities.
			if (schema.Definition.Name == ChangeLogSchemas.Application.Definition.Name)
			{
				applicationActivities[activity.Id] = change.Id;
			}
		}

		return changes.ToArray();
	}

	/// <summary>
	/// Returns true when the group list is migrated now, was migrated earlier, or matches an
	/// existing one. Returns false when it is unknown or one of its groups fails.
	/// </summary>
	private bool MigrateGroupList(string schemaName, ChangeLogSchema schema, int groupListId, Dictionary<int, int> migratedFolders, Dictionary<int, int> migratedGroups, Dictionary<int, int> migratedGroupLists, Dictionary<int, string> groupNames, Dictionary<int, SourceGroupList> groupLists, Dictionary<int, SourceGroup> groups, Dictionary<int, SourceFolder> folders, List<Change> changes, Dictionary<string, int> groupsCreateChanges, Dictionary<string, int> groupListsCreateChanges, ref RandomSequence changeRandomSequence, ref int changeId)
	{
		if (!groupLists.TryGetValue(groupListId, out SourceGroupList groupList))
		{
			return migratedGroupLists.ContainsKey(groupListId);
		}

		// Member groups must exist first. If one fails, the method returns false and the group
		// list stays unmapped, so it is tried again on its next reference.
		foreach (int groupId in groupList.GroupIds)
		{
			if (!MigrateGroup(schemaName, schema, groupId, migratedFolders, migratedGroups, groupNames, groups, folders, changes, groupsCreateChanges, ref changeRandomSequence, ref changeId))
			{
				return false;
			}
		}

		EntityValues entityValues = groupList.CreateEntityValues(migratedGroups);
		// The key joins the target group ids; for example, groups mapped to 12 and 15 give
		// "12|15".
		string keyHash = string.Join("|", entityValues.GetValue<int[]>(schema.Entities[EntityTypes.GroupList].PrimaryKey));
		// Another source group list that maps to the same target groups reuses the first change id
		// instead of creating a duplicate.
		if (groupListsCreateChanges.ContainsKey(keyHash))
		{
			int targetGroupListId = groupListsCreateChanges[keyHash];
			groupLists.Remove(groupList.Id);
			migratedGroupLists[groupList.Id] = targetGroupListId;
			return true;
		}

		// The new group list change gets the next sequence and id, and its key is recorded so
		// later duplicates find it.
		changeRandomSequence = RandomSequence.Next(changeRandomSequence);
		changeId = changeId + 1;
		Change change = new Change(changeRandomSequence, EntityTypes.GroupList, changeId, entityValues);
		changes.Add(change);
		groupListsCreateChanges.Add(keyHash, change.Id);

		groupLists.Remove(groupList.Id);
		migratedGroupLists[groupList.Id] = change.Id;
		return true;
	}
}
