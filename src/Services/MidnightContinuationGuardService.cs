using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using TimeTracking.Helpers;
using TimeTracking.Model;
using Timer = System.Timers.Timer;
namespace TimeTracking.Services
{
    /// <summary>
    /// Guards against forgetting to close a running task overnight.
    ///
    /// Logic (user requirements):
    /// - N minutes (default 30, configurable via MidnightGuardPromptMinutes) before the end of the
    ///   current calendar day, if there is a running task that could continue past midnight, show a modal dialog:
    ///   "Do you want to continue this task through the next day?"
    /// - User has until midnight to answer.
    ///
    ///   If the task has been running for less than
    ///   MidnightGuardAutoContinueIfStartedWithinMinutes (default 15), the dialog is skipped and
    ///   the task is automatically continued through midnight.
    ///
    /// - If confirmed (Yes): at midnight the existing WorkTime is stopped at the midnight boundary,
    ///   a continuation WorkTime entry is created for the same WorkingTask, and the task keeps
    ///   running into the next day starting at midnight.
    /// - If declined (No): the task is stopped immediately as a manual stop.
    /// - If not answered by the deadline: the WorkTime is finished at midnight with
    ///   AutoFinishDueToUserInactivity status, no new entry is created and a post-midnight summary is shown.
    /// - If confirmed before midnight: guard must not create continuation entry twice.
    /// </summary>
    public class MidnightContinuationGuardService : IDisposable
    {
        /// <summary>
        /// The timers fire on thread-pool threads. _guardLock guards _pendingTask,
        /// _windowShownOnDate, _userConfirmedContinuation and HasAnswer. _guardWindow and the UI
        /// properties are not under the lock.
        /// </summary>
        private readonly ILogger<MidnightContinuationGuardService> _logger;
        private readonly WorkingTimeService _workingTimeService;
        private readonly TaskService _taskService;
        private readonly AppStateEventHelper _appStateService;
        private readonly SystemResumeDetectionService _systemResumeDetectionService;
        private readonly TimeGuardCoordinationService _timeGuardCoordinationService;

        // configurable offset (default 30 minutes) - value decided in ctor from _config
        private readonly TimeSpan _promptBeforeMidnightOffset;

        // configurable threshold (default 15 minutes) - if the task/work-time have been running for less than
        // this amount, the prompt dialog is skipped and the task is auto-continued through midnight.
        // value decided in ctor from _config
        private readonly TimeSpan _autoContinueNoPromptThreshold;

        private BrowserWindow _guardWindow;
        private readonly object _guardLock = new object();

        // false = pre-midnight prompt, true = compact post-midnight summary
        public bool IsPostMidnightSummary { get; private set; }
        // FinishStatus used when post-midnight summary is closed
        public FinishStatus? PostMidnightCloseStatus { get; private set; }

        // Timer that arms us N minutes before midnight.
        private readonly Timer _preMidnightTimer = new Timer
        {
            AutoReset = false
        };

        // Deadline timer: fires at midnight (00:00), when the pending answer is finalized.
        private readonly Timer _deadlineTimer = new Timer
        {
            AutoReset = false
        };

        // State captured when the window is shown
        private TimeTracking.Model.WorkingTask _pendingTask;
        private DateTime _windowShownOnDate; // calendar date on which the window was shown (to detect "still same day" after resume)
        private bool _userConfirmedContinuation;

        // Poll interval used while inside the pre-midnight window.
        private const double InWindowPollIntervalMs = 10000;
        public string CurrentTaskTitle { get; private set; }
        public DateTime? CurrentTaskStopDate { get; private set; }
        public bool HasAnswer { get; private set; } = false;

