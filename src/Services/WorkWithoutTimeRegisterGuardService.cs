/*
 * Reminds a logged-in user who isn't counting work time. In that state a one-shot 15-minute timer
 * runs, and when it fires with the state unchanged, it restores the main window and opens a guard
 * window. It then arms the timer again. Events from AppStateEventHelper restart or stop the
 * countdown, and CloseGuardWindow destroys the window and restarts it. The
 * EnableWorkWithoutTimeRegisterGuard setting only stops the window from opening; the timer still
 * runs.
 */
using ElectronNET.API;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;

namespace TimeTracking.Services
{
    public class WorkWithoutTimeRegisterGuardService : IDisposable
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<WorkWithoutTimeRegisterGuardService> _logger;
        private readonly MessageWindowFactory _messageWindowFactory;
        private readonly IConfiguration _config;
        private readonly bool _enableGuard;

        /// <summary>
        /// Holds the open guard or preview window; one reference means at most one window at a
        /// time.
        /// </summary>
        private BrowserWindow _guardWindow = null;

        /// <summary>
        /// Fires once per Start; the elapsed handler and CloseGuardWindow start it again.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer { AutoReset = false };
        private readonly double timerTime = 0;

        public WorkWithoutTimeRegisterGuardService(AppStateEventHelper appStateService, ILogger<WorkWithoutTimeRegisterGuardService> logger, MessageWindowFactory messageWindowFactory, IConfiguration config)
        {
            _appStateService = appStateService;
            _logger = logger;
            _config = config;
            // 1000 * 60 * 15 = 900000 ms.
            timerTime = 1000 * 60 * 15; // 15 min
            _logger.LogInformation("WorkWithoutTimeRegisterGuardService config");
            // A missing setting means the guard is on.
            _enableGuard = _config.GetValue<bool>("EnableWorkWithoutTimeRegisterGuard", true);
            _timer.Elapsed += GuardWindowTimerElapsed;
            _timer.Interval = timerTime;
            _appStateService.OnIsWorkTimeCountingChanged += AppStateService_OnIsWorkTimeCountingChanged;
            _appStateService.OnUserLogIn += () => AppStateService_OnIsWorkTimeCountingChanged();
            // Runs before _messageWindowFactory is assigned, which works because this handler
            // touches only the timer.
            AppStateService_OnIsWorkTimeCountingChanged();
            _messageWindowFactory = messageWindowFactory;
        }

        private bool IsUserLogIn => _appStateService.IsUserLogin;

        private void AppStateService_OnIsWorkTimeCountingChanged()
        {
            if (IsUserLogIn && !_appStateService.IsWorkTimeCounting)
            {
                _logger.LogInformation("Start WorkWithoutTimeRegisterGuardService timer");
                // Stop then Start resets the countdown to the full 15 minutes from the moment of
                // each state change.
                _timer.Enabled = true;
                _timer.Interval = timerTime;
                _timer.Stop();
                _timer.Start();
            }
            else
            {
                _logger.LogInformation("STOP WorkWithoutTimeRegisterGuardService timer");
                _timer.Enabled = false;
                _timer.Stop();
            }
        }

        private async void GuardWindowTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _timer.Stop();
            // Returns without restarting, so nothing more fires until the next state change
            // restarts the timer.
            if (!_enableGuard)
            {
                _logger.LogInformation("WorkWithoutTimeRegisterGuard disabled by config.");
                return;
            }
            // State is checked again because it may have changed during the countdown; this also
            // returns without restarting.
            if (_appStateService.IsWorkTimeCounting || !IsUserLogIn)
                //nie pokazuj
                return;

            // If a window is already open, no second one is created; the timer just runs another
            // round.
            if (_guardWindow == null)
            {
                _logger.LogInformation("SHOW WorkWithoutTimeRegisterGuardService window");
                Startup.Window.Restore();
                _guardWindow = await _messageWindowFactory.CreateWindowAsync("WorkWithoutTimeRegisterGuard");
            }
            _timer.Start();
        }

        /// <summary>
        /// Restarting regardless of state is harmless, because the elapsed handler checks login and
        /// counting again before showing anything.
        /// </summary>
        public void CloseGuardWindow()
        {
            _logger.LogInformation("close WorkWithoutTimeRegisterGuardService window");
            if (_guardWindow != null)
            {
                _guardWindow.Destroy();
                if (_guardWindow != null)
                {
                    _guardWindow = null;
                }
            }

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Start();
            }
        }

        /// <summary>
        /// Shares _guardWindow with the timer path, so a preview also blocks the timed window until
        /// CloseGuardWindow clears it. This method doesn't touch the timer.
        /// </summary>
        public async Task ShowPreviewWindowAsync()
        {
            if (_guardWindow != null)
            {
                // Jeśli podgląd już wyświetlony, nie otwieraj kolejnego
                return;
            }

            Startup.Window?.Restore();
            _guardWindow = await _messageWindowFactory.CreateWindowAsync("WorkWithoutTimeRegisterGuard", true);
        }

        public void Dispose()
        {
            // CloseGuardWindow starts the timer again, so it is stopped right after, before
            // disposal.
            CloseGuardWindow();
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
