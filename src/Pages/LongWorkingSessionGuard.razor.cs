#nullable disable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TimeTracking.Services;

namespace TimeTracking.Pages;

partial class LongWorkingSessionGuard
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;
    
    [Inject]
    private WorkingTimeService workingTimeService { get; set; }= null!;

    [Inject] 
    private LongWorkingSessionGuardService longWorkingSessionGuard { get; set; } = null!;
    
    private bool IsTaskRunning = true;
    private bool IsDelegation = true;
    private System.Timers.Timer _timer = new(1000) { AutoReset = true };
    private TimeSpan _clock;
    private string _clockValue = "00:00:00";
    private string TaskTitle { get; set; }
    private string TaskStartTime { get; set; }
    private DateTime _timeStart;
    private DateTime _guardShownAt;
    private string _guardShownTimeText = "00:00:00";
    private string ClosingStatus { get; set; }
    private string _stopTime = "00:00:00";
    private int _counter { get; set; }


    protected override void OnInitialized()
    {
        base.OnInitialized();
        TaskTitle = longWorkingSessionGuard.CurrentTaskTitle;
        TaskStartTime = longWorkingSessionGuard.CurrentTaskStartDate.ToString("HH\\:mm\\:ss");
        _timeStart = longWorkingSessionGuard.CurrentTaskStartDate;
        // Captured once, before any stop path can run.
        _guardShownAt = DateTime.Now;
        _guardShownTimeText = _guardShownAt.ToString("HH\\:mm\\:ss");
        IsDelegation = longWorkingSessionGuard.IsDelegation;
        // Countdown length is 30 minutes; "hh" formats the TimeSpan's hours, so it shows as
        // 00:30:00.
        _clock = new TimeSpan(0, 0, 30, 0);
        _clockValue = _clock.ToString("hh\\:mm\\:ss");

        // The countdown runs only for non-delegation sessions, so a delegation guard never closes
        // the task by itself.
        if (!IsDelegation)
        {
            _timer.Elapsed += UpdateClock;
            _timer.Start();
        }
    }

    private void UpdateClock(Object source, System.Timers.ElapsedEventArgs e)
    {
        _clock = _clock.Subtract(TimeSpan.FromSeconds(1));
        _clockValue = _clock.ToString("hh\\:mm\\:ss");
        // Elapsed is raised on a thread-pool thread, so the re-render has to be marshalled through
        // the renderer.
        InvokeAsync(() =>
        {
            StateHasChanged();
        });
        
        // The clock starts at whole minutes and drops one second per tick, so it reaches exactly
        // zero after 1800 ticks.
        if (_clock.TotalSeconds == 0)
        {
            StopTimer();
            CloseWorkingTask(false).Wait();
        }
    }
    

    private async Task CloseWorkingTaskNow()
    {
        await CloseWorkingTask(true);
    }

    private async Task CloseWorkingTaskAtGuardShownTime()
    {
        // If the 30-minute countdown is still running when the user chooses the
        // shortened stop path, we must stop it first. Otherwise the timer can fire
        // later, while the next task is already being tracked, and incorrectly close
        // that next task because its state looks the same as a normal inactivity stop.
        StopTimer();
        IsTaskRunning = false;
        ClosingStatus = string.Empty;

        // The stop time is the moment the guard appeared, so time spent after the guard opened is
        // not counted.
        _stopTime = _guardShownAt.ToString("HH\\:mm\\:ss");
        workingTimeService.StopFromActivityMonitorWindowAtTime(_guardShownAt, false);

        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
    }
    

    private async Task CloseWorkingTask(bool stopByUser)
    {
        // The normal stop path also reaches this method from the guard timer and
        // from clicking the "end now" button. Stop the timer here as a safety net so
        // a timeout that was just scheduled cannot fire after the current task ends.
        StopTimer();
        IsTaskRunning = false;
        // Empty when the user stopped the task; otherwise the inactivity notice, prefixed with a
        // space.
        ClosingStatus = stopByUser ? "": " " + localizationService["Guard.StoppedDueToInactivity"];
        
        _stopTime = DateTime.Now.ToString("HH\\:mm\\:ss");
        workingTimeService.StopFromActivityMonitorWindow(stopByUser, false);

        await InvokeAsync(() =>
        {
            StateHasChanged();
        });
        
        
    }

    private void StopTimer()
    {
        // Disposing after stopping prevents the long-working-session countdown from
        // calling CloseWorkingTask later with stale data from a task that is no longer open.
        _timer.Stop();
        _timer.Dispose();
    }

    private void CloseWindow()
    {
        StopTimer();
        longWorkingSessionGuard.CloseGuardWindow();
    }
}
