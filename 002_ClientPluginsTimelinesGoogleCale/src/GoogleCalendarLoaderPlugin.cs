using Finkit.ManicTime.Client.Views.WizardFramework;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// Registers the Google calendar timeline type, its factory, the wizard's view model factory and
  /// the source type that offers the wizard;
  /// every wizard page shares one calendar service, and so its signed-in credentials.
  /// </summary>
  [Plugin]
  public class GoogleCalendarLoaderPlugin
  {
    public GoogleCalendarLoaderPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry,
      ITimelineFactory timelineFactory, PluginContext pluginContext)
    {
      var googleCalendarService = new GoogleCalendarService();
      var timelineType = new TimelineType(pluginContext.Spec, GoogleCalendarTimeline.PluginSourceTypeName, () => translator.GetTranslation("GoogleCalendarName"))
        .WithAllowMultipleInstances(true);
      timelineTypeRegistry.RegisterTimeline(timelineType);
      timelineTypeRegistry.RegisterTimelineFactory(GoogleCalendarTimeline.PluginSourceTypeName,
        () => new GoogleCalendarTimeline(timelineType, GoogleCalendarTimeline.PluginSourceTypeName, "GoogleCalendar", t => t.TimelineType.GetDefaultDisplayName()));
      sourceTypeRegistry.RegisterAddTimelineViewModelFactory(GoogleCalendarTimeline.PluginSourceTypeName,
        () => new AddGoogleCalendarTimelineViewModel(timelineFactory, googleCalendarService));
      sourceTypeRegistry.RegisterSourceType(
        new SourceType(GoogleCalendarTimeline.PluginSourceTypeName, () => translator.GetTranslation("GoogleCalendarName"), 6)
          .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
    }
  }
}
