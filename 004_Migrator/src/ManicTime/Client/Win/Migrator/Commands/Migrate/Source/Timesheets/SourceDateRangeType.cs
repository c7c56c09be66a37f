/*
 * Enumerates fifteen source date ranges; Today is the zero default.
 */
namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Source.Timesheets
{
    public enum SourceDateRangeType
    {
        /// <summary>
        /// Implicit numbering: inserting members shifts all later values.
        /// </summary>
        Today,
        Week,
        Month,
        Year,
        WeekToDate,
        MonthToDate,
        YearToDate,
        PreviousWeek,
        PreviousMonth,
        PreviousYear,
        Last7Days,
        Last30Days,
        LastYear,
        Custom,
        MaxRange,
    }
}
