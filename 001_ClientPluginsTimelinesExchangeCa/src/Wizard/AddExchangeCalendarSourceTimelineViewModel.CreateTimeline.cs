using System;
using System.Linq;
using Finkit.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineViewModel
	{
		/// <summary>
		/// Creates the timeline, or takes the edited one, sets it from the page and the signed-in
		/// credentials and adds or updates it in State. False, with Error set, when it cannot.
		/// </summary>
		private bool CreateTimeline()
		{
			try
			{
				if (credentials.AccessToken == null)
				{
					throw new InvalidOperationException("Sign in to Office 365 before the timeline is created.");
				}

				var timeline = State.EditedTimeline == null
					? (ExchangeCalendarTimeline) timelineFactory.Create(ExchangeCalendarLoaderPlugin.TimelineTypeName, nameof(ExchangeCalendarTimeline))
					: (ExchangeCalendarTimeline) State.EditedTimeline;
				timeline.SourceTypeName = ExchangeCalendarLoaderPlugin.TimelineTypeName;
				timeline.SourceAddress = "";
				timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["NewTimeline.Default"];
				// The interval is entered in seconds.
				timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
				timeline.Color = GetColor();
				timeline.AccessToken = credentials.AccessToken;
				timeline.ValidUntilUtc = credentials.ValidUntil.ToString("o");
				timeline.SerializedTokenCache = credentials.SerializedTokenCache?.Select(value => (int) value).ToArray();
				timeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}
				return true;
			}
			catch (Exception e)
			{
				Error = e;
				return false;
			}
		}
	}
}
