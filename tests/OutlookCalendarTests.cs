using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

public class OutlookCalendarTests
{
    private readonly TimelineTypeRegistry _timelineTypes = new TimelineTypeRegistry();
    private readonly SourceTypeRegistry _sourceTypes = new SourceTypeRegistry();
    private readonly ObjectBuilder _builder;

    public OutlookCalendarTests()
    {
        _builder = new ObjectBuilder().Add(_timelineTypes).Add(_sourceTypes).Add(Translation.Current)
            .Add(new GlobalAppSettings(Environment.CurrentDirectory, new Dictionary<string, object>())).Add(new PluginContext());
        // The Outlook plugin is built first in every test. This is why it leads the order the
        // registries are checked in below.
        _builder.Build<OutlookCalendarLoaderPlugin>();
    }

    [Fact]
    public void PluginRegistersTheTimelineFactoryAndTheWizard()
    {
        var timeline = _timelineTypes.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, "generic");

        Assert.IsType<OutlookCalendarTimeline>(timeline);
        Assert.True(((OutlookCalendarTimeline)timeline).UseCategories);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(
            _sourceTypes.AddTimelineViewModelFactories[OutlookCalendarLoaderPlugin.SourceTypeName]());
    }

    [Fact]
    public void ExchangeAndGooglePluginsRegisterTheirTypeSourceTypeTimelineAndWizard()
    {
        _builder.Build<ExchangeCalendarLoaderPlugin>();
        _builder.Build<GoogleCalendarLoaderPlugin>();
        var names = new[] { OutlookCalendarLoaderPlugin.TimelineTypeName, ExchangeCalendarLoaderPlugin.TimelineTypeName, GoogleCalendarTimeline.PluginSourceTypeName };

        // Registration order is expected to be kept: Outlook, then Exchange, then Google, as
        // built.
        Assert.Equal(names, _timelineTypes.TimelineTypes.Select(t => t.TypeName));
        Assert.Equal(names, _sourceTypes.SourceTypes.Select(t => t.Name));
        Assert.IsType<ExchangeCalendarTimeline>(_timelineTypes.Create(ExchangeCalendarLoaderPlugin.TimelineTypeName, "generic"));
        Assert.IsType<GoogleCalendarTimeline>(_timelineTypes.Create(GoogleCalendarTimeline.PluginSourceTypeName, "generic"));
        Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(_sourceTypes.AddTimelineViewModelFactories[ExchangeCalendarLoaderPlugin.TimelineTypeName]());
        Assert.IsType<AddGoogleCalendarTimelineViewModel>(_sourceTypes.AddTimelineViewModelFactories[GoogleCalendarTimeline.PluginSourceTypeName]());
    }

    [Fact]
    public void GoogleWizardShowsTheErrorWhenAnEditedTimelinesCalendarsCannotBeLoaded()
    {
        _builder.Build<GoogleCalendarLoaderPlugin>();
        var model = (AddGoogleCalendarTimelineViewModel)_sourceTypes.AddTimelineViewModelFactories[GoogleCalendarTimeline.PluginSourceTypeName]();
        var timeline = (GoogleCalendarTimeline)_timelineTypes.Create(GoogleCalendarTimeline.PluginSourceTypeName, "generic");
        timeline.TimelineKey = Guid.NewGuid().ToString();
        model.State = new TimelineEditorWizardState { EditedTimeline = timeline };

        // Google's sign-in cannot be reached here, so loading the calendar list fails.
        model.OnViewLoaded(false);

        // The error is set after OnViewLoaded returns, so the test polls for up to 10 s.
        Assert.True(SpinWait.SpinUntil(() => model.Error != null, TimeSpan.FromSeconds(10)));
        Assert.False(model.ConnectionSuccessful);
    }

    [Fact]
    public void DayViewLoaderReportsAFailedTimelineWithNullAndTheException()
    {
        var timeline = _timelineTypes.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, "generic");
        Dictionary<Timeline, DayViewLoadResult> results = null;
        Exception error = null;
        using var done = new ManualResetEventSlim();

        // The callback may come on another thread. The event lets the test wait for it for up to
        // 10 s.
        _sourceTypes.DayViewLoaders[OutlookCalendarLoaderPlugin.TimelineTypeName].BeginLoad(
            new Dictionary<Timeline, object> { [timeline] = null }, DateTime.Today, DateTime.Today.AddDays(1),
            (r, e) => { results = r; error = e; done.Set(); });

        Assert.True(done.Wait(TimeSpan.FromSeconds(10)));
        Assert.Null(results[timeline]);
        Assert.NotNull(error);
    }

    [Fact]
    public void GroupsPickTheFirstCategoryOrTheDefault()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Work" }, new Group { DisplayName = "Travel" } };
        // Before any default group is set, even a category that is in the list throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Other calendar" };
        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        // Setting a second default removes the first one from the collection.
        Assert.DoesNotContain(first, groups);
        // Only the first category of a comma-separated list is used.
        Assert.Equal("Travel", groups.GetGroup("Travel, Work").DisplayName);
        Assert.Same(second, groups.GetGroup(""));
        Assert.Same(second, groups.GetGroup(null));
        // Matching is case-sensitive, so "work" falls back to the default, as empty and null do.
        Assert.Same(second, groups.GetGroup("work"));
    }

    [Fact]
    public void OutlookColoursOutsideZeroToTwentyFiveThrow()
    {
        // Outlook colours run 0 to 25, so 26 is the first value out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
