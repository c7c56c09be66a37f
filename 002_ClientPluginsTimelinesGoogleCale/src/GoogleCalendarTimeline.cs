using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// Keeps the owner id of its stored Google credential and the ids of the calendars it shows in
  /// the timeline's properties.
  /// </summary>
  public class GoogleCalendarTimeline : Timeline
  {
    public const string PluginSourceTypeName = "ManicTime/GoogleCalendar";

    public string TimelineKey
    {
      get => this.GetPropertyValueOrDefault<string>(nameof (TimelineKey));
      set => this.Properties[nameof (TimelineKey)] = value;
    }

    public string[] CalendarsToShow
    {
      get => this.GetPropertyValueOrDefault<string[]>(nameof (CalendarsToShow));
      set => this.Properties[nameof (CalendarsToShow)] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
  }
}
