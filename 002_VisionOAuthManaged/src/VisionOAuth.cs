/*
 * Wraps ADAL sign-in for a caller that wants a synchronous answer. The constructor binds an
 * AuthenticationContext to a file-backed token cache. Authenticate tries a silent token first and
 * falls back to an interactive prompt, then fills an AuthResult with the token, refresh token,
 * names and Graph immutableId. The async helpers throw VisionOAuthException to carry a network or
 * cancel status, and Authenticate copies that status onto the result. ClientId is process-wide,
 * and both token requests pass it, so it needs setting before Authenticate runs.
 */
namespace VisionOAuthManaged
{
    using System;
    using System.Runtime.Serialization;
    using System.Security.Authentication;
    using Microsoft.IdentityModel.Clients.ActiveDirectory;
    using VisionLoggerManaged;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    /// <summary>
    /// OAuthStatus starts as eUnknown, the enum's zero value, until Authenticate sets it.
    /// </summary>
    public class AuthResult
    {
        public string AccessToken
        {
            get;
            set;
        }

        public DateTimeOffset ExpiresOn
        {
            get;
            set;
        }

        public string UserId
        {
            get;
            set;
        }

        public string Email
        {
            get;
            set;
        }

        public string RefreshToken
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public OAuthResultStatus OAuthStatus
        {
            get;
            set;
        }
    }

    /// <summary>
    /// eUnknown is the first member, so it is the default for a new AuthResult and the status every
    /// VisionOAuthException constructor sets.
    /// </summary>
    public enum OAuthResultStatus
    {
        eUnknown,
        eSuccess,
        eNetworkError,
        eUserCanceled
    }

    /// <summary>
    /// Each constructor sets eUnknown, so throwers set the real status with an object initializer,
    /// which runs after the constructor.
    /// </summary>
    public class VisionOAuthException : Exception
    {
        public VisionOAuthException()
        {
            OAuthStatus = OAuthResultStatus.eUnknown;
        }

        public VisionOAuthException(string message) : base(message)
        {
            OAuthStatus = OAuthResultStatus.eUnknown;
        }

        public VisionOAuthException(string message, Exception inner) : base(message, inner)
        {
            OAuthStatus = OAuthResultStatus.eUnknown;
        }

        protected VisionOAuthException(
                SerializationInfo info,
                StreamingContext context) : base(info, context)
        {
            OAuthStatus = OAuthResultStatus.eUnknown;
        }

        public OAuthResultStatus OAuthStatus { get; set; }
    }

    public class VisionOAuth
    {
        /// <summary>
        /// Stays null if the constructor's try fails; the token helpers then catch and log the
        /// resulting error and return null.
        /// </summary>
        AuthenticationContext AuthContext;

        static readonly object ClientIdLock = new object();

        static string clientId;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        #region Public Methods

