using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source
{
    public class SourceDatabaseSettings
    {
        public string DataDirectory { get; set; }
        public bool? IsDefaultDataDirectory { get; set; }
        public DateTime LastModificationTime { get; set; }
    }

    public class SourceTimeline
    {
        public int Id { get; set; }
        public string Category { get; set; }
        public string SchemaName { get; set; }
    }

    public class SourceFolder
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
    }

    public class SourceGroup
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null when the group is in no folder; otherwise it is a source folder id.
        /// </summary>
        public int? FolderId { get; set; }
    }

    public class SourceGroupList
    {
        public int Id { get; set; }
        /// <summary>
        /// Every id must be in the migrated groups map; a missing one throws KeyNotFoundException.
        /// The order of ids is kept.
        /// </summary>
        public int[] GroupIds { get; set; }

        /// <summary>
        /// A list is known by its groups' migrated ids, in order.
        /// </summary>
        public EntityValues CreateEntityValues(Dictionary<int, int> migratedGroups) =>
            new EntityValues().With("GroupIds", this.GroupIds.Select(id => migratedGroups[id]).ToArray());
    }

    public class SourceActivity
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Either id may be null. Each one present must already be in its migrated map.
        /// </summary>
        public int? GroupId { get; set; }
        public int? GroupListId { get; set; }
    }

    public class SourceLastDurationKeyValuePair
    {
        public string Key { get; set; }
        public TimeSpan Value { get; set; }
    }

    /// <summary>
    /// Turns source entities into the values of their target changes, with references moved to the
    /// migrated ids.
    /// </summary>
    public static class EntityValuesFactory
    {
        public static EntityValues FromFolder(string schemaName, SourceFolder folder) =>
            new EntityValues().With("Key", folder.Key).With("Name", folder.Name);

        /// <summary>
        /// Folders must be migrated first: a FolderId missing from migratedFolders throws
        /// KeyNotFoundException. A null FolderId stays null.
        /// </summary>
        public static EntityValues FromGroup(string schemaName, SourceGroup group, Dictionary<int, int> migratedFolders) =>
            new EntityValues().With("Key", group.Key).With("Name", group.Name)
                .With("FolderId", group.FolderId.HasValue ? migratedFolders[group.FolderId.Value] : (int?)null);

        /// <summary>
        /// Null for an activity that does not end after it starts. An activity without a name takes
        /// its group's.
        /// </summary>
        public static EntityValues FromActivity(string schemaName, SourceActivity activity, Dictionary<int, string> groupNames, Dictionary<int, int> migratedGroups, Dictionary<int, int> migratedGroupLists, Dictionary<int, int> applicationActivities)
        {
            // Zero-length or reversed: a start of 10:00 with an end of 10:00 gives null, which
            // callers must skip.
            if (activity.EndTime <= activity.StartTime)
            {
                return null;
            }

            // A group missing from groupNames only leaves the name null. A group or list id
            // missing from the migrated maps throws instead.
            return new EntityValues()
                .With("Name", activity.Name ?? (activity.GroupId.HasValue ? groupNames.GetValueOrDefault(activity.GroupId.Value) : null))
                .With("StartTime", activity.StartTime)
                .With("EndTime", activity.EndTime)
                .With("GroupId", activity.GroupId.HasValue ? migratedGroups[activity.GroupId.Value] : (int?)null)
                .With("GroupListId", activity.GroupListId.HasValue ? migratedGroupLists[activity.GroupListId.Value] : (int?)null);
        }
    }
}
