/*
 * Registers the calendar timeline with the host when the plugin is constructed. The timeline type,
 * the timeline and activity factories, the day-view loader, the add-timeline wizard view model,
 * the source type and the activity fetcher are all registered under the same type name.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarLoaderPlugin
    {
        private readonly ITranslator translator;
        private const string pluginName = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// Source and timeline share one name; every registration below is keyed by
        /// TimelineTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext)
        {
            this.translator = translator;
            var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();
            // The display name is translated lazily on each request; multiple instances let
            // several timelines each import their own set of calendars.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(Resources.DEFAULT_OUTLOOK_NAME))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call creates a new timeline whose default display name comes from its timeline
            // type.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, Resources.DEFAULT_OUTLOOK_NAME, t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);
            // GetInstance is passed as a method group, so the view model is resolved when the
            // wizard asks for it, not at registration.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(TimelineTypeName, () => translator.GetTranslation(pluginName), 4)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                    .WithIcon32Path("pack://application:,,,/AddOutlookTimeline;Component/Resources/outlook_32.png")
                    .WithGetDescription(() => translator.GetTranslation("AddOutlookCalendar_SelectCalendarStep_Description"))
            );

            // Built once here and shared by every timeline of this type.
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
        }
    }
}
