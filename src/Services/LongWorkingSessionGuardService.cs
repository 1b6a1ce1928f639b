/*
 * Watches the running work timer and opens a guard window once a task has run continuously for a
 * configurable number of hours. A one-shot timer is armed when work-time counting switches on and
 * re-armed after every tick. LongSessionPromptPolicy computes the wait until the next whole
 * multiple of the limit since the continuous session began. Ticks do nothing for tasks started on
 * an earlier day or before the last system resume, while the midnight guard is pending or visible,
 * and for delegation tasks. A system resume and a stop of counting both clear the shared
 * continuous-session state in TimeGuardCoordinationService.
 */
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services;

/// <summary>
/// Timing rules that depend only on their arguments, kept apart from the service.
/// </summary>
internal static class LongSessionPromptPolicy
{
    /// <summary>
    /// A task qualifies only when it has a start, started on today's calendar date and started
    /// after the last resume. Before any resume the last resume is DateTime.MinValue, so only the
    /// first two conditions decide.
    /// </summary>
    internal static bool IsCurrentSession(DateTime? start, DateTime now, DateTime lastResumeLocalTime)
    {
        return start.HasValue &&
               start.Value.Date == now.Date &&
               start.Value > lastResumeLocalTime;
    }

    /// <summary>
    /// Returns the delay to the next whole multiple of limit counted from start, never less than
    /// one second. Example: with a limit of 4h and 9h30m elapsed, the remainder is 1h30m and the
    /// wait is 2h30m. With exactly 8h elapsed, the remainder is 0 and the wait is a full 4h rather
    /// than zero.
    /// </summary>
    internal static double GetMillisecondsUntilNextPrompt(DateTime start, DateTime now, TimeSpan limit)
    {
        // Prevents the tick modulo below from dividing by zero when the configured limit is zero
        // or negative.
        if (limit <= TimeSpan.Zero)
            return 1000;

        var elapsedTicks = (now - start).Ticks;
        var remainder = elapsedTicks % limit.Ticks;
        var remaining = remainder == 0
            ? limit
            : new TimeSpan(limit.Ticks - remainder);

        return Math.Max(1000, remaining.TotalMilliseconds);
    }
}

public class LongWorkingSessionGuardService : IDisposable
{
    BrowserWindow? _guardWindow = null;
    /// <summary>
    /// AutoReset is false, so each Elapsed event fires once and the handler must start the timer
    /// again itself.
    /// </summary>
    private System.Timers.Timer _timer = new System.Timers.Timer() { AutoReset = false };
    private readonly AppStateEventHelper _appStateService;
    private readonly ILogger<LongWorkingSessionGuardService> _logger;
    private readonly TaskService _taskService;
    private readonly MessageWindowFactory _messageWindowFactory;
    private readonly TimeGuardCoordinationService _timeGuardCoordinationService;
    private readonly SystemResumeDetectionService _resumeDetectionService;
    private readonly TimeSpan _longSessionLimit;
    private readonly TimeSpan delegationLimit;
    /// <summary>
    /// Local time of the most recent system resume. A task that started at or before this moment
    /// never triggers a prompt.
    /// </summary>
    private DateTime _lastResumeLocalTime = DateTime.MinValue;
    /// <summary>
    /// Details of the task shown in the guard window, filled in just before each window is created.
    /// </summary>
    public string CurrentTaskTitle { get; set; }
    public DateTime CurrentTaskStartDate { get; set; }
    public bool IsDelegation { get; set; }

    public LongWorkingSessionGuardService(
        AppStateEventHelper appStateService,
        ILogger<LongWorkingSessionGuardService> logger,
        TaskService taskService,
        MessageWindowFactory messageWindowFactory,
        TimeGuardCoordinationService timeGuardCoordinationService,
        SystemResumeDetectionService resumeDetectionService,
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _appStateService = appStateService;
        _logger = logger;
        _taskService = taskService;
        _timeGuardCoordinationService = timeGuardCoordinationService;
        _resumeDetectionService = resumeDetectionService;
        _messageWindowFactory = messageWindowFactory;
        _longSessionLimit = TimeSpan.FromHours(
            config.GetValue<double>("LongWorkingSessionLimitHours", 4));
        delegationLimit =  TimeSpan.FromHours(9);
        _logger.LogInformation("LongWorkingSessionGuardService config");
        _timer.Elapsed += GuardWindowTimerElapsed;
        _timer.Interval = GetTimeForTimer();
        _appStateService.OnIsWorkTimeCountingChanged += AppStateService_OnIsWorkTimeCountingChanged;
        _resumeDetectionService.OnSystemResumed += OnSystemResumed;
        // Called once directly so the timer matches a counting state that was already on before
        // this service subscribed.
        AppStateService_OnIsWorkTimeCountingChanged();
    }

    private void AppStateService_OnIsWorkTimeCountingChanged()
    {
        if (_appStateService.IsWorkTimeCounting)
        {
            _logger.LogInformation("Start LongWorkingSessionGuardService timer");
            _timer.Enabled = true;
            _timer.Interval = GetTimeForTimer();
            // Stopping and then starting restarts the countdown from now with the new interval,
            // even if the timer was already running.
            _timer.Stop();
            _timer.Start();
        }
        else
        {
            _logger.LogInformation("STOP LongWorkingSessionGuardService timer");
            // Stopping work clears the shared continuous-session state before the timer is halted.
            _timeGuardCoordinationService.ClearContinuousSession();
            _timer.Enabled = false;
            _timer.Stop();
        }
    }

