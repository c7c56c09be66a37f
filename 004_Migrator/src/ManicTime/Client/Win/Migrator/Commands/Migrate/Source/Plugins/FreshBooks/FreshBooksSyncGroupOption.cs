/*
 * Enumerates three sync grouping options; DayTagNote is the zero default.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
    public enum FreshBooksSyncGroupOption
    {
        DayTagNote,
        DayTagCombinedNotes,
        DayTagWithoutNotes
    }
}
