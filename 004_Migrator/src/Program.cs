using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Win.Migrator.CommandLineParsing;
using ManicTime.Client.Win.Migrator.Commands.Migrate;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Core;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using ManicTime.Client.Win.Migrator.Infrastructure;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DeviceInformation;
using Finkit.ManicTime.Shared.SystemInformation;
using Shared.Storage.AppSettings;
using Shared.Storage.QuickBooksSettings;
using Shared.Storage.Sqlite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timesheets;

namespace ManicTime.Client.Win.Migrator
{
    internal static class Program
    {
        private const string MigrateCommand = "migrate";

        private const string Usage =
            "usage: migrate -sourceDatabaseFile FILE -password KEY [-dataDir DIR] [-logsDir DIR] [-tempDir DIR] [-profiler]";

        internal static async Task<int> Main(string[] args)
        {
            // A null result is handled like a wrong command: usage is printed and the exit code is
            // 1.
            CommandLineParserResult arguments = CommandLineParser.Parse(args, CommandLineParameters.All);
            // The command is matched ignoring case, so MIGRATE also runs.
            if (arguments == null || !string.Equals(arguments.Command, MigrateCommand, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            // From here on, failures are printed and give exit code 1, and 0 comes only after the
            // migration completes. Parsing above is outside this handler.
            try
            {
                IReadOnlyDictionary<string, string> parameters = arguments.Parameters;
                // A missing -sourceDatabaseFile or -password puts null in the configuration;
                // nothing here rejects it.
                var configuration = new MigrateConfiguration(new Dictionary<string, object>
                {
                    [ConfigurationKeys.SourcePath] = parameters.GetValueOrDefault(CommandLineParameters.SourceDatabaseFile.Name),
                    [ConfigurationKeys.MigrateSourceKey] = parameters.GetValueOrDefault(CommandLineParameters.Password.Name)
                });
                // Without -logsDir both log settings become null, replacing any earlier value. The
                // temp and data directories instead keep the environment's defaults.
                SystemEnvironment.Current.LogsDirectory = Log.Directory = parameters.GetValueOrDefault(CommandLineParameters.LogsDir.Name);
                SystemEnvironment.Current.TempDirectory = parameters.GetValueOrDefault(CommandLineParameters.TempDir.Name) ?? SystemEnvironment.Current.TempDirectory;
                var appSettings = new GlobalAppSettings(
                    parameters.GetValueOrDefault(CommandLineParameters.DataDir.Name) ?? SystemEnvironment.Current.DataDirectory,
                    new Dictionary<string, object>());

                // Each store is created anew for this run and handed to the service in this
                // constructor's order.
                var service = new MigrationStartupService(
                    configuration, new SqliteSqlDatabaseProvider(), new TargetCoreDatabase(), new DeviceInfoReader(), new TimelineService(),
                    new ChangeLogEntityKeyIndexDatabase(), appSettings, new ProgressReport(), new StatisticsDatabase(), new TimesheetDatabase(),
                    new LastActiveTagDatabase(), new RecentSearchesDatabase(), new QuickBooksSettingsDatabase(), new SettingsDatabase(),
                    new TagSourceInstanceDatabase(), new TagCombinationListDatabase(), new StringFormatter());
                // CancellationToken.None: a started migration cannot be cancelled.
                await service.StartAsync(CancellationToken.None).ConfigureAwait(false);
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                return 1;
            }
        }
    }
}
