/*
 * Supplies the activities of an Outlook calendar timeline one day at a time, walking from endDate
 * back to startDate and yielding whatever OutlookCalendarImporter returns for each day. Each day's
 * window runs from that day's start to the next day's start, both moved by the configured
 * day-start shift. New groups and activities are created through the entity factory, bound to the
 * timeline being read.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAdditionalData)
        {
            // Because Enumerate is an iterator, this cast and its InvalidCastException for a
            // non-Outlook timeline happen on the first MoveNext, not when Enumerate is called.
            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

            // Read once per enumeration, so every day in the range uses the same shift even if the
            // setting changes mid-way.
            var dayStartShift = globalAppSettings.Snapshot().GetDayStartShiftAsTimeSpan();

            // Newest day first, both ends inclusive: startDate 10 and endDate 12 give days 12, 11,
            // 10; startDate greater than endDate yields nothing.
            for (var date = endDate; date >= startDate; date--)
            {
                // The window is [start of date, start of date+1), so each day is fetched with its
                // own importer call.
                var events = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    date.AsStartDateTime(dayStartShift),
                    (date + 1).AsStartDateTime(dayStartShift),
                    dayStartShift);

                foreach (var evt in events)
                {
                    yield return evt;
                }
            }
        }
    }
}
