using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Registers the Exchange calendar timeline type, its factory, the wizard's view model factory
    /// and the source type that offers the wizard. One credentials object is shared by the sign-in,
    /// the calendar service and every wizard page.
    /// </summary>
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings, PluginContext pluginContext)
        {
            // The authentication, the calendar service and every wizard page get this one
            // instance, so all of them work with the same credentials.
            var credentials = new Office365Credentials();
            var authentication = new Office365Authentication(credentials);
            var calendarService = new Office365CalendarService(credentials);
            // Multiple instances are allowed, so more than one Exchange calendar timeline can be
            // added.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation("ExchangeCalenderTimeline"))
                .WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call makes a new timeline, whose display name comes from the type's default.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, TimelineTypeName, "ExchangeCalendar", t => t.TimelineType.GetDefaultDisplayName()));
            // Each wizard gets a new view model over the shared credentials, authentication and
            // service. IPE is resolved anew on every call.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => new AddExchangeCalendarSourceTimelineViewModel(
                timelineFactory, timelineEntityFactory, credentials, authentication, calendarService, serviceLocator.GetInstance<IPE>(), globalAppSettings));
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(TimelineTypeName, () => translator.GetTranslation("ExchangeCalenderTimeline"), 5)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline));
        }
    }
}