        public MidnightContinuationGuardService(
            ILogger<MidnightContinuationGuardService> logger,
            WorkingTimeService workingTimeService,
            TaskService taskService,
            AppStateEventHelper appStateService,
            SystemResumeDetectionService systemResumeDetectionService,
            TimeGuardCoordinationService timeGuardCoordinationService,
            Microsoft.Extensions.Configuration.IConfiguration config)
        {
            _logger = logger;
            _workingTimeService = workingTimeService;
            _taskService = taskService;
            _appStateService = appStateService;
            _systemResumeDetectionService = systemResumeDetectionService;
            _timeGuardCoordinationService = timeGuardCoordinationService;

            // Both values are minutes and may be fractional. A missing key falls back to 30 and
            // 15.
            double minutesBefore = config.GetValue<double>("MidnightGuardPromptMinutes", 30);
            double noPromptUnderMinutes = config.GetValue<double>("MidnightGuardAutoContinueIfStartedWithinMinutes", 15);

            _promptBeforeMidnightOffset = TimeSpan.FromMinutes(minutesBefore);
            _autoContinueNoPromptThreshold = TimeSpan.FromMinutes(noPromptUnderMinutes);

            // Handlers are attached before the first schedule, so a first firing is never lost.
            _preMidnightTimer.Elapsed += PreMidnightTimer_Elapsed;
            _deadlineTimer.Elapsed += DeadlineTimer_Elapsed;
            _systemResumeDetectionService.OnSystemResumed += SystemResumeDetectionService_OnSystemResumed;

            SchedulePreMidnightTimer();

            _logger.LogInformation(
                "MidnightContinuationGuardService configured. PromptBeforeMidnightOffset:{PromptBeforeMidnightOffset}, AutoContinueIfStartedWithin:{AutoContinueIfStartedWithin}",
                _promptBeforeMidnightOffset, _autoContinueNoPromptThreshold);
        }

        /// <summary>
        /// Calculates the time until the next pre-midnight window (duration start = midnight - offset).
        /// If currently inside the window, calculates the time until the next check or the end of the window (midnight).
        /// </summary>
        private void SchedulePreMidnightTimer()
        {
            double msUntilNext = GetMillisecondsUntilNextPreMidnightWindow();
            if (msUntilNext <= 0)
            {
                // Inside the window - schedule another check after a short delay
                // (the window is checked periodically until midnight to catch AFK sessions etc.)
                double millisecondsUntilWindowEndsMidnight = ((DateTime.Now.Date.AddDays(1) - DateTime.Now).TotalMilliseconds);
                _preMidnightTimer.Interval =
                    Math.Max(100, Math.Min(MidnightContinuationGuardService.InWindowPollIntervalMs, millisecondsUntilWindowEndsMidnight));
            }
            else
            {
                // At least 1 second
                _preMidnightTimer.Interval = Math.Max(1000, msUntilNext);
            }

            // AutoReset is false, so every firing path must call this again or the guard stops
            // checking.
            _preMidnightTimer.Start();
            _logger.LogDebug("MidnightContinuationGuardService: next pre-midnight check scheduled in {Interval} ms",
                _preMidnightTimer.Interval);
        }

        /// <summary>
        /// Returns milliseconds until the next pre-midnight window starts (midnight - offset).
        /// If inside the window, returns 0.
        /// </summary>
        private double GetMillisecondsUntilNextPreMidnightWindow()
        {
            DateTime now = DateTime.Now;
            DateTime midnight = now.Date.AddDays(1); // next midnight
            DateTime windowStart = midnight - _promptBeforeMidnightOffset;

            // If currently inside the active midnight window (between windowStart and midnight)
            if (now >= windowStart && now < midnight)
            {
                return 0;
            }

            if (windowStart <= now)
            {
                // We are past the window for today - calculate for next midnight
                midnight = midnight.AddDays(1);
                windowStart = midnight - _promptBeforeMidnightOffset;
            }

            return (windowStart - now).TotalMilliseconds;
        }

        /// <summary>
        /// Fires N minutes before midnight. Checks whether there is a running task that should
        /// be offered for continuation, and shows the modal window. If a window is already pending, does nothing.
        /// </summary>
        private async void PreMidnightTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DateTime now = DateTime.Now;
                // only react if we are actually within the pre-midnight window (guards against stale timer after resume)
                if (now < now.Date.AddDays(1) - _promptBeforeMidnightOffset)
                {
                    return;
                }

                // A stale pending task is released before the duplicate check, so a task stopped
                // or switched inside the window does not block the prompt for the task now
                // running.
                ReleasePendingTaskIfNotRunning();
                lock (_guardLock)
                {
                    // If a window is already pending, do NOT show another one
                    // (prevents duplicate dialogs when the user is AFK for several minutes)
                    if (_pendingTask != null)
                    {
                        _logger.LogInformation(
                            "MidnightContinuationGuardService: window already pending, skipping duplicate pre-midnight trigger.");
                        return;
                    }
                }

