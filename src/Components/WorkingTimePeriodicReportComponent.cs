/*
 * Shows worked time for today, this week, the same period a week ago and this month, plus a
 * progress bar toward a fixed daily goal. Totals come from WorkingTimePeriodicReportService
 * through RefreshStatsAsync, which runs on init, on app-state events and from a one-second timer
 * that reloads at most every five minutes unless forced. While work time is counting, a tick gives
 * the live reports the running task's start time so that they add elapsed time, and clears it
 * again when counting stops. A gap of 30 seconds or more between ticks, such as after the machine
 * sleeps, forces a reload that first strips the live start times. Dispose stops the timer and
 * detaches the event handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components
{
    public class WorkingTimePeriodicReportComponent : ComponentBase, IDisposable
    {
        [Inject]
        private LocalizationService localizationService { get; set; } = null!;

        [Inject]
        private TaskService _taskService { get; set; } = null!;

        [Inject]
        private AppStateEventHelper appStateEventHelper { get; set; } = null!;

        [Inject]
        private WorkingTimePeriodicReportService workingTimePeriodicReportService { get; set; } = null!;

        [Inject]
        private ILogger<WorkingTimePeriodicReportComponent> Logger { get; set; } = null!;

        /// <summary>
        /// Keeping the handlers in fields lets Dispose remove the exact delegate instances that
        /// were added.
        /// </summary>
        private Action onWorkTimeChanged, onDayChanged;

        private List<WorkingTimePeriodicReport>? workingTimePeriodicReports;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, which is why every UI update
        /// goes through InvokeAsync.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(1000) { AutoReset = true };
        /// <summary>
        /// Becomes true once start dates have been pushed to the reports, so that ticks do not
        /// reapply them every second.
        /// </summary>
        private bool IsTimeCounting = false;
        private DateTime currentDate = DateTime.Today;
        private DateTime lastTickUtc = DateTime.UtcNow;
        /// <summary>
        /// MinValue makes the first unforced interval check count as already due.
        /// </summary>
        private DateTime lastStatsRefreshUtc = DateTime.MinValue;
        private readonly TimeSpan statsRefreshInterval = TimeSpan.FromMinutes(5);
        private readonly TimeSpan resumeGapThreshold = TimeSpan.FromSeconds(30);
        /// <summary>
        /// A single-slot semaphore so refreshes from the timer and from the events never fetch at
        /// the same time.
        /// </summary>
        private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set just before the forced reload that follows a long tick gap; that reload fetches with
        /// false, strips start dates, then clears the flag again.
        /// </summary>
        private bool suppressLiveTimerAfterResume;

        protected override async Task OnInitializedAsync()
        {
            await RefreshStatsAsync(force: true);

            // Work-time changes always reload, ignoring the five-minute limit, and re-render on
            // the component's dispatcher whatever thread raised the event.
            appStateEventHelper.OnWorkTimeChanged += onWorkTimeChanged = async () =>
            {
                await RefreshStatsAsync(force: true);
                suppressLiveTimerAfterResume = false;
                await InvokeAsync(() => StateHasChanged());
            };
                
            // Resetting IsTimeCounting makes the next tick read the running task's start time
            // again, clamped to the new day.
            appStateEventHelper.OnDayChanged += onDayChanged = async () =>
            {
                await RefreshStatsAsync(force: true);
                IsTimeCounting = false;
                await InvokeAsync(() => StateHasChanged());
            };

            // An exception escaping this async handler would surface on the thread pool, so it is
            // caught and logged here.
            timer.Elapsed += async (sender, e) =>
            {
                try { await InvokeAsync(() => UpdateTime(sender, e)); }
                catch (Exception ex) { Logger.LogError(ex, "Error while updating the working time statistics"); }
            };
            // Started only after the first load and the subscriptions, so early ticks find reports
            // in place.
            timer.Start();
        }

        public void Dispose()
        {
            timer.Stop();
            appStateEventHelper.OnWorkTimeChanged -= onWorkTimeChanged;
            appStateEventHelper.OnDayChanged -= onDayChanged;
        }

        private async Task UpdateTime(object? sender, System.Timers.ElapsedEventArgs e)
        {
            var nowUtc = DateTime.UtcNow;
            // Normally about one second; much larger after sleep or suspension.
            var elapsedSinceLastTick = nowUtc - lastTickUtc;
            lastTickUtc = nowUtc;

            // Example: the laptop sleeps for 10 minutes, the next tick sees 600 s ≥ 30 s, forces a
            // reload and drops live counting until it is set again below.
            if (elapsedSinceLastTick >= resumeGapThreshold)
            {
                suppressLiveTimerAfterResume = true;
                await RefreshStatsAsync(force: true);
                IsTimeCounting = false;
            }
            else if (nowUtc - lastStatsRefreshUtc >= statsRefreshInterval)
            {
                await RefreshStatsAsync();
            }

            // Compares local dates, so the first tick after midnight reloads and restarts today's
            // counting.
            if (DateTime.Today != currentDate)
            {
                currentDate = DateTime.Today;
                await RefreshStatsAsync(force: true);
                IsTimeCounting = false;
            }

            // Nothing can be updated before a report list has been loaded.
            if (workingTimePeriodicReports == null) return;

            if (appStateEventHelper.IsWorkTimeCounting && !suppressLiveTimerAfterResume)
            {
                if (!IsTimeCounting)
                {
                    DateTime? startDate = _taskService.GetCurrentRunningTaskStartTime();
                    // A task started before today counts from midnight in today's report. Example:
                    // a task started at 22:00 yesterday uses 00:00 for index 0 and 22:00 for the
                    // others; a null start stays null.
                    DateTime? todayStartDate = startDate?.Date < DateTime.Today ? DateTime.Today : startDate;

                    // Relies on the service's list order: 0 today, 1 this week, 3 this month;
                    // index 2, the week-ago figure, never gets a live start date.
                    workingTimePeriodicReports[0].SetStartDate(todayStartDate);
                    workingTimePeriodicReports[1].SetStartDate(startDate);
                    workingTimePeriodicReports[3].SetStartDate(startDate);
                    workingTimePeriodicReports[4].SetStartDate(startDate);

                    IsTimeCounting = true;
                }
            }
            else if (IsTimeCounting)
            {
                workingTimePeriodicReports[0].SetStartDate(null);
                workingTimePeriodicReports[1].SetStartDate(null);
                workingTimePeriodicReports[3].SetStartDate(null);
                workingTimePeriodicReports[4].SetStartDate(null);

                IsTimeCounting = false;
            }
            // Re-renders on every tick so the live values keep advancing.
            await InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Checks the interval twice: the check before the lock skips waiting, and the check after
        /// it catches a refresh another caller finished while this one waited. force skips both
        /// checks.
        /// </summary>
        private async Task RefreshStatsAsync(bool force = false)
        {
            var nowUtc = DateTime.UtcNow;
            if (!force && nowUtc - lastStatsRefreshUtc < statsRefreshInterval)
            {
                return;
            }

            await refreshLock.WaitAsync();

            try
            {
                nowUtc = DateTime.UtcNow;
                if (!force && nowUtc - lastStatsRefreshUtc < statsRefreshInterval)
                {
                    return;
                }

                // Replaces the whole list; after a long gap the flag makes this call pass false.
                workingTimePeriodicReports = await workingTimePeriodicReportService.GetWorkingTimePeriodicReportAsync(!suppressLiveTimerAfterResume);
                // Stale statistics or a resume get no live time on top, and IsTimeCounting resets
                // so a later tick can apply start dates again.
                if (!workingTimePeriodicReportService.HasFreshStatistics || suppressLiveTimerAfterResume)
                {
                    foreach (var report in workingTimePeriodicReports)
                        report.SetStartDate(null);
                    IsTimeCounting = false;
                }

                if (suppressLiveTimerAfterResume)
                {
                    suppressLiveTimerAfterResume = false;
                }

                // Timestamped after the fetch completes, so the five minutes count from the end of
                // the reload.
                lastStatsRefreshUtc = DateTime.UtcNow;
            }
            finally
            {
                // Released in finally so a failed fetch cannot block every later refresh.
                refreshLock.Release();
            }
        }

        /// <summary>
        /// 7 h 30 min, i.e. 450 minutes, the denominator of the progress bar.
        /// </summary>
        private static readonly TimeSpan DailyGoal = new TimeSpan(7, 30, 0);

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Renders nothing until the first load has produced a report list.
            if(workingTimePeriodicReports != null)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "app-main-progress-container");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "progress-boxes-container");
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "class", "progress-box");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "class", "label-container");
                __builder.AddContent(8, localizationService["Stats.HoursToday"]);
                __builder.CloseElement();
                __builder.OpenElement(9, "div");
                __builder.AddAttribute(10, "class", "data-container");
                __builder.AddContent(11, workingTimePeriodicReports[0].TimeAmountString);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(12, "\r\n            ");
                __builder.OpenElement(13, "div");
                __builder.AddAttribute(14, "class", "progress-box");
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "label-container");
                __builder.AddContent(17, localizationService["Stats.ThisWeek"]);
                __builder.CloseElement();
                __builder.OpenElement(18, "div");
                __builder.AddAttribute(19, "class", "data-container");
                __builder.AddContent(20, workingTimePeriodicReports[1].TimeAmountString);
                __builder.CloseElement();
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "details-container");
                __builder.AddContent(23, localizationService["Stats.WeekAgo"]);
                __builder.AddContent(24, " ");
                __builder.AddContent(25, workingTimePeriodicReports[2].TimeAmountString);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(26, "\r\n            ");
                __builder.OpenElement(27, "div");
                __builder.AddAttribute(28, "class", "progress-box");
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "label-container");
                __builder.AddContent(31, localizationService["Stats.ThisMonth"]);
                __builder.CloseElement();
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "data-container");
                __builder.AddContent(34, workingTimePeriodicReports[3].TimeAmountString);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(35, "\r\n        ");
                __builder.OpenElement(36, "div");
                __builder.AddAttribute(37, "class", "progress-bar-container");
                __builder.AddAttribute(38, "title", "Cel dzienny: tymczasowa wartość prezentacyjna");
                __builder.OpenElement(39, "div");
                __builder.AddAttribute(40, "class", "progress-bar");
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "current-bar");
                // Width = (stored + live minutes today) / 450 × 100, clamped to 0–100. Example:
                // 225 min gives 50%, 540 min gives 100. The invariant culture keeps a dot as the
                // CSS decimal separator.
                __builder.AddAttribute(43, "style", "width: " + Math.Clamp((workingTimePeriodicReports[0].TimeAmount + workingTimePeriodicReports[0].CurrentTimeAmount).TotalMinutes / DailyGoal.TotalMinutes * 100, 0, 100).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(44, "\r\n            ");
                __builder.OpenElement(45, "div");
                __builder.AddAttribute(46, "class", "value-container");
                __builder.AddContent(47, workingTimePeriodicReports[0].TimeAmountString);
                __builder.AddContent(48, " / ");
                // The escaped colon makes the custom format print "07:30".
                __builder.AddContent(49, DailyGoal.ToString("hh\\:mm"));
                __builder.AddContent(50, " dziennego celu");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            
        }
    }
}
