namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Server
{
    /// <summary>List of the types of approve server tags option for timesheet project configuration.</summary>
    public enum ApproveServerTagsType
    {
        /// <summary>Do not check the server tags are match to groupping tags.</summary>
        None,

        /// <summary>Shows warning message if there is found a tag which doesn't approved.</summary>
        Warn,

        /// <summary>Do not allow to export timesheets which has tags which are not approved.</summary>
        Strict,
    }
}
