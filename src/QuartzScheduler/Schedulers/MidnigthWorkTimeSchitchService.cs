using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Threading.Tasks;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.QuartzScheduler.Schedulers
{
    //przez atrybut DisallowConcurrentExecution nie nałożemy na siebie wykonywania się tego samego joba
    [DisallowConcurrentExecution]
    public class MidnigthWorkTimeSchitchService : IJob
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<MidnigthWorkTimeSchitchService> _logger;
        private readonly TaskService _taskService;
        private readonly WorkingTimeService _workingTimeService;
        private readonly MidnightContinuationGuardService _midnightContinuationGuardService;

        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }
        public bool IsDelegation { get; set; }

        public MidnigthWorkTimeSchitchService(AppStateEventHelper appStateService, ILogger<MidnigthWorkTimeSchitchService> logger, TaskService taskService, WorkingTimeService workingTimeService, MidnightContinuationGuardService midnightContinuationGuardService)
        {
            this._appStateService = appStateService;
            this._logger = logger;
            this._taskService = taskService;
            _logger.LogInformation("MidnigthWorkTimeSchitchService config");
            _workingTimeService = workingTimeService;
            _midnightContinuationGuardService = midnightContinuationGuardService;
        }

        /// <summary>
        /// Returns the guard's task, so Quartz treats the job as running until the midnight check
        /// has finished.
        /// </summary>
        Task IJob.Execute(IJobExecutionContext context)
        {
            _logger.LogInformation($"Run ContractorExporter JOB");
            return GuardMidnightWorkingTime();
        }

        /// <summary>
        /// Returns false only when no qualifying task is running. Every other path returns true,
        /// including one where an exception was caught.
        /// </summary>
        async Task<bool> GuardMidnightWorkingTime()
        {
            try
            {
                _logger.LogInformation("GuardMidnightWorkingTime fired");
                // The day change is raised before any task lookup, so listeners get it even when
                // nothing is running.
                _appStateService.NotifyDayChanged();

                WorkingTask? wt = _taskService.GetAnyRunningTask();
                // A task that has counted less than one minute is left running and is not stopped
                // here.
                if (wt == null || wt.CurrentTimeAmount < TimeSpan.FromMinutes(1)) //zabezpieczenie przed sytuacja kokiedy klient nie zdążył zaczać czasu pracy a już jest po północy 
                {
                    _logger.LogInformation("GuardMidnightWorkingTime no active workingTime found");
                    _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                    return false;
                }

                _appStateService.AddTimestamp();

                _logger.LogInformation($"GuardMidnightWorkingTime found active workingTime {wt}");

                DateTime? previousActivity; //Używane tylko jeśli ktoś pikuje w nocy >20 minut (długa przerwa)
                // previousActivity is read only in the long-break branch, through .Value. That
                // branch relies on HasBreakLongerThan setting it whenever it returns true.
                bool wasLongerBreak = _appStateService.HasBreakLongerThan(TimeSpan.FromMinutes(20), out previousActivity);

                // Local time of day stands in for the time since midnight. For example, a run at
                // 00:07:30 gives 7.5 minutes, which is over the 5-minute window, so the watchdog
                // branch runs.
                TimeSpan timeSinceMidnight = DateTime.Now.TimeOfDay;
                TimeSpan maxAllowedTimeAfterMidnight = TimeSpan.FromMinutes(5);

                // The watchdog check comes before the break check. Past the window, the task is
                // stopped at 23:59:59 even if a long break was also detected.
                if (timeSinceMidnight > maxAllowedTimeAfterMidnight)
                {
                    //Watchdog: there is still an active task well into the next day that was NOT closed by
                    // MidnightContinuationGuardService or HibernationGuardService. Log a warning and stop the task
                    // at the end of the previous day without creating a new time entry.
                    _logger.LogWarning($"GuardMidnightWorkingTime: fallback watchdog triggered - active task still running {timeSinceMidnight} after midnight, " +
                        $"but was not closed by MidnightContinuationGuardService/HibernationGuardService. " +
                        $"Stopping task at 23:59:59 without creating new entry.");

                    await Task.Run(() =>
                    {
                        // Today's date minus one second is the last second of the previous day. A
                        // run at 00:10 on the 2nd gives 23:59:59 on the 1st.
                        DateTime currentDayEndTime = DateTime.Now.Date.AddSeconds(-1);
                        _workingTimeService.StopTaskOnTime(
                            currentDayEndTime,
                            FinishStatus.AutoFinishAfterSystemRestart);
                        return true;
                    }).ConfigureAwait(false);
                }
                else if (!wasLongerBreak)
                {
                    //Normal midnight crossing (the user has been continuously active): handled by
                    // MidnightContinuationGuardService's own timers. Nothing to do here.
                    _logger.LogInformation($"GuardMidnightWorkingTime: normal midnight crossing for task '{wt.TaskNumberWithName}' " +
                        $"is handled by MidnightContinuationGuardService's own timers. No action needed here.");
                }
                else
                {
                    //The user went inactive for a long time (> 20 min) before midnight - e.g. they left the PC running and went home.
                    // Auto-finish the task at the last-known activity time.
                    _logger.LogInformation($"GuardMidnightWorkingTime run StartAndStopTask with long break");

                    // The stop time is the last activity before the break, not midnight, so the
                    // inactive stretch is not counted as work.
                    await Task.Run(() =>
                    {
                        _workingTimeService.StopTaskOnTime(
                            previousActivity.Value,
                            FinishStatus.AutoFinishDueToUserInactivity);
                        return true;
                    }).ConfigureAwait(false);
                }

                _logger.LogInformation("GuardMidnightWorkingTime NotifyOnWorkTimeCountingChangedOnBackend");

                // This is reached on every branch that found a task, including the no-action one.
                // It is skipped if anything above throws.
                _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
            }
            catch (Exception ex)
            {
                this._logger.LogError("Error on show LongWorkingSessionGuard " + ex.Message, ex);
            }

            return true;
        }

        public void Dispose()
        {
        }
    }


    //przez atrybut DisallowConcurrentExecution nie nałożemy na siebie wykonywania się tego samego joba

    [DisallowConcurrentExecution]
    public class NotificationRefreshJob : IJob
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<NotificationRefreshJob> _logger;

        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }
        public bool IsDelegation { get; set; }

        public NotificationRefreshJob(AppStateEventHelper appStateService, ILogger<NotificationRefreshJob> logger)
        {
            this._appStateService = appStateService;
            this._logger = logger;

            _logger.LogInformation($" NotificationRefreshJob config");
        }

        /// <summary>
        /// This only flags a refresh in app state. The returned task is already complete, so Quartz
        /// finishes the job at once.
        /// </summary>
        Task IJob.Execute(IJobExecutionContext context)
        {
            _logger.LogInformation($"Run NotificationRefreshJob JOB");
            _appStateService.SetRefreshNotification();

            return Task.FromResult(() => true);
        }

        public void Dispose()
        {
        }
    }
}
