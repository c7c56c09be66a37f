using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Source;
using ManicTime.Client.Win.Migrator.Infrastructure;
using Finkit.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

internal partial class MigrationStartupService
{
	/// <summary>
	/// Migrates every source timeline in OrderTimelines' order, each in its own transaction with
	/// its key index. Application activities are mapped first, so later timelines can refer to
	/// them, and each timeline's share of the progress follows its share of all activities.
	/// </summary>
	private async Task MigrateTimelinesAsync(MigrationInfo migration, CancellationToken cancellationToken)
	{
		using IDisposable scopeContext = LogContext.Push($"{nameof(this.MigrateTimelinesAsync)}");

		Log.LogInformation("Timeline migration started.");

		SourceTimeline[] timelines = OrderTimelines(this.source.GetTimelines(migration, cancellationToken)).ToArray();
		Dictionary<int, int> activityCounts = timelines.ToDictionary(x => x.Id, x => this.source.GetActivityCount(x.Id, cancellationToken));
		int totalActivityCount = activityCounts.Values.Sum();
		Dictionary<int, int> applicationActivities = new Dictionary<int, int>();

		foreach (SourceTimeline sourceTimeline in timelines)
		{
			Timeline targetTimeline = await this.targetTimelineService.CreateAsync(sourceTimeline.SchemaName, cancellationToken).ConfigureAwait(false);
			using (IDatabaseTransaction transaction = await this.target.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
			{
				Tuple<ChangeLog, EntityKeyItem[]> migrated = await this.MigrateTimelineAsync(transaction, sourceTimeline, targetTimeline, activityCounts[sourceTimeline.Id], totalActivityCount, applicationActivities, cancellationToken).ConfigureAwait(false);
				if (migrated != null)
				{
					await this.targetChangeLogIndex.SaveAsync(transaction, migrated.Item1, migrated.Item2, cancellationToken).ConfigureAwait(false);
				}

				transaction.Commit();
			}
		}
	}

	/// <summary>
	/// The group's folder is migrated first; a false result for it stops the group. Returns true
	/// when the group is migrated now or was migrated earlier, false when it is neither loaded nor
	/// already migrated. Groups with the same key share the first one's change.
	/// </summary>
	private static bool MigrateGroup(string schemaName, ChangeLogSchema schema, int groupId, Dictionary<int, int> migratedFolders, Dictionary<int, int> migratedGroups, Dictionary<int, string> groupNames, Dictionary<int, SourceGroup> groups, Dictionary<int, SourceFolder> folders, List<Change> changes, Dictionary<string, int> groupsCreateChanges, ref RandomSequence changeRandomSequence, ref int changeId)
	{
		if (!groups.TryGetValue(groupId, out SourceGroup group))
		{
			return migratedGroups.ContainsKey(groupId);
		}

		if (group.FolderId.HasValue &&
			!MigrateFolder(schemaName, group.FolderId.Value, migratedFolders, folders, changes, ref changeRandomSequence, ref changeId))
		{
			return false;
		}

		EntityValues entityValues = EntityValuesFactory.FromGroup(schemaName, group, migratedFolders);
		string keyHash = StringValueConvert.ToString(entityValues.GetValue(schema.Entities[EntityTypes.Group].PrimaryKey));
		groupNames[group.Id] = group.Name;
		groups.Remove(group.Id);
		if (groupsCreateChanges.TryGetValue(keyHash, out int targetGroupId))
		{
			migratedGroups[group.Id] = targetGroupId;
			return true;
		}

		changeRandomSequence = RandomSequence.Next(changeRandomSequence);
		changeId = changeId + 1;
		Change change = new Change(changeRandomSequence, EntityTypes.Group, changeId, entityValues);
		changes.Add(change);
		groupsCreateChanges.Add(keyHash, change.Id);
		migratedGroups[group.Id] = change.Id;
		return true;
	}
}
