/*
 * Signs a user in to Azure AD B2C through MSAL, then trades the B2C token for an App Service
 * authentication token by posting it to the login endpoint, keeping the result as CurrentToken.
 * LoginAsync reuses an unexpired token, refreshes silently for the cached account, or runs the
 * interactive flow. A one-slot semaphore lets one login run while concurrent callers wait and then
 * read the same CurrentToken. Events tell subscribers about a completed login, a restored earlier
 * sign-in, and a logout.
 */
using SolbeZo.Abstractions;
using SolbeZo.Constants;
using SolbeZo.Extensions;
using CommunityToolkit.Diagnostics;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Datasync.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolbeZo.Services
{
    internal class AuthenticationProvider : IAuthenticate
    {
        private readonly ILogger<AuthenticationProvider> _logger;
        private readonly HttpClient _client;
        public IPublicClientApplication PublicClient { get; }
        private readonly bool UseEmbededWebView;
        /// <summary>
        /// Optional hook that initInitCache-style setup runs against the MSAL client once, before
        /// the first account lookup.
        /// </summary>
        private readonly Func<IPublicClientApplication, Task> _cacheHelper;

        public event UserWereAuthorized UserWereAuthorized;
        public event UserWereAuthorizedBefore UserWereAuthorizedBefore;

        public event UserWentOut UserWentOut;
        private const string CacheKey = "userId";
        private const string easyAuthMeEndpoint = "/.auth/me";
        private static string easyAuthMeHost => Constants.Constants.EasyAuthUrl + easyAuthMeEndpoint;
        private const string easyAuthEndpoint = "/.auth/login/aad";
        private static string easyAuthHost => Constants.Constants.EasyAuthUrl + easyAuthEndpoint;

        /// <summary>
        /// Runs the one-time cache hook, then stores the first cached account as CurrentAccount, or
        /// null when MSAL holds none.
        /// </summary>
        public async Task<IAccount> GetAccount()
        {
            await initCache();

            var accounts = await PublicClient.GetAccountsAsync();
            return CurrentAccount = accounts.FirstOrDefault();
        }

        /// <summary>
        /// Capacity one, so only one caller at a time performs the login steps below.
        /// </summary>
        private readonly SemaphoreSlim _loginSemaphore = new SemaphoreSlim(1);
        internal AuthenticationProvider(IPublicClientApplication authHandler, ILoggerFactory loggerFactory, IHttpServiceBuilder httpServiceBuilder,
            bool useEmbededWebView = true, Func<IPublicClientApplication, Task>? cacheHelper = null)
        {
            Guard.IsNotNull(authHandler);
            Guard.IsNotNull(loggerFactory);

            PublicClient = authHandler;
            this.UseEmbededWebView = useEmbededWebView;

            _cacheHelper = cacheHelper;
            _client = httpServiceBuilder.Build();
            _logger = loggerFactory.CreateLogger<AuthenticationProvider>();
        }
        private bool firstTime = true;
        private async Task initCache()
        {
            // firstTime is cleared only after the hook completes, so a hook that throws runs again
            // on the next call.
            if (_cacheHelper != null && firstTime)
            {
                await _cacheHelper(PublicClient);
                firstTime = false;
            }
        }

        public async Task<AuthenticationToken?> LoginAsync(bool useSilent = false, CancellationToken ct = default)
        {
            IAccount? user = null;
            AuthenticationResult? token = null;

            // A free slot means this caller performs the login. Otherwise it takes the else
            // branch, waits for the running login and returns the token that login stored.
            if(_loginSemaphore.CurrentCount > 0) // should mean no wait needed
            {
                try
                {
                    await _loginSemaphore.WaitAsync(ct);
                    try
                    {
                        await initCache();

                        if (useSilent)
                        {
                            // A token whose ExpiresOn is later than the current UTC time is
                            // returned at once. The finally block still releases the semaphore.
                            if (CurrentToken.HasValue && CurrentToken.Value.ExpiresOn > DateTime.UtcNow)
                                return CurrentToken;
                            using var timeoutSource = new CancellationTokenSource();
                            // Caps the silent refresh at 90 seconds; cancellation surfaces as an
                            // exception caught below.
                            timeoutSource.CancelAfter(TimeSpan.FromSeconds(90));
                            user = await GetAccount();
                            if (user is null)
                            {
                                // With no cached account, token stays null, so no exchange happens
                                // and null is returned.
                                CurrentToken = null;
                            }
                            else
                            {
                                // Cleared before the attempt, so a failed refresh leaves no stale
                                // token behind.
                                CurrentToken = null;
                                token = await AcquireTokenSilently(user, timeoutSource.Token).ConfigureAwait(false);
                            }
                        }
                        else
                        {
                            // Interactive sign-in against the sign-up policy authority, shown over
                            // AuthenticationHelper.ParentWindow.
                            token = await PublicClient.AcquireTokenInteractive(AzureConstants.Scopes)
                                                .WithB2CAuthority($"https://{Constants.AzureConstants.Tenant}.b2clogin.com/tfp/{Constants.AzureConstants.Tenant}.onmicrosoft.com/{Constants.AzureConstants.SignUpPolicy}/v2.0/.well-known/openid-configuration")
                                                .WithParentActivityOrWindow(AuthenticationHelper.ParentWindow)
                                                .WithUseEmbeddedWebView(this.UseEmbededWebView)
                                                .ExecuteAsync()
                                                .ConfigureAwait(false);
                        }
                    }
                    catch (MsalUiRequiredException e)
                    {
                        // MSAL needs user interaction for this account, so the session is ended:
                        // accounts are removed and UserWentOut is raised.
                        _logger.LogDebug(e, e.Message);
                        await LogoutAsync();
                    }
                    catch (MsalServiceException ex)
                    {
                        // A message containing this B2C error code starts the interactive flow
                        // under the password reset policy. Its result is not assigned to token, so
                        // no exchange follows and the call returns the current CurrentToken.
                        if (ex.Message != null && ex.Message.Contains("AADB2C90118"))
                        {
                            await PublicClient.AcquireTokenInteractive(AzureConstants.Scopes)
                                .WithB2CAuthority($"https://{AzureConstants.Tenant}.b2clogin.com/tfp/{AzureConstants.Tenant}.onmicrosoft.com/{AzureConstants.PasswordResetPolicy}/v2.0/.well-known/openid-configuration")
                                .WithParentActivityOrWindow(AuthenticationHelper.ParentWindow)
                                .ExecuteAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Other failures are logged and swallowed; the method still returns
                        // CurrentToken.
                        _logger.LogError(ex, string.Empty);
                    }
                    // The App Service exchange runs only when MSAL produced a non-blank ID token.
                    if (token is not null && !string.IsNullOrWhiteSpace(token.IdToken))
                    {
                        CurrentToken = await ObtainEasyAuthToken(token).ConfigureAwait(false);
                        await GetAccount();
                        // Subscribers get the user id of the freshly loaded account together with
                        // the new App Service token.
                        await UserWereAuthorized(CurrentAccount.GetUserId(), CurrentToken.Value).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Releases only when the slot is taken. This also covers an early return from
                    // the silent path.
                    if (_loginSemaphore.CurrentCount == 0)
                        _loginSemaphore.Release();
                }
            } else // another request is busy so need a wait
            {
                // Takes the slot and gives it back straight away, so this caller only blocks until
                // the running login has finished.
                await _loginSemaphore.WaitAsync(ct);
                if (_loginSemaphore.CurrentCount == 0)
                    _loginSemaphore.Release();
            }
            return CurrentToken;
        }

        public AuthenticationToken? CurrentToken { get; private set; }

        public IAccount? CurrentAccount { get; private set; }

        private Task<AuthenticationResult> AcquireTokenSilently(IAccount account, CancellationToken ct)
        {
            return AcquireTokenSilentAsyncWithCancellation(
                AzureConstants.Scopes,
                account,
                Constants.AzureConstants.SignUpSignInAuthority,
                ct);
        }

        /// <summary>
        /// Races MSAL's silent call against a TaskCompletionSource that the token cancels. WhenAny
        /// yields whichever finishes first, and the double await unwraps it, so cancellation or an
        /// MSAL error is rethrown to the caller. WithForceRefresh(true) makes MSAL fetch a new
        /// token instead of returning a cached one.
        /// </summary>
        private async Task<AuthenticationResult> AcquireTokenSilentAsyncWithCancellation(
            IEnumerable<string> scopes,
            IAccount account,
            string authority,
            CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<AuthenticationResult>();
            cancellationToken.Register(() =>
            {
                tcs.TrySetCanceled();
            });

            var t = Task.WhenAny<AuthenticationResult>(
                PublicClient.AcquireTokenSilent(scopes, account)
                    .WithForceRefresh(true)
                    .WithB2CAuthority(authority)
                    .ExecuteAsync(cancellationToken),
                tcs.Task);
            return await await t.ConfigureAwait(false);
        }

        /// <summary>
        /// Removes every account in the MSAL cache, so later silent logins find no user.
        /// </summary>
        private async Task ClearAccounts()
        {
            var accounts = await PublicClient.GetAccountsAsync();
            foreach (var account in accounts)
                await PublicClient.RemoveAsync(account);
        }

        /// <summary>
        /// Drops the token before clearing accounts, then raises UserWentOut.
        /// </summary>
        public async Task LogoutAsync()
        {
            CurrentToken = null;
            await ClearAccounts();
            await UserWentOut();
        }

        /// <summary>
        /// Posts a JSON body with access_token, falling back to the ID token when MSAL gave no
        /// access token. A non-success status throws HttpRequestException. The authenticationToken
        /// in the reply is then parsed by FromJwt.
        /// </summary>
        private async Task<AuthenticationToken> ObtainEasyAuthToken(AuthenticationResult b2cToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, easyAuthHost);

            request.Content = JsonContent.Create(new EasyAuthRequest(b2cToken.AccessToken ?? b2cToken.IdToken));

            var response = await _client.SendAsync(request);

            // Ensure we got a success code
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<EasyAuthResponse>();
            return FromJwt(result.authenticationToken);
        }

        private static AuthenticationToken FromResponse(EasyAuthResponse response)
        {
            return FromJwt(response.authenticationToken);
        }

        /// <summary>
        /// Reads the JWT's claims. ExpiresOn comes from its exp claim (ValidTo, UTC), and UserId
        /// from the stable_sid claim. First throws InvalidOperationException when that claim is
        /// absent. DisplayName is left empty.
        /// </summary>
        private static AuthenticationToken FromJwt(string response)
        {
            JsonWebToken jsonWebToken = new(response);

            return new AuthenticationToken
            {
                DisplayName = "",
                ExpiresOn = jsonWebToken.ValidTo,
                Token = response,
                UserId = jsonWebToken.Claims.First(x => x.Type == "stable_sid").Value,
            };
        }

        /// <summary>
        /// Fetches no token. It returns true only when a subscriber is attached, an account is
        /// cached, that account yields a non-blank user id, and UserWereAuthorizedBefore has been
        /// awaited with it. Every other case returns false.
        /// </summary>
        public async Task<bool> RestoreToken()
        {
            if (UserWereAuthorizedBefore is not null)
            {
                var account = await GetAccount().ConfigureAwait(false);
                if (account is null)
                    return false;

                var userId = account.GetUserId();
                if (!string.IsNullOrWhiteSpace(userId))
                {
                    await UserWereAuthorizedBefore(userId).ConfigureAwait(false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shape of the login endpoint's reply; only authenticationToken is read.
        /// </summary>
        private record struct EasyAuthResponse
        {
            [JsonPropertyName("authenticationToken")]
            public string authenticationToken { get; set; }
        }

        /// <summary>
        /// Serialized as a body whose single property is access_token.
        /// </summary>
        private record struct EasyAuthRequest(string access_token);
    }

    
}
