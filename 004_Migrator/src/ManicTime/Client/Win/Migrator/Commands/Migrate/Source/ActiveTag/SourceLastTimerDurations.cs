/*
 * Wraps the last timer durations as one settable list of key-value pair entries.
 */
using System.Collections.Generic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag
{
    public class SourceLastTimerDurations
    {
        public List<SourceLastDurationKeyValuePair> LastTimerDurationList { get; set; }
    }
}
