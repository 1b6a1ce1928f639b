/*
 * Stops the running task and opens a guard window that the user cannot close. FireWindow reads the
 * running task from TaskService, persists its stop through WorkingTimeService with the
 * clocks-difference finish status, and keeps the task's title and start date in public properties.
 * It then creates an always-on-top Electron window that loads the ClocksDifferenceGuard route from
 * the local web server. CloseGuardWindow destroys that window, clears the stored values and
 * restarts the one-shot timer, and Dispose does the same before releasing the timer.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using TimeTracking.Helpers;
using TimeTracking.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using System.Runtime.InteropServices;

namespace TimeTracking.Services
{
    public class ClocksDifferenceGuardService : IDisposable
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<ClocksDifferenceGuardService> _logger;
        private readonly WorkingTimeService _workingTimeService;
        private readonly TaskService _taskService;

        /// <summary>
        /// Display values for the guard view, set by FireWindow and reset by CloseGuardWindow; the
        /// title is empty when no task was running.
        /// </summary>
        public string CurrentTaskTitle { get; set; }
        public DateTime? CurrentTaskStartDate { get; set; }
        /// <summary>
        /// Becomes true only after FireWindow has actually stopped a running task, so it stays
        /// false when the window opens with no task.
        /// </summary>
        public bool HasWorkTimeFinished { get; set; }

        private BrowserWindow _guardWindow = null;
        /// <summary>
        /// Set while FireWindow awaits window creation, so a second call in that time does not open
        /// another window; after that, a non-null _guardWindow blocks further calls.
        /// </summary>
        private bool inprocess = false;
        /// <summary>
        /// One-shot timer: AutoReset is false, so each Start yields at most one Elapsed before it
        /// must be started again.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer() { AutoReset = false };
        private readonly double timerTime = 0;

        public ClocksDifferenceGuardService(AppStateEventHelper appStateService, ILogger<ClocksDifferenceGuardService> logger, WorkingTimeService workingTimeService, TaskService taskService)
        {
            _appStateService = appStateService;
            _logger = logger;
            _workingTimeService = workingTimeService;
            _taskService = taskService;
            Console.WriteLine("ClocksDifferenceGuardService C O N S T R U C T O R");
        }


        private void _appStateService_OnChangedDateTimeAlert()
        {
            // Wait blocks the calling thread until FireWindow has stopped the task and created the
            // window, and rethrows its exceptions wrapped in an AggregateException.
            FireWindow().Wait();
        }

        private bool IsUserLogIn => this._appStateService.IsUserLogin;

        private void AppStateService_OnIsWorkTimeCountingChanged()
        {
            // The timer runs only while a user is logged in and work time is not counting; in
            // every other state it is stopped.
            if (IsUserLogIn && !_appStateService.IsWorkTimeCounting)
            {
                _logger.LogInformation("Start ClocksDifferenceGuardService timer");
                _timer.Enabled = true;
                _timer.Interval = timerTime;
                // Stop before Start restarts the countdown from zero rather than leaving an
                // earlier countdown running.
                _timer.Stop();
                _timer.Start();
            }
            else
            {
                _logger.LogInformation("STOP ClocksDifferenceGuardService timer");
                _timer.Enabled = false;
                _timer.Stop();
            }
        }

        private async Task FireWindow()
        {
            if (!IsUserLogIn)
                return;
            if (!inprocess && _guardWindow == null)
            {
                try
                {
                    inprocess = true;
                    WorkingTask runningTask = _taskService.GetAnyRunningTask();

                    // Reset first so the view never shows a previous stop; it turns true only once
                    // the task below has been stopped.
                    HasWorkTimeFinished = false;
                    CurrentTaskStartDate = runningTask?.startDate.Value;
                    CurrentTaskTitle = runningTask?.TaskNumberWithName ?? string.Empty;
                    if (runningTask != null)
                    {
                        // The stop is persisted with the clocks-difference status, passing the
                        // task's delegation flag, before the in-memory running task is cleared.
                        _workingTimeService.StopTask(0, FinishStatus.AutoFinishDueToClocksDifferences, true, runningTask.IsDelegation);
                        _taskService.StopCurrentRunningTask();
                        HasWorkTimeFinished = true;
                    }
                    // Brings the main app window back from a minimized state before the guard
                    // window is created.
                    Startup.Window.Restore();
                    string viewPath = "http://localhost:" + BridgeSettings.WebPort + "/ClocksDifferenceGuard";

                    // Not closable, minimizable or maximizable and always on top, so it can only
                    // be dismissed through CloseGuardWindow; the icon is favicon.ico on Windows
                    // and icon.png elsewhere, under wwwroot of the working directory.
                    BrowserWindowOptions op = new BrowserWindowOptions()
                    {
                        AlwaysOnTop = true,
                        Closable = false,
                        Fullscreenable = false,
                        Maximizable = false,
                        SkipTaskbar = false,
                        Minimizable = false,
                        AutoHideMenuBar = true,
                        Icon = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png"))
                    };
                    _logger.LogInformation("SHOW ClocksDifferenceGuardService window");
                    _guardWindow = await Electron.WindowManager.CreateWindowAsync(op, viewPath);


                    _guardWindow.Focus();
                }
                finally
                {
                    // Cleared on success and on failure, so a failed window creation does not
                    // block every later call.
                    inprocess = false;
                }
            }
        }
        public void CloseGuardWindow()
        {
            _logger.LogInformation("close ClocksDifferenceGuardService window");
            if (_guardWindow != null)
            {
                HasWorkTimeFinished = false;
                CurrentTaskStartDate = null;
                CurrentTaskTitle = string.Empty;
                _guardWindow.Destroy();
                if (_guardWindow != null)
                {
                    _guardWindow = null;
                }
            }

            // Runs even when no window was open, restarting the one-shot countdown.
            _timer.Stop();
            _timer.Start();
        }

        public void Dispose()
        {

            // Closes the window and restarts the timer, which is then stopped and released.
            CloseGuardWindow();
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