                var runningTask = _taskService.GetAnyRunningTask();
                if (runningTask == null)
                {
                    _logger.LogInformation(
                        "MidnightContinuationGuardService: no running task at pre-midnight trigger. Nothing to do.");

                    _timeGuardCoordinationService.SetMidnightGuardPendingOrVisible(false);
                    return;
                }

                // IMPORTANT: only prompt for the CURRENTLY LOGGED-IN USER's running task/WorkTime.
                // Without this filter, when another user's WorkTime is active, the guard would prompt
                // even though THIS user has no running task.
                var currentUserLogin = _appStateService.UserLogin;
                var currentWorkTime = _workingTimeService.GetCurrentWorkingTime();
                // The skip applies only when both logins are non-blank and differ, ignoring case.
                // If either is blank, the prompt goes ahead.
                if (currentWorkTime != null &&
                    !string.IsNullOrWhiteSpace(currentWorkTime.UserLogin) &&
                    !string.IsNullOrWhiteSpace(currentUserLogin) &&
                    !string.Equals(currentWorkTime.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "MidnightContinuationGuardService: active WorkTime belongs to a different user, skipping.");
                    _timeGuardCoordinationService.SetMidnightGuardPendingOrVisible(false);
                    return;
                }

                // If the task has been running for less than
                // MidnightGuardAutoContinueIfStartedWithinMinutes, do NOT prompt the user - just
                // auto-continue through midnight (same path as when the user confirms Yes) and schedule
                // the deadline for a normal midnight finalize.
                DateTime autoContinueThresholdStart = now - _autoContinueNoPromptThreshold;
                // A task with no start date is never auto-continued. With the defaults, a task
                // started at 23:20 is auto-continued at a 23:30 trigger, while one started at
                // 23:10 gets the prompt.
                bool startedWithinNoPromptWindow =
                    runningTask.startDate.HasValue && runningTask.startDate.Value >= autoContinueThresholdStart;

                lock (_guardLock)
                {
                    _pendingTask = runningTask;
                    _windowShownOnDate = DateTime.Now.Date;
                    // Auto-continue records the same state as a Yes click, so FinalizeAtMidnight
                    // treats both alike.
                    _userConfirmedContinuation = startedWithinNoPromptWindow;
                    HasAnswer = startedWithinNoPromptWindow;
                }

                _timeGuardCoordinationService.SetMidnightGuardPendingOrVisible(true);

                IsPostMidnightSummary = false;
                PostMidnightCloseStatus = null;

                CurrentTaskTitle = runningTask.TaskNumberWithName ?? string.Empty;
                // The deadline is always 00:00 of the day after the prompt, as
                // ScheduleDeadlineTimer also computes.
                CurrentTaskStopDate = _windowShownOnDate.AddDays(1);
                ScheduleDeadlineTimer();

                if (startedWithinNoPromptWindow)
                {
                    _logger.LogInformation(
                        "MidnightContinuationGuardService: task '{Task}' started at {StartDate:yyyy-MM-dd HH:mm:ss}, inside auto-continue no-prompt threshold - skipping dialog, auto-continuing through midnight.",
                        runningTask.TaskNumberWithName, runningTask.startDate);
                }
                else
                {
                    _logger.LogInformation(
                        "MidnightContinuationGuardService: showing pre-midnight window for task '{Task}', deadline at {Deadline:yyyy-MM-dd HH:mm:ss}",
                        runningTask.TaskNumberWithName, CurrentTaskStopDate);
                    await ShowGuardWindowAsync(); // modal - user has to answer or wait for midnight
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MidnightContinuationGuardService: error in PreMidnightTimer_Elapsed, {Message}", ex.Message);
            }
            finally
            {
                // The timer is re-armed on every exit, including the early returns. Inside the
                // window it keeps polling every 10 seconds, and the pending check above stops a
                // second dialog from appearing.
                SchedulePreMidnightTimer();
            }
        }

