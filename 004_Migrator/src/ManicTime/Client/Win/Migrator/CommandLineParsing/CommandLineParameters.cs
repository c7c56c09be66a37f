namespace ManicTime.Client.Win.Migrator.CommandLineParsing
{
    /// <summary>
    /// List of all available program command line arguments.
    /// </summary>
    public static class CommandLineParameters
    {
        /// <summary>
        /// ManicTime data directory with the database files.
        /// </summary>
        public static readonly CommandLineParameter DataDir = new CommandLineParameter("-dataDir", true);

        /// <summary>
        /// Directory with the log files.
        /// </summary>
        public static readonly CommandLineParameter LogsDir = new CommandLineParameter("-logsDir", true);

        /// <summary>
        /// Directory with the temporary files.
        /// </summary>
        public static readonly CommandLineParameter TempDir = new CommandLineParameter("-tempDir", true);

        /// <summary>
        /// Indicates whether profiling is turned on.
        /// </summary>
        public static readonly CommandLineParameter Profiler = new CommandLineParameter("-profiler", false);

        /// <summary>
        /// Password for the encrypted database file.
        /// </summary>
        public static readonly CommandLineParameter Password = new CommandLineParameter("-password", true);

        /// <summary>
        /// Path to the SqlCompact database file.
        /// </summary>
        public static readonly CommandLineParameter SourceDatabaseFile = new CommandLineParameter("-sourceDatabaseFile", true);

        /// <summary>
        /// List of all available command line parameters.
        /// </summary>
        public static readonly CommandLineParameter[] All =
        {
            DataDir, LogsDir, TempDir, Profiler, Password, SourceDatabaseFile
        };
    }
}
