namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.AutoTagTimeline.Dto
{
    /// <summary>
    /// Determines to which group of tags the rule should be applied.
    /// </summary>
    public enum ApplyTo
    {
        /// <summary>
        /// Rule will be applied to all tags, independent to what tags are selected.
        /// </summary>
        All,

        /// <summary>
        /// Rule will be applied to all selected tags.
        /// </summary>
        Selected,

        /// <summary>
        /// Rule will be applied to all tags that are not selected.
        /// </summary>
        NotSelected
    }
}
