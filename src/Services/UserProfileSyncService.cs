/*
 * Keeps the cached user profile fresh by asking UserProfileService to fetch it again at startup,
 * after each login event, and every 60 minutes. Each refresh first checks the stored login for a
 * non-empty access token that has not expired, and skips silently otherwise. Initialize must be
 * called to start the timer. Dispose stops the timer and unsubscribes from the login and logout
 * events.
 */
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Timers;
using TimeTracking.Helpers;
using TimeTracking.Providers;
using Timer = System.Timers.Timer;

namespace TimeTracking.Services
{
    public class UserProfileSyncService : IDisposable
    {
        private readonly AppStateEventHelper _appStateEventHelper;
        private readonly UserProfileService _userProfileService;
        private readonly LocalStoreSQLiteProvider _localStoreProvider;
        private readonly ILogger<UserProfileSyncService> _logger;
        private readonly Timer _syncTimer;
        private bool _isInitialized;

        public UserProfileSyncService(
            AppStateEventHelper appStateEventHelper,
            UserProfileService userProfileService,
            LocalStoreSQLiteProvider localStoreProvider,
            ILogger<UserProfileSyncService> logger)
        {
            _appStateEventHelper = appStateEventHelper;
            _userProfileService = userProfileService;
            _localStoreProvider = localStoreProvider;
            _logger = logger;

            // Created stopped; Initialize starts it, and AutoReset makes it fire every 60 minutes
            // until disposed. It keeps firing after logout, where each tick finds no valid token
            // and returns.
            _syncTimer = new Timer(TimeSpan.FromMinutes(60).TotalMilliseconds)
            {
                AutoReset = true,
                Enabled = false
            };
            _syncTimer.Elapsed += async (_, __) => await RefreshIfLoggedInAsync("periodic").ConfigureAwait(false);

            _appStateEventHelper.OnUserLogIn += OnUserLogin;
            _appStateEventHelper.OnUserLogOut += OnUserLogout;
        }

        public void Initialize()
        {
            // Guards against repeated calls, so the timer is started and the startup refresh
            // queued only once.
            if (_isInitialized)
            {
                return;
            }

            _isInitialized = true;
            _syncTimer.Start();

            var login = _localStoreProvider.LoginResult;
            var tokenIsValid =
                login != null &&
                !string.IsNullOrWhiteSpace(login.access_token) &&
                login.ExpireOn > DateTime.Now;

            if (tokenIsValid)
            {
                // Queued on the thread pool and not awaited, so the caller is not blocked.
                // RefreshIfLoggedInAsync catches its own errors.
                _ = Task.Run(async () => await RefreshIfLoggedInAsync("startup").ConfigureAwait(false));
            }
        }

        private void OnUserLogin()
        {
            _ = Task.Run(async () => await RefreshIfLoggedInAsync("login").ConfigureAwait(false));
        }

        private void OnUserLogout()
        {
            _logger.LogDebug("User logged out - profile sync remains idle until next login.");
        }

        private async Task RefreshIfLoggedInAsync(string source)
        {
            try
            {
                // The token is checked again at each run rather than trusting the caller, since
                // timer ticks and login events arrive regardless of the current state.
                var login = _localStoreProvider.LoginResult;

                var userIsLoggedIn =
                    login != null &&
                    !string.IsNullOrWhiteSpace(login.access_token) &&
                    login.ExpireOn > DateTime.Now;

                if (!userIsLoggedIn)
                {
                    return;
                }

                await _userProfileService.RefreshUserProfileFromApiAsync().ConfigureAwait(false);
                _logger.LogInformation("User profile synchronized from API (" + source + ").");
            }
            catch (Exception ex)
            {
                // Every failure is logged here, so timer callbacks and fire-and-forget tasks never
                // end with an unhandled exception.
                _logger.LogError(ex, "Error while synchronizing user profile (" + source + ").");
            }
        }

        public void Dispose()
        {
            _syncTimer.Stop();
            _syncTimer.Dispose();
            _appStateEventHelper.OnUserLogIn -= OnUserLogin;
            _appStateEventHelper.OnUserLogOut -= OnUserLogout;
        }
    }
}
