/*
 * Loads day-view data for Outlook calendar timelines inside a delegate queued through
 * ThreadHelper, so BeginLoad returns without waiting for the work. For each timeline it asks
 * OutlookCalendarImporter for all events between fromLocalTime and toLocalTime and reports them
 * through onLoadComplete as a DayViewLoadResult with no folders. The callback fires once per
 * timeline with a one-entry dictionary, so callers receive results piecemeal. A failure for one
 * timeline is logged and reported as a null result with its exception, and the loop moves on to
 * the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        readonly ITimelineEntityFactory timelineEntityFactory;
        readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Everything below runs in the queued delegate, so onLoadComplete is invoked from
            // there and not from BeginLoad itself.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // Per-timeline try, so a bad cast or importer error for one timeline does
                        // not stop the others from loading.
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;

                            // The day-start shift comes from a fresh settings snapshot for each
                            // timeline; with three timelines the caller gets three separate
                            // callbacks.
                            onLoadComplete(new[] { timeline }.ToDictionary(b => b, b => new DayViewLoadResult(
                                OutlookCalendarImporter.GetEvents(
                                    outlookCalendarTimeline.OutlookCalendars,
                                    outlookCalendarTimeline.UseCategories,
                                    () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                    fromLocalTime,
                                    toLocalTime,
                                    globalAppSettings.Snapshot().GetDayStartShiftAsTimeSpan()),
                                new Folder[0],
                                null)), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            // The failing timeline is reported with a null result alongside the
                            // exception that caused it.
                            onLoadComplete(new[] { timeline }.ToDictionary(b => b, b => (DayViewLoadResult?) null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // This outer catch reports every timeline as null with the exception,
                    // including timelines already delivered successfully, so a caller can see a
                    // second callback for the same timeline.
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(b => b, b => (DayViewLoadResult?) null), exception);
                }
            });
        }
    }
}
