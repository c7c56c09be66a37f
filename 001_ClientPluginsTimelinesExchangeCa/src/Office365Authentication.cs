/*
 * Gets an access token for the user.read scope through MSAL and hands it, with the serialized
 * token cache, to a shared Office365Credentials object. RefreshTokenSilentlyAsync reloads the
 * cache bytes held by the credentials and restores them through the before-access callback. It
 * then tries a silent acquisition for the first cached account. It falls back to interactive
 * sign-in when no cache is stored or MSAL requires the user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        private readonly Office365Credentials credentials;
        /// <summary>
        /// Shared by the callbacks and both flows: it is filled from the credentials before a
        /// silent refresh and overwritten by AfterTokenCacheAccess whenever the cache changes.
        /// </summary>
        private byte[] serializedTokenCache;
        private const string MsalV3Format = "MsalV3";
        public Office365Authentication(Office365Credentials globalCredentials)
        {
            credentials = globalCredentials;
        }
        public async Task AuthenticateAsync()
        {
            var publicClientApplication = PublicClientApplicationBuilder.Create("YOUR_CLIENT_ID")
                .WithRedirectUri("http://localhost")
                .Build();
            // Only the after-access hook is set here, so no stored bytes are loaded and
            // serializedTokenCache keeps its earlier value unless this sign-in changes the cache.
            publicClientApplication.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
            AuthenticationResult authenticationResult = await publicClientApplication
                .AcquireTokenInteractive(new[] {"user.read"}).ExecuteAsync();
            credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, MsalV3Format);
        }
        public async Task RefreshTokenSilentlyAsync()
        {
            try
            {
                serializedTokenCache = credentials.SerializedTokenCache;
                if (serializedTokenCache == null)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }
                var publicClientApplication = PublicClientApplicationBuilder.Create("YOUR_CLIENT_ID")
                    .WithRedirectUri("http://localhost")
                    .Build();
                // Registered before GetAccountsAsync so that the account lookup already sees the
                // restored cache.
                publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeTokenCacheAccess);
                var accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
                // Registered after the account lookup, so only the silent acquisition can
                // overwrite serializedTokenCache with fresh bytes.
                publicClientApplication.UserTokenCache.SetAfterAccess(AfterTokenCacheAccess);
                AuthenticationResult authenticationResult = await publicClientApplication
                    .AcquireTokenSilent(new[] {"user.read"}, accounts.FirstOrDefault()).ExecuteAsync();
                credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, MsalV3Format);
            }
            catch (Exception ex)
            {
                // A required user interaction, such as an expired refresh token, restarts the
                // interactive flow; any other error is only logged and not rethrown, leaving the
                // credentials unchanged.
                if (ex is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }
        private void BeforeTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            if (serializedTokenCache != null)
            {
                try
                {
                    // Passing false keeps existing cache entries; if the bytes are not in MSAL v3
                    // form, the ADAL v3 form is tried next, and a failure of either is logged
                    // rather than thrown.
                    args.TokenCache.DeserializeMsalV3(serializedTokenCache, false);
                }
                catch (Exception msalException)
                {
                    ApplicationLog.WriteError(msalException);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(serializedTokenCache);
                    }
                    catch (Exception adalException)
                    {
                        ApplicationLog.WriteError(adalException);
                    }
                }
            }
        }
        private void AfterTokenCacheAccess(TokenCacheNotificationArgs args)
        {
            // Unchanged accesses keep the previous bytes instead of reserializing.
            if (args.HasStateChanged)
            {
                serializedTokenCache = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