        /// <summary>
        /// Acts as set-once: the first assignment made while the value is empty wins, and later
        /// ones are silently ignored. Assigning null or empty leaves it open to a later set. The
        /// unlocked check is a fast path; the recheck under the lock stops two racing setters from
        /// both writing.
        /// </summary>
        public static string ClientId
        {
            get {
                lock (ClientIdLock)
                {
                    return clientId;
                }
            }
            set {
                if (!String.IsNullOrEmpty(clientId))
                {
                    return;
                }

                lock (ClientIdLock)
                {
                    if (String.IsNullOrEmpty(clientId))
                    {
                        clientId = value;
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty path makes FileCache log a warning and register no file hooks, so the
        /// context still builds but tokens are not persisted.
        /// </summary>
        public VisionOAuth(string strFileCachePath)
        {
            try
            { 
                var cache = new FileCache(strFileCachePath);
                AuthContext = new AuthenticationContext(Settings.Authority, cache);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }

        /// <summary>
        /// Get the AuthenticationResult
        /// </summary>
        public AuthResult Authenticate()
        {
            var oauthResult = new AuthResult();
            AuthenticationResult result = null;

            // The task starts before the try, but its exceptions only surface at Wait, wrapped in
            // AggregateException.
            var ret = AuthenticateAsync();

            try
            {
                ret.Wait();
                result = ret.Result;
            }
            catch (AggregateException ae)
            {
                // Each VisionOAuthException copies its status onto the result, so with several the
                // last one wins. Other exceptions are only logged and leave eUnknown.
                foreach (var e in ae.InnerExceptions)
                {
                    if (e is VisionOAuthException)
                    {
                        var ex = (VisionOAuthException)e;
                        oauthResult.OAuthStatus = ex.OAuthStatus;
                    }
                    else
                    {
                        Logger.LogMessage(Logger.LogLevel.Error, e.Message);
                     }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            if (result != null)
            {
                oauthResult.AccessToken = result.AccessToken;
                oauthResult.ExpiresOn = result.ExpiresOn;
                // Looked up from the cache by the user's unique ID; a missing entry gives null
                // rather than an error.
                oauthResult.RefreshToken = GetRefreshToken(result.UserInfo.UniqueId);
                oauthResult.OAuthStatus = OAuthResultStatus.eSuccess;

                oauthResult.Email = result.UserInfo.DisplayableId;
                // DisplayName starts null, and appending to a null string yields just the appended
                // text. Given name X with family name Y gives "X Y"; a given name alone leaves "X
                // " with a trailing space.
                if (!String.IsNullOrEmpty(result.UserInfo.GivenName))
                {
                    oauthResult.DisplayName += result.UserInfo.GivenName;
                    oauthResult.DisplayName += " ";
                }
                if (!String.IsNullOrEmpty(result.UserInfo.FamilyName))
                {
                    oauthResult.DisplayName += result.UserInfo.FamilyName;
                }
            }

            // Get user ID
            string userId = ADSearcher.GetUserImmutableId(oauthResult.AccessToken);
            // The lookup runs whether or not sign-in succeeded; ADSearcher logs any failure and
            // returns null, which then becomes UserId.
            oauthResult.UserId = userId;

            return oauthResult;
        }

        public void SignOut()
        {
            // With a FileCache this also deletes the cache file.
            AuthContext.TokenCache.Clear();

            ClearCookies();
        }

        #endregion

        #region Helpers
        /// <summary>
        /// Gets a valid user's token.
        /// This method uses the cache and silently renews the token if expired.
        /// If no user is signed-in or if the refresh token is expired the user will be prompted to sign-in.
        /// </summary>
        public async Task<AuthenticationResult> AuthenticateAsync()
        {
            // A null from the silent attempt, such as after user_interaction_required, triggers
            // the prompt. A thrown VisionOAuthException faults the task and skips the prompt.
            AuthenticationResult result = await GetCachedTokenAsync();
            result = result ?? await GetTokenAsync();
            return result;
        }

        async Task<AuthenticationResult> GetCachedTokenAsync()
        {
            AuthenticationResult result = null;
            try
            {
                // PromptBehavior.Never forbids any UI, so this succeeds only from the cache or a
                // silent refresh.
                result = await AuthContext.AcquireTokenAsync(Settings.GraphResourceId, ClientId, new Uri(Settings.RedirectUri), new PlatformParameters(PromptBehavior.Never));
            }
            catch (AdalException ex)
            {
                //no user logged in - this exception is expected
                if (ex.ErrorCode == "user_interaction_required")
                {
                    Logger.LogMessage(Logger.LogLevel.Error, ex.Message);
                }
                //user likely doesn't have network connectivity
                else if (ex.ErrorCode == "network_not_available")
                {
                    throw new VisionOAuthException(ex.Message, ex) { OAuthStatus = OAuthResultStatus.eNetworkError };
                }
                else
                {
                    Logger.LogException(ex);
                }
            }
            catch (System.Net.Http.HttpRequestException hre)
            {
                Logger.LogMessage(Logger.LogLevel.Error, hre.Message);
                // Only a WebException cause counts as a network failure; other HTTP errors fall
                // through to a null result and so to the interactive prompt.
                if (hre.InnerException is System.Net.WebException)
                {
                    throw new VisionOAuthException(hre.Message, hre) { OAuthStatus = OAuthResultStatus.eNetworkError };
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return result;
        }

        async Task<AuthenticationResult> GetTokenAsync()
        {
            AuthenticationResult result = null;
            
            try
            {
                // Always shows the sign-in dialog even when cached credentials exist.
                result = await AuthContext.AcquireTokenAsync(Settings.GraphResourceId, ClientId, new Uri(Settings.RedirectUri), new PlatformParameters(PromptBehavior.Always));
            }
            catch(AdalException ex)
            {
                //User cancelled sign-in
                if (ex.ErrorCode == "authentication_canceled")
                {
                    throw new VisionOAuthException(ex.Message, ex) { OAuthStatus = OAuthResultStatus.eUserCanceled };
                }
                //user likely doesn't have network connectivity
                else if (ex.ErrorCode == "network_not_available")
                {
                    throw new VisionOAuthException(ex.Message, ex) { OAuthStatus = OAuthResultStatus.eNetworkError };
                }
                else
                {
                    // Other ADAL errors are logged and return null, which Authenticate reports as
                    // eUnknown with no token.
                    Logger.LogException(ex);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            return result;
        }

        private string GetRefreshToken(string uniqueId)
        {
            // A new wrapper is made per call over the same cache that the context has just
            // updated.
            TokenCacheWrapper tcw = new TokenCacheWrapper(AuthContext.TokenCache);
            return tcw.GetRefreshToken(uniqueId);
        }

        private void ClearCookies()
        {
            // A null handle applies the option to the process-wide WinINet state rather than to
            // one connection.
            InternetSetOption(IntPtr.Zero, 42, IntPtr.Zero, 0);
        }

        #endregion
    }
}
