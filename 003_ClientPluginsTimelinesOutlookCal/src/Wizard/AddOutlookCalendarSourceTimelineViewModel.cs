/*
 * Wizard page that builds or edits a timeline fed from Outlook calendar folders, letting the user
 * pick folders, a title, a refresh interval in seconds and whether categories are used. When the
 * view loads, it lists the folders from OutlookCalendarImporter and, when editing, copies the
 * stored timeline's settings onto the page. On moving forward, CanMoveToNextPage normalises the
 * interval and calls CreateTimeline, which fills the timeline, runs a trial import of today's
 * events and adds or updates it in the shared wizard state. A failure keeps the wizard on this
 * page and shows the connection status, with any exception exposed through Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;
        /// <summary>
        /// Interval text in whole seconds; CanMoveToNextPage resets anything unparseable or not
        /// positive to "300" before it is used.
        /// </summary>
        string _updateInterval;

        public string UpdateInterval
        {
            get { return this._updateInterval; }
            set
            {
                if (this._updateInterval == value)
                    return;

                this._updateInterval = value;
                this.OnPropertyChanged(nameof(this.UpdateInterval));
            }
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (this._title == value)
                {
                    return;
                }

                this._title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        private List<OutlookCalendarModelItem> _outlookCalendars;
        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get { return this._outlookCalendars; }
            set
            {
                if (this._outlookCalendars == value)
                    return;

                this._outlookCalendars = value;
                this.OnPropertyChanged(nameof(this.OutlookCalendars));
            }
        }

        private bool _connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get { return this._connectionStatusVisible; }
            set
            {
                if (this._connectionStatusVisible == value)
                    return;

                this._connectionStatusVisible = value;
                this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
            }
        }


        private Exception _error;
        public Exception Error
        {
            get { return this._error; }
            set
            {
                if (this._error == value)
                    return;

                this._error = value;
                this.OnPropertyChanged(nameof(this.Error));
            }
        }

        /// <summary>
        /// The getter raises no change notification, so OnViewLoaded raises one after replacing the
        /// calendar list; with a single folder this is false.
        /// </summary>
        public bool MultipleCalendars
        {
            get
            {
                if (this.OutlookCalendars == null) return false;
                return this.OutlookCalendars.Count > 1;
            }
        }

        private bool _useCategories;
        public bool UseCategories
        {
            get { return this._useCategories; }
            set
            {
                if (this._useCategories == value)
                    return;

                this._useCategories = value;
                this.OnPropertyChanged(nameof(this.UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this._timelineFactory = timelineFactory;
            this._timelineEntityFactory = timelineEntityFactory;
            this._globalAppSettings = globalAppSettings;
            this.Name = Translation.Current["OutlookCalendar_Title"];
            this.Title = Translation.Current["OutlookCalendar_Title"];
            // 300 seconds, i.e. a five-minute refresh unless an edited timeline supplies its own.
            this.UpdateInterval = "300";
            this.HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Each load builds fresh items from the current Outlook folders, so check marks are
            // set again below rather than carried over from the previous list.
            this.OutlookCalendars = OutlookCalendarImporter
                .GetAllCalendarFolders()
                .Select(x => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = x
                })
                .ToList();

            if (this.OutlookCalendars.Count() == 1)
            {
                // If there is only one calendar, check it.
                this.OutlookCalendars[0].IsChecked = true;
            }

            if (this.State.EditedTimeline != null)
            {
                // Re-checks folders whose Id matches a calendar stored on the edited timeline;
                // stored calendars whose folder is no longer listed get no item.
                OutlookCalendars.Where(c => IsChecked(c))
                    .Each(p => p.IsChecked = true);

                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName)
                    ? Translation.Current["SetOutlookCalendar_Title"]
                    : this.State.EditedTimeline.DisplayName;
                // A 5-minute interval becomes "300"; a value with fractional seconds yields text
                // that int.TryParse rejects, so it is reset to 300 on the next step.
                this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                // The cast throws InvalidCastException if the edited timeline is not an
                // OutlookCalendarTimeline.
                var outlookCalendarTimeline = ((OutlookCalendarTimeline)this.State.EditedTimeline);
                this.UseCategories = outlookCalendarTimeline.UseCategories;
            }
            this.OnPropertyChanged(nameof(this.MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The background task immediately marshals the whole check back to the UI thread, so
            // the bound property setters and the Outlook calls run there; the task's result is the
            // bool returned inside.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                // For example "", "abc", "0" or "-5" all become "300", which guarantees that
                // int.Parse in CreateTimeline receives a positive integer.
                if (String.IsNullOrEmpty(this.UpdateInterval)
                    || !int.TryParse(this.UpdateInterval, out var interval)
                    || interval <= 0)
                {
                    this.UpdateInterval = "300";
                }

                if (CreateTimeline())
                {
                    return true;
                }
                // Reached both when no folder is checked, which leaves Error untouched, and when
                // creation threw.
                this.ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// When editing, keeps the colour already given to a calendar with this Id; otherwise
        /// returns the default built from RGB 193, 230, 245. Two stored calendars with the same Id
        /// make SingleOrDefault throw, which CreateTimeline catches.
        /// </summary>
        private int GetColor(string calendarId)
        {
            if (this.State.EditedTimeline != null)
            {
                var calendar =
                    ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars.SingleOrDefault(x =>
                        x.OutlookCalendarId == calendarId);

                if (calendar != null)
                {
                    return calendar.Color;
                }
            }

            return ColorHelper.RgbValuesToColor(193, 230, 245);
        }

        private bool CreateTimeline()
        {
            try
            {
                // Only checked folders become calendars on the timeline.
                var calendars = OutlookCalendars
                    .Where(x => x.IsChecked)
                    .Select(x => new OutlookCalendar
                    {
                        Name = x.OutlookCalendarFolder.Name,
                        OutlookCalendarId = x.OutlookCalendarFolder.Id,
                        Color = GetColor(x.OutlookCalendarFolder.Id)
                    }).ToList();

                // No folder selected: fails without recording an Error.
                if (calendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (this.State.EditedTimeline == null)
                {
                    // Created and stored under the names the plug-in registers its factory and
                    // source type with.
                    timeline = (OutlookCalendarTimeline)this._timelineFactory.Create(
                        OutlookCalendarLoaderPlugin.TimelineTypeName,
                        nameof(OutlookCalendarTimeline));
                    timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
                }

                // The timeline's properties are set before the import below, so an edited timeline
                // is already changed even if that import then throws.
                timeline.DisplayName = !String.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["SetOutlookCalendar_Title"];
                // The interval was validated in CanMoveToNextPage, so int.Parse gets a positive
                // integer here.
                timeline.UpdateInterval = TimeSpan.FromSeconds(String.IsNullOrEmpty(this.UpdateInterval) ? 300 : int.Parse(this.UpdateInterval));
                timeline.OutlookCalendars = calendars;
                timeline.UseCategories = UseCategories;
                timeline.SourceAddress = "";

                // Imports events from today's midnight to tomorrow's midnight, applying the
                // configured day-start shift, with groups and activities created for this
                // timeline. The return value is not used; any exception it throws lands in the
                // catch and stops the wizard from advancing.
                OutlookCalendarImporter.GetEvents(
                    calendars,
                    UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    this._globalAppSettings.Snapshot().GetDayStartShiftAsTimeSpan()
                );

                // A new timeline is added to the wizard state; an edited one is updated in place.
                if (this.State.EditedTimeline == null)
                {
                    this.State.AddTimeline(timeline);
                }
                else
                {
                    this.State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                // Stores the exception for the view to display; the method then returns false.
                this.Error = e;
            }

            return false;
        }

        /// <summary>
        /// No further page follows, matching IsLastPage.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Assumes EditedTimeline is a non-null OutlookCalendarTimeline; its only caller invokes it
        /// inside OnViewLoaded's null check.
        /// </summary>
        private bool IsChecked(OutlookCalendarModelItem outlookCalendarModelItem)
        {
            return ((OutlookCalendarTimeline)this.State.EditedTimeline).OutlookCalendars.Any(w =>
                w.OutlookCalendarId == outlookCalendarModelItem.OutlookCalendarFolder.Id);
        }
    }
}
