using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    /// <summary>
    /// The target's core data: each timeline's change log and its numbered change blocks, and
    /// named values.
    /// </summary>
    public class TargetCoreDatabase
    {
        /// <summary>
        /// Block size given to every change log created here.
        /// </summary>
        private const int BlockSize = 100;

        public DateTime? LastModificationTime { get; private set; }
        public Dictionary<string, SqlChangeLog> ChangeLogs { get; } = new Dictionary<string, SqlChangeLog>();
        /// <summary>
        /// One block per log and change number. Inserting the same pair twice throws
        /// ArgumentException.
        /// </summary>
        public Dictionary<(string ChangeLogId, int Number), byte[]> ChangeBlocks { get; } = new Dictionary<(string, int), byte[]>();
        /// <summary>
        /// Only the latest sequence and change number per log are kept; each update replaces the
        /// one before.
        /// </summary>
        public Dictionary<string, (long Sequence, int Number)> LastBlocks { get; } = new Dictionary<string, (long, int)>();
        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Only records the time; nothing else is migrated here.
        /// </summary>
        public Task MigrateAsync(IDatabaseTransaction transaction, DateTime lastModificationTime, CancellationToken cancellationToken)
        {
            this.LastModificationTime = lastModificationTime;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The timeline's change log, created empty on first use.
        /// </summary>
        public Task<SqlChangeLog> GetChangeLogAsync(IDatabaseTransaction transaction, string timelineId, CancellationToken cancellationToken)
        {
            // Later calls for the same timeline return the same instance.
            if (!this.ChangeLogs.TryGetValue(timelineId, out SqlChangeLog changeLog))
            {
                changeLog = this.ChangeLogs[timelineId] = new SqlChangeLog(new ChangeLog { Id = timelineId }, BlockSize);
            }

            return Task.FromResult(changeLog);
        }

        public Task<SqlChangeLog> SaveChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
        {
            // Keyed by the header's id, so saving replaces any log with that id, including one
            // made by GetChangeLogAsync.
            this.ChangeLogs[changeLog.Header.Id] = changeLog;
            return Task.FromResult(changeLog);
        }

        public Task SaveValueAsync(IDatabaseTransaction transaction, string key, object value, CancellationToken cancellationToken)
        {
            this.Values[key] = value;
            return Task.CompletedTask;
        }

        public Task InsertChangeBlockAsync(IDatabaseTransaction transaction, string changeLogId, int changeNumber, byte[] data, CancellationToken cancellationToken)
        {
            this.ChangeBlocks.Add((changeLogId, changeNumber), data);
            return Task.CompletedTask;
        }

        public Task UpdateChangeLogAsync(IDatabaseTransaction transaction, string changeLogId, long lastSequence, int changeNumber, CancellationToken cancellationToken)
        {
            this.LastBlocks[changeLogId] = (lastSequence, changeNumber);
            return Task.CompletedTask;
        }
    }
}
