/*
 * Drives the wizard page that sets up an Exchange calendar timeline. The user's title and update
 * interval are held as bound properties. Connection is tested by silently refreshing the Office
 * 365 token and fetching today's calendar items. TestConnection updates Error,
 * ConnectionStatusVisible and IsAuthSuccess, which the view shows. Moving forward normalizes the
 * interval and calls CreateTimeline, and the connection status is shown when that returns false.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
	public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly Office365Authentication authentication;
		private readonly Office365Credentials credentials;
		private readonly Office365CalendarService office365Calendar;
		private readonly IPE ipe;
		private readonly GlobalAppSettings globalAppSettings;
		private DelegateCommand testConnectionCommand;

		public DelegateCommand TestConnectionCommand
		{
			get => testConnectionCommand;
			set => testConnectionCommand = value;
		}

		/// <summary>
		/// Kept as text for binding; CanMoveToNextPage resets it to "60" when it is empty or not an
		/// integer.
		/// </summary>
		private string updateInterval;

		public string UpdateInterval
		{
			get => updateInterval;
			set
			{
				// Equal values return early, so no redundant PropertyChanged is raised.
				if (updateInterval == value)
				{
					return;
				}
				updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		private string title;

		public string Title
		{
			get => title;
			set
			{
				if (title == value)
				{
					return;
				}
				title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		private bool connectionStatusVisible;

		public bool ConnectionStatusVisible
		{
			get => connectionStatusVisible;
			set
			{
				if (connectionStatusVisible == value)
				{
					return;
				}
				connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		private bool isAuthSuccess;

		public bool IsAuthSuccess
		{
			get => isAuthSuccess;
			set
			{
				if (isAuthSuccess == value)
				{
					return;
				}
				isAuthSuccess = value;
				OnPropertyChanged(nameof(IsAuthSuccess));
			}
		}
		private Exception error;

		public Exception Error
		{
			get => error;
			set
			{
				if (error == value)
				{
					return;
				}
				error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory,
			ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
			Office365Authentication authentication, Office365CalendarService office365CalendarService, IPE ipe,
			GlobalAppSettings globalAppSettings)
		{
			this.timelineFactory = timelineFactory;
			this.timelineEntityFactory = timelineEntityFactory;
			this.credentials = credentials;
			this.authentication = authentication;
			office365Calendar = office365CalendarService;
			this.ipe = ipe;
			this.globalAppSettings = globalAppSettings;
			Name = Finkit.ManicTime.Common.Localization.Translation.Current["ExchangeCalenderTimeline"];
			Title = Finkit.ManicTime.Common.Localization.Translation.Current["ExchangeCalenderTimeline"];
			UpdateInterval = "60";
			HelpTopic = WebTopics.HelpAddExchangeTimeline;
			IsAuthSuccess = false;
			// The test button is always enabled.
			TestConnectionCommand = new DelegateCommand(TestConnection) {CanExecute = true};
			// The connection is tested automatically only when a serialized token cache already
			// exists; otherwise it waits for the user to run the command.
			if (this.credentials.SerializedTokenCache != null)
			{
				TestConnection();
			}
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);
			if (State.EditedTimeline != null)
			{
				Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? State.EditedTimeline.DisplayName
					: Finkit.ManicTime.Common.Localization.Translation.Current["NewTimeline.Default"];
				// Seconds come from the TimeSpan, e.g. one hour gives "3600"; a fractional value
				// such as 90.5 fails the later integer parse and is reset to 60.
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
				// The cast throws InvalidCastException if the edited timeline is another timeline
				// type.
				var timeline = (ExchangeCalendarTimeline) State.EditedTimeline;
				if (timeline.AccessToken != null)
				{
					// The timeline's stored tokens are copied into the shared credentials, so
					// later tests use that timeline's account.
					credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
				}
			}
		}
		
		/// <summary>
		/// Every exception is caught inside, since an async void method has no caller to observe
		/// failures.
		/// </summary>
		private async void TestConnection()
		{
			Error = null;
			ConnectionStatusVisible = false;
			try
			{
				// After ConfigureAwait(false), the property updates below may run off the UI
				// thread.
				await authentication.RefreshTokenSilentlyAsync().ConfigureAwait(false);
				// Both bounds are today's midnight; the result is discarded and only success
				// matters.
				await office365Calendar.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);
				IsAuthSuccess = true;
			}
			catch (Exception e)
			{
				Error = e;
				ConnectionStatusVisible = true;
				IsAuthSuccess = false;
				ApplicationLog.WriteError(e);
			}
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Task.Run with Dispatcher.Invoke returns a Task while running validation and
			// CreateTimeline on the UI thread.
			return Task.Run(() => { return Application.Current.Dispatcher.Invoke(() =>
			{
				// For example, "" or "abc" becomes "60", while "120" is kept.
				if (string.IsNullOrEmpty(UpdateInterval))
				{
					UpdateInterval = "60";
				}
				else if(!int.TryParse(UpdateInterval, out var _))
				{
					UpdateInterval = "60";
				}
				if (CreateTimeline())
				{
					return true;
				}
				ConnectionStatusVisible = true;
				return false;
			}); });
		}

		private int GetColor()
		{
			// An edited timeline keeps its color; a new one gets a fixed RGB default.
			return State.EditedTimeline != null
				? ((ExchangeCalendarTimeline) State.EditedTimeline).Color
				: ColorHelper.RgbValuesToColor(0xF4, 0x8D, 0x4C);
		}

		/// <summary>
		/// Returning null, together with IsLastPage, ends the wizard after this page.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// We don't have more pages
			return null;
		}

		public override bool IsLastPage => true;
	}
}
