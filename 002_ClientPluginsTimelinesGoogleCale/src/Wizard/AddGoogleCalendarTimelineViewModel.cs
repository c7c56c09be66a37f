/*
 * Drives a one-page wizard step that adds or edits a Google Calendar timeline: the user signs in,
 * checks calendars from a list fetched for an owner id, and the page saves that choice into the
 * wizard state. For a new timeline the owner id is a GUID made once per view model, used for the
 * credential request, the list lookup and the new timeline's TimelineKey. For an edited timeline,
 * the saved TimelineKey is used instead and sign-in is disabled. The authorize command runs
 * sign-in and then loads the list, and CanMoveToNextPage builds or updates the timeline on the UI
 * dispatcher. The cancellation source exists only while sign-in runs, which is what lets OnCancel
 * abort it.
 */
using System;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
  public class AddGoogleCalendarTimelineViewModel :
    WizardModel<TimelineEditorWizardState>
  {
    private readonly string googleAuthorizationId = Guid.NewGuid().ToString();
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendar;
    private DelegateCommand authorizeCommand;
    private string title;
    private bool connectionStatusVisible;
    private Exception error;
    private UserCredential credential;
    private GoogleCalendarListItem[] calendarList;
    private bool calendarListVisible;
    /// <summary>
    /// Non-null only while the credential request is awaited; OnCancel checks it to decide whether
    /// there is anything to abort.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource;

    public DelegateCommand AuthorizeCommand
    {
      get => this.authorizeCommand;
      private set => this.authorizeCommand = value;
    }

    public string Title
    {
      get => this.title;
      set
      {
        if (this.title == value)
          return;
        this.title = value;
        this.OnPropertyChanged(nameof (Title));
      }
    }

    public bool ConnectionStatusVisible
    {
      get => this.connectionStatusVisible;
      set
      {
        if (this.connectionStatusVisible == value)
          return;
        this.connectionStatusVisible = value;
        this.OnPropertyChanged(nameof (ConnectionStatusVisible));
        // Also raises ConnectionStatusVisibility, so bindings on that name refresh together with
        // this flag.
        this.OnPropertyChanged("ConnectionStatusVisibility");
      }
    }

    public Exception Error
    {
      get => this.error;
      set
      {
        if (this.error == value)
          return;
        this.error = value;
        // Each assignment of a different value, null included, calls ViewHelper.ShowError before
        // notifying; GetCredentials resets the backing field directly, so its reset makes no
        // ShowError call.
        ViewHelper.ShowError(this.WindowHost, this.error);
        this.OnPropertyChanged(nameof (Error));
      }
    }

    public GoogleCalendarListItem[] CalendarList
    {
      get => this.calendarList;
      set
      {
        if (this.calendarList == value)
          return;
        this.calendarList = value;
        this.OnPropertyChanged(nameof (CalendarList));
      }
    }

    public bool CalendarListVisible
    {
      get => this.calendarListVisible;
      set
      {
        if (this.calendarListVisible == value)
          return;
        this.calendarListVisible = value;
        this.OnPropertyChanged(nameof (CalendarListVisible));
      }
    }

    public bool ConnectionSuccessful
    {
      get
      {
        // Needs something to connect with, an edited timeline or a fetched credential, and no
        // recorded error; e.g. a new timeline with a credential but a failed list load gives
        // false.
        if (this.State.EditedTimeline != null || this.credential != null)
          return this.Error == null;
        return false;
      }
    }

    public AddGoogleCalendarTimelineViewModel(
      ITimelineFactory timelineFactory,
      GoogleCalendarService googleCalendarService)
    {
      this.timelineFactory = timelineFactory;
      this.googleCalendar = googleCalendarService;
      this.Name = Translation.Current["GoogleCalendarName"];
      this.Title = Translation.Current["GoogleCalendarName"];
      this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
      this.AuthorizeCommand = new DelegateCommand(async () => await this.GetCredentials());
    }

    public override async void OnViewLoaded(bool isReloaded)
    {
      base.OnViewLoaded(isReloaded);
      if (this.State.EditedTimeline != null)
      {
        this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["GoogleCalendarName"] : this.State.EditedTimeline.DisplayName;
        // An edited timeline already has stored credentials under its TimelineKey, so the list is
        // loaded directly and signing in again is disabled. Nothing awaits this method, so a
        // failure is shown through Error, as in GetCredentials.
        try
        {
          await this.GetCalendarList();
        }
        catch (Exception ex)
        {
          this.Error = ex;
        }
        this.AuthorizeCommand.CanExecute = false;
      }
      else
        this.AuthorizeCommand.CanExecute = true;
    }

    private async Task GetCredentials()
    {
      this.IsRefreshing = true;
      this.ShowCancelButton = true;
      // A new attempt starts without the error of the last one.
      this.error = null;
      this.OnPropertyChanged("Error");
      try
      {
        // A fresh source for each attempt; the finally block drops it, so OnCancel does nothing
        // once sign-in has ended.
        this.cancellationTokenSource = new CancellationTokenSource();
        await this.GetCredentialsInternalAsync(this.googleAuthorizationId, this.cancellationTokenSource.Token);
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        // Clears any credential kept from an earlier attempt, so ConnectionSuccessful and the save
        // step treat the page as not signed in.
        this.credential = null;
        this.Error = ex;
      }
      finally
      {
        this.ShowCancelButton = false;
        this.IsRefreshing = false;
        this.cancellationTokenSource = null;
      }
      try
      {
        // The list is fetched whatever the sign-in outcome, a cancel included, and a failure here
        // is reported through Error.
        await this.GetCalendarList();
      }
      catch (Exception ex)
      {
        this.Error = ex;
      }
      // Raised by hand because ConnectionSuccessful is computed from credential and Error and has
      // no setter of its own.
      this.OnPropertyChanged("ConnectionSuccessful");
      this.ConnectionStatusVisible = true;
    }

    private async Task GetCalendarList()
    {
      string ownerId;
      GoogleCalendarTimeline editedTimeline = (GoogleCalendarTimeline) this.State.EditedTimeline;
      if (editedTimeline == null)
      {
        ownerId = this.googleAuthorizationId;
      }
      else
      {
        ownerId = editedTimeline.TimelineKey;
      }
      this.CalendarList = await this.googleCalendar.GetCalendarList(ownerId);
      // Pre-checks the items whose Id is in the saved CalendarsToShow. Saved ids missing from the
      // fetched list are dropped on the next save, since it rebuilds CalendarsToShow from checked
      // items only.
      if (editedTimeline != null && editedTimeline.CalendarsToShow != null)
        this.CalendarList.Each(c =>
        {
          if (!editedTimeline.CalendarsToShow.Contains(c.Id))
            return;
          c.IsChecked = true;
        });
      this.CalendarListVisible = true;
    }

    private async Task<bool> GetCredentialsInternalAsync(
      string googleAuthorizationId,
      CancellationToken cancellationToken)
    {
      this.credential = await this.googleCalendar.GetCredentialsAsync(googleAuthorizationId, cancellationToken);
      return this.credential != null;
    }

    /// <summary>
    /// Starts a pool task that at once marshals the save step back to the UI dispatcher, because
    /// that step sets bound properties; its result says whether the wizard may finish.
    /// </summary>
    public override async Task<bool> CanMoveToNextPage() => await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(this.UpdateEditedTimelineAndValidateUiInput));

    private bool UpdateEditedTimelineAndValidateUiInput()
    {
      // Hidden first so an earlier status does not linger; it is shown again only on the
      // no-calendar error.
      this.ConnectionStatusVisible = false;
      GoogleCalendarTimeline editedTimeline;
      if (this.State.EditedTimeline == null)
      {
        // A new timeline cannot be built before a credential was fetched, so finishing is refused.
        if (this.credential == null)
          return false;
        editedTimeline = (GoogleCalendarTimeline) this.timelineFactory.Create(GoogleCalendarTimeline.PluginSourceTypeName, "GoogleCalendar");
        // Stored under the same GUID the credentials were requested with, so later list loads for
        // this timeline use that key.
        editedTimeline.TimelineKey = this.googleAuthorizationId;
        editedTimeline.SourceAddress = "";
        editedTimeline.SourceTypeName = GoogleCalendarTimeline.PluginSourceTypeName;
      }
      else
        editedTimeline = (GoogleCalendarTimeline) this.State.EditedTimeline;
      editedTimeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["GoogleCalendarName"];
      // The refresh interval is fixed at ten minutes for both new and edited timelines.
      editedTimeline.UpdateInterval = TimeSpan.FromMinutes(10.0);
      // A null list, as after a failed load, counts as no calendars checked.
      GoogleCalendarListItem[] checkedCalendars = (this.CalendarList ?? Enumerable.Empty<GoogleCalendarListItem>()).Where(x => x.IsChecked).ToArray();
      // At least one calendar must be checked; otherwise the error is shown, the status is made
      // visible, and the state gets no added or updated timeline.
      if (!checkedCalendars.Any())
      {
        this.Error = new ArgumentException("Service account email was not registered to calendars.<br>[Example]<br>  service-account@example.com");
        this.ConnectionStatusVisible = true;
        return false;
      }
      editedTimeline.CalendarsToShow = checkedCalendars.Select(x => x.Id).ToArray();
      // EditedTimeline is still the original here: null means the newly built timeline is added,
      // otherwise the same edited object is passed to UpdateTimeline.
      if (this.State.EditedTimeline == null)
        this.State.AddTimeline(editedTimeline);
      else
        this.State.UpdateTimeline(editedTimeline);
      return true;
    }

    /// <summary>
    /// This is the only and last page, so there is no next one.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
      if (this.cancellationTokenSource == null)
        return;
      // Cancels the token passed to the credential request, then asks to close with a Cancel
      // result; GetCredentials ignores an OperationCanceledException.
      this.cancellationTokenSource.Cancel();
      this.OnCloseRequested(MessageButtons.Cancel);
    }
  }
}