    private void OnSystemResumed(DateTime resumeUtc, long tickCount)
    {
        // Stored in local time because IsCurrentSession compares it with task start dates in local
        // time.
        _lastResumeLocalTime = resumeUtc.ToLocalTime();
        _timeGuardCoordinationService.ClearContinuousSession();
        _timer.Stop();
        CloseGuardWindow();
        if (_appStateService.IsWorkTimeCounting)
        {
            // After a resume the timer uses a five-minute poll instead of the computed delay.
            _timer.Interval = TimeSpan.FromMinutes(5).TotalMilliseconds;
            _timer.Start();
        }
    }

    private bool CanPrompt(WorkingTask? task, DateTime now)
    {
        return LongSessionPromptPolicy.IsCurrentSession(
            task?.startDate,
            now,
            _lastResumeLocalTime);
    }

    /// <summary>
    /// Polls every five minutes while no qualifying task is running. Otherwise it waits until the
    /// next multiple of the limit since the continuous start.
    /// </summary>
    private double GetTimeForTimer()
    {
        var task = _taskService.GetAnyRunningTask();
        if (!CanPrompt(task, DateTime.Now))
        {
            return TimeSpan.FromMinutes(5).TotalMilliseconds;
        }

        var continuousStart = _timeGuardCoordinationService.ResolveContinuousSessionStart(task);
        return LongSessionPromptPolicy.GetMillisecondsUntilNextPrompt(
            continuousStart,
            DateTime.Now,
            _longSessionLimit);
    }

    /// <summary>
    /// Runs as async void from the timer's Elapsed event, so exceptions are caught and logged here.
    /// Every early return still passes through finally, which re-arms the timer while counting is
    /// on. This is how the one-shot timer keeps cycling.
    /// </summary>
    private async void GuardWindowTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        _timer.Stop();
        try
        {
            if (_appStateService.IsWorkTimeCounting)
            {
                var runningTask = _taskService.GetAnyRunningTask();
                // A passing check also means runningTask is non-null, because a null task gives no
                // start date.
                if (!CanPrompt(runningTask, DateTime.Now))
                {
                    return;
                }

                if (_timeGuardCoordinationService.IsMidnightGuardPendingOrVisible)
                {
                    _logger.LogInformation("LongWorkingSessionGuardService: suppressed because midnight guard is active/pending.");
                    return;
                }

                var continuousStart = _timeGuardCoordinationService.ResolveContinuousSessionStart(runningTask);
                // No prompt appears until the full limit has passed since the continuous start.
                if (DateTime.Now - continuousStart < _longSessionLimit)
                {
                    return;
                }

                if (runningTask.IsDelegation)
                {
                    _logger.LogInformation($"Is delegation, next run in {_timer.Interval / 1000} seconds ");
                    return;
                }

                // At most one guard window is open at a time. The OnClosed handler clears the
                // field so a later cycle can open a new window.
                if (_guardWindow == null && runningTask != null)
                {
                    CurrentTaskStartDate = runningTask.startDate.Value;
                    CurrentTaskTitle = runningTask.TaskNumberWithName;
                    IsDelegation = runningTask.IsDelegation;
                    _logger.LogInformation("SHOW LongWorkingSessionGuard window");

                    Startup.Window.Restore();

                    _guardWindow = await _messageWindowFactory.CreateWindowAsync("LongWorkingSessionGuard");
                    _guardWindow.OnClosed += () => _guardWindow = null;
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on show LongWorkingSessionGuard " + $"{ex.Message}");
        }
        finally
        {
            if (_appStateService.IsWorkTimeCounting)
            {
                _timer.Interval = GetTimeForTimer();
                _timer.Start();
            }
        }
    }

    /// <summary>
    /// Destroys the window and drops the reference so the next timer cycle can open a new one. It
    /// only logs when no window is open.
    /// </summary>
    public void CloseGuardWindow()
    {
        _logger.LogInformation("close LongWorkingSessionGuardService window");
        if (_guardWindow != null)
        {
            _guardWindow.Destroy();
            if (_guardWindow != null)
            {
                _guardWindow = null;
            }
        }
    }

    /// <summary>
    /// Opens the guard window on demand without the timing checks. It uses the given task, else the
    /// running task, else placeholder values (a start 57 minutes ago and a sample title). If a
    /// window is already open it is focused instead. If focusing throws, the reference is cleared
    /// and a new window is created.
    /// </summary>
    public async Task ShowPreviewWindowAsync(WorkingTask? task = null)
    {
        if (_guardWindow != null)
        {
            try
            {
                _guardWindow.Focus();
                return;
            }
            catch
            {
                _guardWindow = null;
            }
        }

        try
        {
            var taskToShow = task ?? _taskService.GetAnyRunningTask();
            CurrentTaskStartDate = taskToShow?.startDate ?? DateTime.Now.AddMinutes(-57);
            CurrentTaskTitle = taskToShow?.TaskNumberWithName ?? "#PREVIEW_001 | Podgląd okna LongWorkingSessionGuard";
            IsDelegation = taskToShow?.IsDelegation ?? false;
            Startup.Window?.Restore();
            _guardWindow = await _messageWindowFactory.CreateWindowAsync("LongWorkingSessionGuard", true);
            _guardWindow.OnClosed += () =>
            {
                _guardWindow = null;
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while showing LongWorkingSessionGuard preview window");
            _guardWindow = null;
        }
    }

    /// <summary>
    /// Unsubscribes from both events first, so no handler re-arms the timer during teardown.
    /// </summary>
    public void Dispose()
    {
        _appStateService.OnIsWorkTimeCountingChanged -= AppStateService_OnIsWorkTimeCountingChanged;
        _resumeDetectionService.OnSystemResumed -= OnSystemResumed;
        CloseGuardWindow();
        _timer.Stop();
        _timer.Dispose();
    }
}
