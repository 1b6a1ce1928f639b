/*
 * Detects sleep, hibernation and system clock jumps by comparing consecutive clock checkpoints,
 * then closes the running task at the last moment the machine was known to be awake. Checkpoints
 * come from a repeating heartbeat timer and from the resume event. EvaluateCheckpoint swaps each
 * checkpoint into _lastCheckpoint under _guardLock, asks ClockSkewAnalyzer for a classification,
 * and maps it to a finish status and a reason key. FireGuard stops the in-memory task, persists
 * the stop and may add an inactivity entry. It then fills the public display properties, requests
 * a reverse sync and shows a non-closable window, which CloseGuardWindow dismisses before
 * re-baselining the checkpoint.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Runtime.InteropServices;
using ElectronNET.API;
using ElectronNET.API.Entities;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    /// <summary>
    /// Service that automatically closes a running task when a hibernation / sleep-wake cycle
    /// or a system clock change is detected.
    /// <para>
    /// Checkpoints are evaluated on a heartbeat timer and on the native resume notification of
    /// <see cref="SystemResumeDetectionService"/>. <see cref="ClockSkewAnalyzer"/> classifies the
    /// difference between two checkpoints. Whichever path fires first wins via a <c>_guardFired</c> flag.
    /// </para>
    /// </summary>
    public class HibernationGuardService : IDisposable
    {
        private readonly ILogger<HibernationGuardService> _logger;
        private readonly WorkingTimeService _workingTimeService;
        private readonly TaskService _taskService;
        private readonly AppStateEventHelper _appStateService;
        private readonly SystemResumeDetectionService _systemResumeDetectionService;
        private readonly ClockSkewAnalyzer _clockSkewAnalyzer;
        private readonly MidnightContinuationGuardService _midnightContinuationGuardService;
        private readonly IConfiguration _config;

        /// <summary>
        /// Read once in the constructor. The discrepancy threshold goes to the analyzer, the
        /// heuristic threshold drives the fallback and is the lower bound for dual entry, and the
        /// dual-entry maximum is its upper bound.
        /// </summary>
        private readonly TimeSpan _clockDiscrepancyThreshold;
        private readonly TimeSpan _hibernationHeuristicThreshold;
        private readonly TimeSpan _hibernationDualEntryMaxDuration;
        private readonly bool _skipDelegation;
        private readonly bool _hibernationDualEntryEnabled;

        /// <summary>
        /// Most recent checkpoint from either source; each new checkpoint is compared against it
        /// and then replaces it, always under _guardLock.
        /// </summary>
        private ClockCheckpoint _lastCheckpoint;
        /// <summary>
        /// Set while a FireGuard call runs. Every exit of FireGuard clears it, so it only drops
        /// triggers that arrive while another firing is in progress.
        /// </summary>
        private bool _guardFired;

        private BrowserWindow _guardWindow;

        /// <summary>
        /// Display values for the guard view, written by FireGuard; Reason holds a resource key,
        /// either Guard.HibernationDetected or Guard.SystemClockChanged.
        /// </summary>
        public string CurrentTaskTitle { get; private set; }
        public DateTime? CurrentTaskStopDate { get; private set; }
        public TimeSpan? CurrentTaskWorkedTime { get; private set; }
        public string Reason { get; private set; }
        public bool HasWorkTimeFinished { get; private set; }

        /// <summary>
        /// Serializes the checkpoint swap and the _guardFired test-and-set between heartbeat
        /// callbacks on thread-pool threads and resume evaluations started with Task.Run.
        /// </summary>
        private readonly object _guardLock = new object();
        /// <summary>
        /// Repeats because AutoReset is true, and keeps running until Dispose stops it.
        /// </summary>
        private readonly System.Timers.Timer _heartbeatTimer = new System.Timers.Timer() { AutoReset = true };

        public HibernationGuardService(
            ILogger<HibernationGuardService> logger,
            WorkingTimeService workingTimeService,
            TaskService taskService,
            AppStateEventHelper appStateService,
            SystemResumeDetectionService systemResumeDetectionService,
            ClockSkewAnalyzer clockSkewAnalyzer,
            MidnightContinuationGuardService midnightContinuationGuardService,
            IConfiguration config)
        {
            _logger = logger;
            _workingTimeService = workingTimeService;
            _taskService = taskService;
            _appStateService = appStateService;
            _systemResumeDetectionService = systemResumeDetectionService;
            _clockSkewAnalyzer = clockSkewAnalyzer;
            _midnightContinuationGuardService = midnightContinuationGuardService;
            _config = config;

            // Missing keys fall back to 5 minutes, 30 seconds, skipping delegation tasks, and dual
            // entry turned off.
            _clockDiscrepancyThreshold = TimeSpan.FromMinutes(_config.GetValue<double>("ClockDiscrepancyThresholdMinutes", 5));
            _hibernationHeuristicThreshold = TimeSpan.FromSeconds(_config.GetValue<double>("HibernationHeuristicThresholdSeconds", 30));
            _skipDelegation = _config.GetValue<bool>("HibernationGuardSkipDelegation", true);
            _hibernationDualEntryEnabled = _config.GetValue<bool>("HibernationDualEntryEnabled", false);
            var dualEntryMaxMinutes = _config.GetValue<double>("HibernationDualEntryMaxDurationMinutes", 60);
            // A zero or negative configured maximum is replaced by 60 minutes, so -5 becomes 60.
            _hibernationDualEntryMaxDuration = TimeSpan.FromMinutes(dualEntryMaxMinutes > 0 ? dualEntryMaxMinutes : 60);

            // Baseline checkpoint, so the first heartbeat measures from construction time.
            _lastCheckpoint = ClockCheckpoint.Capture();

            _systemResumeDetectionService.OnSystemResumed += SystemResumeDetectionService_OnSystemResumed;

            // Heartbeat runs at half the heuristic threshold, but not more often than every 5 seconds.
            _heartbeatTimer.Interval = Math.Max(5000, _hibernationHeuristicThreshold.TotalMilliseconds / 2);

            // With the default 30-second threshold the interval is 15000 ms; a 6-second threshold
            // gives 3000 ms, which is raised to 5000.
            _heartbeatTimer.Elapsed += Heartbeat_Elapsed;
            _heartbeatTimer.Start();

            _logger.LogInformation(
                "HibernationGuardService configured. ClockDiscrepancyThreshold:{ClockDiscrepancyThreshold}, HibernationHeuristicThreshold:{HibernationHeuristicThreshold}, SkipDelegation:{SkipDelegation}, NativeResumeDetectionSupported:{NativeSupported}, HeartbeatIntervalMs:{HeartbeatIntervalMs}, HibernationDualEntryEnabled:{HibernationDualEntryEnabled}, HibernationDualEntryMaxDuration:{HibernationDualEntryMaxDuration}",
                _clockDiscrepancyThreshold, _hibernationHeuristicThreshold, _skipDelegation,
                _systemResumeDetectionService.IsNativeDetectionSupported, _heartbeatTimer.Interval,
                _hibernationDualEntryEnabled, _hibernationDualEntryMaxDuration);
        }

        private void Heartbeat_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ClockCheckpoint current = ClockCheckpoint.Capture();
            EvaluateCheckpoint(current, nativeResumeSignaled: false);
        }

        /// <summary>
        /// Called by the native resume detection service.
        /// Offloads evaluation to the thread pool.
        /// </summary>
        private void SystemResumeDetectionService_OnSystemResumed(DateTime resumeUtc, long resumeTickCount64)
        {
            // Built from the timestamps the resume notification reported rather than captured now,
            // so the comparison uses the reported moment.
            var current = new ClockCheckpoint(resumeUtc, resumeTickCount64);
            // Evaluation moves off the notification's thread; the continuation only logs faults.
            Task.Run(() => EvaluateCheckpoint(current, nativeResumeSignaled: true))
                .ContinueWith(t => _logger.LogError(t.Exception, "HibernationGuardService: error while evaluating resume checkpoint."), TaskContinuationOptions.OnlyOnFaulted);
        }

        private void EvaluateCheckpoint(ClockCheckpoint current, bool nativeResumeSignaled)
        {
            ClockCheckpoint previous;
            lock (_guardLock)
            {
                // Read and replace happen in one locked step, so two concurrent evaluations each
                // compare against a different predecessor instead of the same one.
                previous = _lastCheckpoint;
                _lastCheckpoint = current;
            }

            // The previous checkpoint's UtcNow is passed on as the stop time, the last moment
            // known to be good.
            var result = _clockSkewAnalyzer.Classify(previous, current, nativeResumeSignaled, _clockDiscrepancyThreshold);

            // Heuristic fallback: on a non-native checkpoint, any skew greater than
            // HibernationHeuristicThreshold is treated as a hibernate event even when
            // the analyzer reports Normal.
            if (result.Classification == ClockSkewClassification.Normal &&
                !nativeResumeSignaled &&
                result.Skew > _hibernationHeuristicThreshold)
            {
                // Example with defaults: a heartbeat skew of 45 seconds that the analyzer calls
                // Normal still exceeds 30 seconds and fires as hibernation; native checkpoints
                // never take this path.
                _logger.LogInformation(
                    "HibernationGuardService heuristic fallback triggered. Skew:{Skew} exceeds HibernationHeuristicThreshold:{Threshold}",
                    result.Skew, _hibernationHeuristicThreshold);
                FireGuard(FinishStatus.AutoFinishDueToHibernation, "Guard.HibernationDetected", result, previous.UtcNow);
                return;
            }

            // Rollbacks and unexplained forward jumps share the clocks-difference status and
            // reason key; Normal does nothing.
            switch (result.Classification)
            {
                case ClockSkewClassification.LikelyHibernation:
                    FireGuard(FinishStatus.AutoFinishDueToHibernation, "Guard.HibernationDetected", result, previous.UtcNow);
                    break;
                case ClockSkewClassification.ClockRollback:
                    FireGuard(FinishStatus.AutoFinishDueToClocksDifferences, "Guard.SystemClockChanged", result, previous.UtcNow);
                    break;
                case ClockSkewClassification.UnexplainedForwardJump:
                    FireGuard(FinishStatus.AutoFinishDueToClocksDifferences, "Guard.SystemClockChanged", result, previous.UtcNow);
                    break;
                case ClockSkewClassification.Normal:
                default:
                    break;
            }
        }

        private void FireGuard(FinishStatus status, string reasonResourceKey, ClockSkewResult result, DateTime lastKnownGoodUtc)
        {
            lock (_guardLock)
            {
                // Test-and-set under the lock, so only one FireGuard call proceeds at a time.
                if (_guardFired)
                {
                    _logger.LogInformation("HibernationGuardService: guard already fired, skipping duplicate trigger.");
                    return;
                }
                _guardFired = true;
            }

            try
            {
                _logger.LogInformation("HibernationGuardService: entered FireGuard. Classification:{Classification}, Status:{Status}, Reason:{Reason}", result.Classification, status, reasonResourceKey);

                var runningTask = _taskService.GetAnyRunningTask();
                // Nothing to stop. The flag is cleared here and again in finally, so a later
                // checkpoint can still fire.
                if (runningTask == null)
                {
                    _logger.LogInformation("HibernationGuardService: classification {Classification} detected, but no running task found. Nothing to close.", result.Classification);
                    lock (_guardLock) { _guardFired = false; }
                    return;
                }

                _logger.LogInformation("HibernationGuardService: running task detected. Task:'{Task}', RevisionId:{RevisionId}, StartDate:{StartDate:yyyy-MM-dd HH:mm:ss}, IsDelegation:{IsDelegation}",
                    runningTask.TaskNumberWithName, runningTask.RevisionId, runningTask.startDate, runningTask.IsDelegation);

                // With the default HibernationGuardSkipDelegation of true, delegation tasks are
                // left running.
                if (_skipDelegation && runningTask.IsDelegation)
                {
                    _logger.LogInformation("HibernationGuardService: classification {Classification} detected for a delegation task ('{Task}'). Skipping (HibernationGuardSkipDelegation=true).",
                        result.Classification, runningTask.TaskNumberWithName);
                    lock (_guardLock) { _guardFired = false; }
                    return;
                }

                // Close the entry at the last time the machine is known to have been alive.
                DateTime lastGoodUtc = lastKnownGoodUtc;
                // A task without a start date takes lastGoodUtc as its start, so its worked time
                // below comes out as zero.
                WorkTime latestWorkTime = null;

                // Capture task start time before stopping
                var taskStartUtc = runningTask.startDate.HasValue ? runningTask.startDate.Value.ToUniversalTime() : lastGoodUtc;

                // Dual-entry decision is based on the wall-clock gap.
                var wallGapForDualEntry = result.WallDelta > TimeSpan.Zero ? result.WallDelta : TimeSpan.Zero;
                // Dual entry applies only to hibernation closes with the feature enabled, for a
                // wall gap from the heuristic threshold up to the maximum. With defaults and the
                // feature on, a 45-minute gap qualifies, while a 20-second or 2-hour gap does not.
                // A negative WallDelta was clamped to zero above, so it never qualifies while the
                // threshold is positive.
                bool useDualEntryForThisClose = false;
                if (status == FinishStatus.AutoFinishDueToHibernation && _hibernationDualEntryEnabled)
                {
                    useDualEntryForThisClose = wallGapForDualEntry >= _hibernationHeuristicThreshold
                        && wallGapForDualEntry <= _hibernationDualEntryMaxDuration;
                }

                // In-memory counting stops before anything is persisted; StopTaskAtKnownGoodTime
                // below closes the stored entry at lastGoodUtc rather than at the current time.
                _taskService.StopCurrentRunningTask();
                _logger.LogInformation("HibernationGuardService: in-memory counting stopped. EffectiveStopUtc:{EffectiveStopUtc:yyyy-MM-dd HH:mm:ss.fff}", lastGoodUtc);

                if (status == FinishStatus.AutoFinishDueToHibernation)
                {
                    _logger.LogInformation("HIBERNATION_DUAL_ENTRY: decision. Enabled:{Enabled}, WallDelta:{WallDelta}, Min:{Min}, Max:{Max}, UseDualEntry:{UseDualEntry}",
                        _hibernationDualEntryEnabled, wallGapForDualEntry, _hibernationHeuristicThreshold, _hibernationDualEntryMaxDuration, useDualEntryForThisClose);
                }

                _logger.LogWarning(
                    "HibernationGuardService: FIRING guard. Classification:{Classification}, Task:'{Task}', WallDelta:{WallDelta}, MonotonicDelta:{MonotonicDelta}, Skew:{Skew}, LastSyncDateTimeUtc:{LastSyncDateTimeUtc:yyyy-MM-dd HH:mm:ss.fff}, EffectiveStopUtc:{EffectiveStopUtc:yyyy-MM-dd HH:mm:ss.fff}, FinishStatus:{FinishStatus}",
                    result.Classification, runningTask.TaskNumberWithName, result.WallDelta, result.MonotonicDelta, result.Skew, latestWorkTime?.LastSyncDateTime, lastGoodUtc, status);

                // Cancel any pending post-midnight continuation window.
                _midnightContinuationGuardService.CancelPendingWindow();

                // Reset before persisting: if a later step throws, the catch only logs,
                // HasWorkTimeFinished stays false and no window is shown.
                CurrentTaskTitle = runningTask.TaskNumberWithName ?? string.Empty;
                Reason = reasonResourceKey;
                HasWorkTimeFinished = false;
                CurrentTaskWorkedTime = null;

                // Writes the stop at the last known good time for the task's RevisionId, passing
                // the skip-delegation setting along.
                _workingTimeService.StopTaskAtKnownGoodTime(
                    lastGoodUtc,
                    status,
                    _skipDelegation,
                    runningTask.RevisionId);

                if (useDualEntryForThisClose)
                {
                    // The inactivity entry spans the measured wall gap, so a lastGoodUtc of 10:00
                    // with a WallDelta of 40 minutes gives 10:00 to 10:40.
                    var hibernationEnd = result.WallDelta > TimeSpan.Zero
                        ? lastGoodUtc.Add(result.WallDelta)
                        : lastGoodUtc;
                    _workingTimeService.CreateHibernationInactivityEntry(runningTask, lastGoodUtc, hibernationEnd);
                }

                // Update display values after stopping the task
                CurrentTaskStopDate = lastGoodUtc.ToLocalTime();
                // Clamped so that a start later than lastGoodUtc shows zero instead of a negative
                // duration; a start of 09:00 and a stop of 10:30 UTC show 1:30.
                var workedSpan = lastGoodUtc - taskStartUtc;
                CurrentTaskWorkedTime = workedSpan < TimeSpan.Zero ? TimeSpan.Zero : workedSpan;

                HasWorkTimeFinished = true;

                // Raised only after the stop is persisted and the display values are final.
                _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();

                _workingTimeService.RequestImmediateReverseSync();

                // Show the guard window in the background so the timer / message thread is not blocked.
                Task.Run(() => ShowGuardWindowAsync())
                    .ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            _logger.LogError(t.Exception, "HibernationGuardService: unhandled error while showing guard window, resetting guard flag.");
                        }
                    }, TaskScheduler.Default);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "HibernationGuardService: error while firing guard, {Message}", exception.Message);
            }
            finally
            {
                // Runs on every exit, including the early returns above, which is why the flag
                // never stays set after a call.
                lock (_guardLock) { _guardFired = false; }
            }
        }

        private async Task ShowGuardWindowAsync()
        {
            try
            {
                // Only one window exists at a time; a later firing while it is open only updates
                // the display values.
                if (_guardWindow == null)
                {
                    // Skipped when no main window is set.
                    Startup.Window?.Restore();
                    string viewPath = "http://localhost:" + BridgeSettings.WebPort + "/HibernationGuard";

                    // Closable is false, so the window goes away only through CloseGuardWindow; it
                    // is centered and stays on top.
                    BrowserWindowOptions op = new BrowserWindowOptions()
                    {
                        AlwaysOnTop = true,
                        Closable = false,
                        Fullscreenable = false,
                        Maximizable = false,
                        SkipTaskbar = false,
                        Minimizable = false,
                        AutoHideMenuBar = true,
                        Center = true,
                        Icon = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot",
                            (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png"))
                    };

                    _logger.LogInformation("HibernationGuardService: showing guard window");
                    _guardWindow = await Electron.WindowManager.CreateWindowAsync(op, viewPath);
                    _guardWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                // Creation errors are logged and swallowed; _guardWindow stays null, so the next
                // firing tries again.
                _logger.LogError(ex, "HibernationGuardService: error while showing guard window, {Message}", ex.Message);
            }
        }

        public void CloseGuardWindow()
        {
            _logger.LogInformation("HibernationGuardService: closing guard window");
            if (_guardWindow != null)
            {
                // Display values are reset only when a window was open.
                HasWorkTimeFinished = false;
                CurrentTaskTitle = string.Empty;
                CurrentTaskStopDate = null;
                _guardWindow.Destroy();
                _guardWindow = null;
            }
            // Re-baselining makes the next heartbeat measure from now, so the time spent with the
            // window open is not compared against a stale checkpoint.
            lock (_guardLock)
            {
                _guardFired = false;
                _lastCheckpoint = ClockCheckpoint.Capture();
            }
        }

        public void Dispose()
        {
            // Unsubscribes so the resume service no longer calls into this instance, then stops
            // and releases the heartbeat.
            _systemResumeDetectionService.OnSystemResumed -= SystemResumeDetectionService_OnSystemResumed;
            _heartbeatTimer.Stop();
            _heartbeatTimer.Dispose();
        }
    }
}