        private void ScheduleDeadlineTimer()
        {
            DateTime deadline;
            lock (_guardLock)
            {
                deadline = _windowShownOnDate.AddDays(1);
            }

            double msUntilDeadline = (deadline - DateTime.Now).TotalMilliseconds;
            _deadlineTimer.Stop();
            // A deadline already passed still fires, after 500 ms, instead of getting a zero or
            // negative interval.
            _deadlineTimer.Interval = Math.Max(500, msUntilDeadline);
            _deadlineTimer.Start();
        }

        private void DeadlineTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            FinalizeAtMidnight(resumedAfterDeadline: false);
        }

        private void SystemResumeDetectionService_OnSystemResumed(DateTime resumeUtc, long resumeTickCount64)
        {
            TimeTracking.Model.WorkingTask taskSnapshot;
            DateTime shownDate;
            lock (_guardLock)
            {
                taskSnapshot = _pendingTask;
                shownDate = _windowShownOnDate;
            }

            // With nothing pending, the pre-midnight check is only recalculated for the clock
            // after waking.
            if (taskSnapshot == null)
            {
                // Make sure the pre-midnight timer is rescheduled for the current clock.
                _logger.LogInformation(
                    "MidnightContinuationGuardService: system resumed with no pending window - rescheduling pre-midnight timer.");
                _preMidnightTimer.Stop();
                SchedulePreMidnightTimer();
                return;
            }

            var nowAfterResume = DateTime.Now;
            var nowDateAfterResume = nowAfterResume.Date;
            // If the sleep did not cross midnight, the deadline is re-armed from the current clock
            // for the same midnight.
            if (nowDateAfterResume == shownDate)
            {
                // Still the same calendar day that the dialog was shown on (sleep did not cross midnight).
                _logger.LogInformation(
                    "MidnightContinuationGuardService: system resumed, still same day as window shown ({ShownDate:yyyy-MM-dd}). Rescheduling deadline.",
                    shownDate);
                double msUntilDeadline = (shownDate.AddDays(1) - nowAfterResume).TotalMilliseconds;
                if (msUntilDeadline <= 0)
                {
                    FinalizeAtMidnight(resumedAfterDeadline: false);
                }
                else
                {
                    _deadlineTimer.Stop();
                    _deadlineTimer.Interval = Math.Max(500, msUntilDeadline);
                    _deadlineTimer.Start();
                }
            }
            else
            {
                // We woke up on a different (later) calendar day than the one the deadline belonged to:
                // finalize right away, later than midnight.
                _logger.LogWarning(
                    "MidnightContinuationGuardService: system resumed on a later day than window was shown (ShownDate:{ShownDate:yyyy-MM-dd}, Today:{Today:yyyy-MM-dd}). Finalizing immediately at the original midnight boundary.",
                    shownDate, nowDateAfterResume);
                // resumedAfterDeadline forces any earlier Yes to be ignored, so the day is closed
                // as inactivity and a summary is shown.
                FinalizeAtMidnight(resumedAfterDeadline: true);
            }
        }

        /// <summary>
        /// User clicked "Yes" before midnight. Record the answer for the remainder of the day.
        /// The continuation is actually deferred until midnight (see FinalizeAtMidnight).
        /// </summary>
        public void ConfirmContinuation()
        {
            lock (_guardLock)
            {
                // Only the answer is recorded. The pending task stays set, so the deadline timer
                // performs the stop and continuation at midnight.
                _userConfirmedContinuation = true;
                HasAnswer = true;
            }

            IsPostMidnightSummary = false;
            PostMidnightCloseStatus = null;

            _logger.LogInformation("MidnightContinuationGuardService: user confirmed continuation. Will create continuation entry at midnight.");

            CloseGuardWindowUi();
        }

        /// <summary>
        /// User clicked "No" before midnight - stop the running task now as a manual stop
        /// (FinishByUser), and close the window.
        /// </summary>
        public void DeclineContinuation()
        {
            TimeTracking.Model.WorkingTask pendingTaskSnapshot;
            lock (_guardLock)
            {
                pendingTaskSnapshot = _pendingTask;
                // Taking the pending task here stops a later deadline finalize from also closing
                // the same WorkTime.
                _pendingTask = null;
                _userConfirmedContinuation = false;
                HasAnswer = true;
            }

            _logger.LogInformation("MidnightContinuationGuardService: user declined continuation. Stopping task immediately as manual stop.");

            if (pendingTaskSnapshot != null)
            {
                // The deadline is stopped first so midnight cannot fire during the manual stop.
                _deadlineTimer.Stop();
                _taskService.StopCurrentRunningTask();
                _workingTimeService.StopTask(0, FinishStatus.FinishByUser, true, pendingTaskSnapshot.IsDelegation);
                _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                _workingTimeService.RequestImmediateReverseSync();
            }

            CloseGuardWindowUi();
            ClearPendingState();
            _preMidnightTimer.Stop();
            // After a decline the guard goes back to polling. A new task started later in the
            // window can be prompted again.
            SchedulePreMidnightTimer();
        }

        /// <summary>
        /// Called at midnight (deadline timer) OR after waking from hibernate on a later day
        /// (resumedAfterDeadline = true).
        ///
        /// The logic ALWAYS:
        /// 1) stops the running task (StopCurrentRunningTask),
        /// 2) stops the active WorkTime at the midnight boundary with the appropriate FinishStatus, but WITHOUT
        ///    creating a new wizard entry, and
        /// 3) if continuation was confirmed (by the user or automatically) and midnight was reached normally
        ///    (not after waking from hibernate), creates a new WorkTime entry, sets the task start
        ///    to midnight and restores the counter; otherwise shows the post-midnight summary.
        /// </summary>
        private void FinalizeAtMidnight(bool resumedAfterDeadline = false)
        {
            // A prompted task that was stopped or replaced before midnight is only released here,
            // never stopped again. The release path already reschedules the pre-midnight timer.
            if (ReleasePendingTaskIfNotRunning())
            {
                return;
            }

            TimeTracking.Model.WorkingTask pendingTaskSnapshot;
            DateTime shownDate;
            bool confirmed;
            lock (_guardLock)
            {
                if (_pendingTask == null)
                {
                    // already handled (user answered or guard was cancelled by another guard)
                    return;
                }

                pendingTaskSnapshot = _pendingTask;
                shownDate = _windowShownOnDate;
                confirmed = _userConfirmedContinuation;
                // Clearing _pendingTask under the lock makes finalization run at most once per
                // prompt, even if the deadline timer, the resume handler and DeclineContinuation
                // race. Only one continuation entry can be created.
                _pendingTask = null;
            }

            bool showedMidnightSummary = false;
            DateTime midnightForSummary = DateTime.MinValue;
            try
            {
                _deadlineTimer.Stop();

                // Hibernate/sleep can make the machine miss the midnight deadline so the logic was
                // finalized late. Do NOT apply a confirmation from a day that already passed.
                int dayGapSinceShown = (DateTime.Now.Date - shownDate).Days;
                // Confirmation is dropped when finalizing after a resume, when more than one
                // calendar day has passed since the prompt, or when it is more than a minute past
                // the deadline. For example, shown on day D and finalized at D+1 00:00:30 keeps
                // the Yes, but 00:01:30 turns it into an inactivity finish.
                if (confirmed && (resumedAfterDeadline || dayGapSinceShown > 1 || DateTime.Now - shownDate.AddDays(1) > TimeSpan.FromMinutes(1)))
                {
                    _logger.LogWarning(
                        "MidnightContinuationGuardService: ignoring confirmation after missed midnight deadline ({DayGap} day(s) since {ShownDate:yyyy-MM-dd}). Task will NOT be continued.",
                        dayGapSinceShown, shownDate);
                    confirmed = false;
                }

                DateTime midnight = shownDate.AddDays(1);

                // Counted time is recorded up to the midnight boundary (00:00:00), clamped at 0
                // to avoid negative elapsed values.
                int countedSecondsAtMidnight = pendingTaskSnapshot.startDate.HasValue
                    ? (int)Math.Max(0, (midnight - pendingTaskSnapshot.startDate.Value).TotalSeconds)
                    : 0;
                _logger.LogInformation(
                    "MidnightContinuationGuardService: finalizing midnight crossing for task '{Task}'. ShownDate:{ShownDate:yyyy-MM-dd}, Confirmed:{Confirmed}, CountedSeconds:{CountedSeconds}",
                    pendingTaskSnapshot.TaskNumberWithName, shownDate, confirmed, countedSecondsAtMidnight);

                // 2. Stop active work time in DB (closing the day at midnight with the appropriate
                //    FinishStatus, without opening a new wizard entry).
                _taskService.StopCurrentRunningTask();
                // A continued day is closed as a user finish. An unanswered or
                // declined-by-deadline day is closed as an inactivity finish.
                FinishStatus finishStatus = confirmed
                ? FinishStatus.FinishByUser
                : FinishStatus.AutoFinishDueToUserInactivity;

                _workingTimeService.StopTaskAtMidnightWithoutNewEntry(countedSecondsAtMidnight, finishStatus);
                _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                _workingTimeService.RequestImmediateReverseSync();

                // 3. If confirmed, create the continuation WorkTime entry and restore the running task
                //    with the counter starting at midnight.
                if (confirmed)
                {
                    // captures the original start date of the task
                    DateTime originalTaskStartDate = pendingTaskSnapshot.startDate ?? midnight;

                    // 1. modifies database first
                    _workingTimeService.CreateContinuationEntryAtMidnight(pendingTaskSnapshot);

                    // 2. then updates the snapshot in memory;
                    // the task starts exactly at midnight (00:00:00).
                    pendingTaskSnapshot.SetStartDateAndIsRunning(midnight);

                    _timeGuardCoordinationService.PreserveContinuousSessionStart(pendingTaskSnapshot, originalTaskStartDate);

                    // 3. restores normal work time counting (it may have been stopped)
                    _appStateService.SetIsWorkTimeCountingState(true, true);

                    _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                }
                else
                {
                    // Not confirmed: the post-midnight summary is shown.
                    showedMidnightSummary = true;

                    // one second before midnight (23:59:59)
                    midnightForSummary = midnight.AddSeconds(-1);
                }

                // update UI information to midnight
                CurrentTaskStopDate = midnight;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MidnightContinuationGuardService: error in FinalizeAtMidnight, {Message}", ex.Message);
            }
            finally
            {
                CloseGuardWindowUi();
                // When the summary follows, the title and stop date are kept instead of being
                // blanked. The lines below then overwrite them with summary values.
                ClearPendingState(keepUiState: showedMidnightSummary);

                if (showedMidnightSummary)
                {
                    CurrentTaskTitle = pendingTaskSnapshot?.TaskNumberWithName ?? string.Empty;
                    CurrentTaskStopDate = midnightForSummary;
                    IsPostMidnightSummary = true;
                    PostMidnightCloseStatus = FinishStatus.AutoFinishDueToUserInactivity;

                    // FinalizeAtMidnight is synchronous and may run on a timer thread, so the
                    // window is started without awaiting. The continuation logs a fault that would
                    // otherwise go unobserved.
                    Task.Run(() => ShowGuardWindowAsync()).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            _logger.LogError(t.Exception, "MidnightContinuationGuardService: error while showing post-midnight summary window.");
                        }
                    }, TaskScheduler.Default);
                }

                // Every finalization, successful or not, re-arms the pre-midnight check for the
                // next day.
                _preMidnightTimer.Stop();
                SchedulePreMidnightTimer();
            }
        }

        /// <summary>
        /// Called when another guard has already closed the task and day - this guard should cancel
        /// its pending window silently without finalizing or showing a post-midnight summary.
        /// </summary>
        public void CancelPendingWindow()
        {
            bool hadPending;
            lock (_guardLock)
            {
                hadPending = _pendingTask != null;
            }

            // With nothing pending, the timers and the UI are left untouched.
            if (!hadPending)
            {
                return;
            }

            _logger.LogInformation(
                "MidnightContinuationGuardService: cancelling pending window, another guard took over closing the active task.");

            _deadlineTimer.Stop();
            CloseGuardWindowUi();
            ClearPendingState();
            _preMidnightTimer.Stop();
            SchedulePreMidnightTimer();
        }

        /// <summary>
        /// Lets the pending task go, as CancelPendingWindow does, once it is no longer the running task
        /// (stopped, switched for another one or its user signed out). Returns true if it was let go.
        /// </summary>
        private bool ReleasePendingTaskIfNotRunning()
        {
            TimeTracking.Model.WorkingTask pendingTaskSnapshot;
            lock (_guardLock)
            {
                pendingTaskSnapshot = _pendingTask;
            }

            // The pending task is still running only while its RevisionId matches the running
            // task's. With no running task, the comparison is against null.
            if (pendingTaskSnapshot == null || pendingTaskSnapshot.RevisionId == _taskService.GetAnyRunningTask()?.RevisionId)
            {
                return false;
            }

            _logger.LogInformation(
                "MidnightContinuationGuardService: pending task '{Task}' is no longer running, releasing it.",
                pendingTaskSnapshot.TaskNumberWithName);
            CancelPendingWindow();
            return true;
        }

        private async Task ShowGuardWindowAsync(bool fromShortcutPreview = false)
        {
            try
            {
                Startup.Window?.Restore();
                string viewPath = "http://localhost:" + BridgeSettings.WebPort + "/MidnightContinuationGuard";

                var options = new BrowserWindowOptions
                {
                    AlwaysOnTop = true,
                    Closable = false,
                    Fullscreenable = false,
                    Maximizable = false,
                    SkipTaskbar = false,
                    Minimizable = false,
                    AutoHideMenuBar = true,
                    Icon = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png"),
                };

                // Only the preview gets a framed, closable, resizable window with dev tools.
                if (fromShortcutPreview)
                {
                    options.WebPreferences = new WebPreferences
                    {
                        DevTools = true,
                        WebSecurity = false
                    };
                    options.Closable = true;
                    options.TitleBarStyle = TitleBarStyle.defaultStyle;
                    options.Frame = true;
                    options.Movable = true;
                    options.SkipTaskbar = false;
                    options.Resizable = true;
                    options.AutoHideMenuBar = false;
                }

                _logger.LogInformation("MidnightContinuationGuardService: showing guard window");
                // Any existing guard window is destroyed first, so at most one is tracked in
                // _guardWindow.
                CloseGuardWindowUi();

                _guardWindow = await Electron.WindowManager.CreateWindowAsync(options, viewPath);
                _guardWindow.Focus();
                if (fromShortcutPreview)
                {
                    _guardWindow.SetMenuBarVisibility(true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MidnightContinuationGuardService: error while showing guard window, {Message}", ex.Message);
            }
        }


        private void CloseGuardWindowUi()
        {
            if (_guardWindow != null)
            {
                _logger.LogInformation("MidnightContinuationGuardService: closing guard window");
                _guardWindow.Destroy();
                _guardWindow = null;
            }
        }

        private void ClearPendingState(bool keepUiState = false)
        {
            lock (_guardLock)
            {
                _pendingTask = null;
                _userConfirmedContinuation = false;
                HasAnswer = false;
            }

            if (!keepUiState)
            {
                CurrentTaskTitle = string.Empty;
                CurrentTaskStopDate = null;
                IsPostMidnightSummary = false;
                PostMidnightCloseStatus = null;
            }

            _timeGuardCoordinationService.SetMidnightGuardPendingOrVisible(false);
        }

        /// <summary>
        /// Force closes the guard window and clears the pending state.
        /// </summary>
        public void CloseGuardWindow()
        {
            CloseGuardWindowUi();
            ClearPendingState();
        }

        public async Task ShowPreviewWindowAsync(TimeTracking.Model.WorkingTask task = null)
        {
            // Prevent opening the window preview if the actual midnight window is already shown (it would conflict)
            if (_guardWindow != null)
            {
                return;
            }

            CurrentTaskTitle = task?.TaskNumberWithName ?? "#PREVIEW_002 | Podgląd okna MidnightContinuationGuard";
            // The stop date is 15 minutes ahead for display only. No deadline is armed.
            CurrentTaskStopDate = DateTime.Now.AddMinutes(15);

            IsPostMidnightSummary = false;
            PostMidnightCloseStatus = null;
            HasAnswer = false;

            await ShowGuardWindowAsync(true);
        }

        public void Dispose()
        {
            // Unsubscribing keeps the resume event from calling into a disposed service.
            _systemResumeDetectionService.OnSystemResumed -= SystemResumeDetectionService_OnSystemResumed;
            _preMidnightTimer.Stop();
            _preMidnightTimer.Dispose();
            _deadlineTimer.Stop();
            _deadlineTimer.Dispose();
            CloseGuardWindow();
        }
    }
}
