/*
 * Holds one set of last-used tags with its notes text.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastStopwatchTag
    {
        public string[] LastTags { get; set; }
        public string LastNotes { get; set; }
    }
}
