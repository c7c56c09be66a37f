using System;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Timelines;
using Xunit;

public class ExchangeCalendarTests
{
    private static ExchangeCalendarTimeline CreateTimeline(string validUntilUtc) =>
        new ExchangeCalendarTimeline(new TimelineType(null, "type", () => "Exchange"), "type", "generic", t => "Exchange")
        {
            AccessToken = "token",
            ValidUntilUtc = validUntilUtc,
            SerializedTokenCache = new[] { 1, 2, 255 },
            SerializedTokenCacheFormat = "MsalV3"
        };

    [Fact]
    public void CredentialsAreRestoredFromATimeline()
    {
        var credentials = new Office365Credentials();

        credentials.SetGlobalCredentialsFromTimelineOptions(CreateTimeline("2026-12-14T10:00:00.0000000+00:00"));

        Assert.Equal("token", credentials.AccessToken);
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.Zero), credentials.ValidUntil);
        Assert.Equal(new byte[] { 1, 2, 255 }, credentials.SerializedTokenCache);
        Assert.Equal("MsalV3", credentials.SerializedTokenCacheFormat);

        // A value that cannot be parsed resets ValidUntil to MinValue rather than throwing or
        // keeping the earlier date.
        credentials.SetGlobalCredentialsFromTimelineOptions(CreateTimeline("not a date"));
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntil);
    }
}
