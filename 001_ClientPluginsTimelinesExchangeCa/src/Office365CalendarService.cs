using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Reads the signed-in user's calendar from Microsoft Graph with the shared credentials' token.
    /// </summary>
    public class Office365CalendarService
    {
        private const string GraphUrl = "https://graph.microsoft.com/v1.0/me/";
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly Office365Credentials credentials;

        public Office365CalendarService(Office365Credentials credentials)
        {
            this.credentials = credentials;
        }

        /// <summary>
        /// The events between the two dates, of the calendar with the given id or, when null, of
        /// the default calendar.
        /// </summary>
        public async Task<JsonElement> GetCalendarItems(DateTime from, DateTime to, string calendarId)
        {
            var calendar = calendarId == null ? "calendar" : "calendars/" + Uri.EscapeDataString(calendarId);
            var request = new HttpRequestMessage(HttpMethod.Get,
                $"{GraphUrl}{calendar}/calendarView?startDateTime={Format(from)}&endDateTime={Format(to)}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.AccessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return document.RootElement.GetProperty("value").Clone();
        }

        private static string Format(DateTime value) =>
            Uri.EscapeDataString(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
    }
}
