/*
 * Holds the current Office 365 sign-in state that Office365Authentication reads and updates: token
 * expiry, access token, account name, and serialized token cache with its format name. Values
 * arrive either from an MSAL authentication result or from fields stored on an
 * ExchangeCalendarTimeline. All setters are private, so only the constructors and the two Set
 * methods write them.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        private System.DateTimeOffset _validUntil;
        private string _accessToken;
        private string _email;
        private byte[] _serializedTokenCache;
        private string _serializedTokenCacheFormat;
        internal System.DateTimeOffset ValidUntil
        {
            get => _validUntil;
            private set => _validUntil = value;
        }
        internal string AccessToken
        {
            get => _accessToken;
            private set => _accessToken = value;
        }
        internal string Email
        {
            get => _email;
            private set => _email = value;
        }
        internal byte[] SerializedTokenCache
        {
            get => _serializedTokenCache;
            private set => _serializedTokenCache = value;
        }
        internal string SerializedTokenCacheFormat
        {
            get => _serializedTokenCacheFormat;
            private set => _serializedTokenCacheFormat = value;
        }
        /// <summary>
        /// The cache format is not set here and stays null.
        /// </summary>
        public Office365Credentials(System.DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntil = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // Normalises the offset to zero, e.g. an expiry of 10:00+02:00 is stored as
            // 08:00+00:00.
            ValidUntil = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            // The signed-in account's user name is what gets stored as the email.
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // The stored string must be a DateTimeOffset text, e.g.
                // "2020-01-01T08:00:00+00:00".
                ValidUntil = System.DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // An unparsable value becomes the earliest representable instant.
                ValidUntil = System.DateTimeOffset.MinValue;
            }
            // Email is not restored from the timeline and keeps whatever value it had before.
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache bytes, and a new array
            // replaces the previous one.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(value => (byte) value).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
