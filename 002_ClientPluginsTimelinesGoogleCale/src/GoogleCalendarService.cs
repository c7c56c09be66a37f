using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  /// <summary>
  /// Signs in to Google and reads the account's calendar list. Credentials are kept by owner id;
  /// the sign-in stores its tokens under that id too, so a later session gets them back without
  /// asking again.
  /// </summary>
  public class GoogleCalendarService
  {
    private const string CalendarListUrl = "https://www.googleapis.com/calendar/v3/users/me/calendarList";
    /// <summary>
    /// Shared by all instances and all owners. The bearer token goes on each request, not on the
    /// client's default headers.
    /// </summary>
    private static readonly HttpClient HttpClient = new HttpClient();
    private static readonly ClientSecrets Secrets = new ClientSecrets { ClientId = "YOUR_CLIENT_ID", ClientSecret = "YOUR_CLIENT_SECRET" };
    private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };
    /// <summary>
    /// Thread-safe map of credentials by owner id.
    /// </summary>
    private readonly ConcurrentDictionary<string, UserCredential> credentials = new ConcurrentDictionary<string, UserCredential>();

    public async Task<UserCredential> GetCredentialsAsync(string ownerId, CancellationToken cancellationToken)
    {
      var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, Scopes, ownerId, cancellationToken).ConfigureAwait(false);
      // Replaces any credential kept for this owner.
      this.credentials[ownerId] = credential;
      return credential;
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string ownerId)
    {
      // Reuses the kept credential. Otherwise it signs in with no way to cancel the wait for the
      // user.
      var credential = this.credentials.TryGetValue(ownerId, out var kept)
        ? kept
        : await this.GetCredentialsAsync(ownerId, CancellationToken.None).ConfigureAwait(false);
      var request = new HttpRequestMessage(HttpMethod.Get, CalendarListUrl);
      // The library refreshes an expired access token here, before the request is sent.
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await credential.GetAccessTokenForRequestAsync().ConfigureAwait(false));
      using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
      // A non-success status throws HttpRequestException.
      response.EnsureSuccessStatusCode();
      using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
      // Throws KeyNotFoundException when items, id or summary is missing from the response.
      return document.RootElement.GetProperty("items").EnumerateArray()
        .Select(item => new GoogleCalendarListItem
        {
          Id = item.GetProperty("id").GetString(),
          Name = item.GetProperty("summary").GetString()
        })
        .ToArray();
    }
  }
}
