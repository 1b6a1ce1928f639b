/*
 * Builds five working-time report rows from a server list of second totals and a local database
 * total of today's finished work, adjusting each row for a running task. A single-slot semaphore
 * serializes refreshes. On success a snapshot, with running time folded in, is cached for the
 * current user and day. When the server list has the wrong length, the cached values are reused,
 * and today's row is kept at least at the local total. The last published list feeds
 * AreAllStatisticsZero, which gates RefreshWhenAllStatisticsZeroAsync.
 */
using Microsoft.EntityFrameworkCore;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services;

/// <summary>
/// Service for retrieving and managing periodic working time reports
/// </summary>
public class WorkingTimePeriodicReportService
{
    /// <summary>
    /// API wrapper for Rennetia operations
    /// </summary>
    private readonly RennetiaApiWrapper _rennetiaApiWrapper;

    /// <summary>
    /// Service for managing tasks
    /// </summary>
    private readonly TaskService _taskService;

    /// <summary>
    /// Service for managing application state
    /// </summary>
    private readonly AppStateEventHelper _appStateService;

    /// <summary>
    /// Fallback snapshot, valid only while the user and date below match the current ones.
    /// </summary>
    private List<WorkingTimePeriodicReport> _lastSuccessfulReports;
    private string _lastSuccessfulUser;
    private DateTime _lastSuccessfulDate;
    /// <summary>
    /// One slot, so only one refresh at a time reads or writes the cache fields.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>
    /// A fresh list per call keeps published lists separate from each other. Rows are later
    /// addressed by index, so this order matters.
    /// </summary>
    private static List<WorkingTimePeriodicReport> NewReports() => new()
    {
        new WorkingTimePeriodicReport { Header = "Hours today" },
        new WorkingTimePeriodicReport { Header = "This week" },
        new WorkingTimePeriodicReport { Header = "1 week ago" },
        new WorkingTimePeriodicReport { Header = "" },
        new WorkingTimePeriodicReport { Header = "Hours left" }
    };

    /// <summary>
    /// True only when the last refresh got a server list matching the row count.
    /// </summary>
    public bool HasFreshStatistics { get; private set; }

    /// <summary>
    /// Starts filled, so _reports is never null before the first refresh.
    /// </summary>
    private List<WorkingTimePeriodicReport> _reports = NewReports();

    /// <summary>
    /// Initializes a new instance of the WorkingTimePeriodicReportService class
    /// </summary>
    /// <param name="rennetiaApiWrapper">API wrapper for Rennetia operations</param>
    public WorkingTimePeriodicReportService(RennetiaApiWrapper rennetiaApiWrapper, TaskService taskService, AppStateEventHelper appStateService)
    {
        _rennetiaApiWrapper = rennetiaApiWrapper;
        _taskService = taskService;
        _appStateService = appStateService;
    }

    /// <summary>
    /// Retrieves periodic working time reports for different time periods
    /// </summary>
    /// <param name="allowRunning">Whether to include currently running tasks</param>
    /// <returns>List of working time reports for different periods</returns>
    public async Task<List<WorkingTimePeriodicReport>> GetWorkingTimePeriodicReportAsync(bool allowRunning = true)
    {
        await _refreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            string user = _appStateService.UserLogin;
            DateTime today = DateTime.Today;
            // A change of user or day drops the cache, so another user's or an earlier day's
            // figures never fill the fallback.
            if (_lastSuccessfulUser != user || _lastSuccessfulDate != today)
            {
                _lastSuccessfulReports = null;
            }

            // A blank user skips the server call and leaves null, which forces the fallback
            // branch.
            List<int> timeAmounts = string.IsNullOrWhiteSpace(user) ? null : await _rennetiaApiWrapper.GetWorkTimeReportAsync().ConfigureAwait(false);
            // A six-entry list with zero at index 3 is trimmed to five to match the rows. Any
            // other length goes to the fallback.
            if (timeAmounts?.Count == 6 && timeAmounts[3] == 0) timeAmounts.RemoveAt(3);
            var reports = NewReports();
            long completedSeconds = string.IsNullOrWhiteSpace(user) ? 0 : await GetTodayCompletedSecondsFromLocalDbAsync(user, today).ConfigureAwait(false);

            if (timeAmounts?.Count == reports.Count)
            {
                HasFreshStatistics = true;
                DateTime? start = allowRunning ? _taskService.GetCurrentRunningTaskStartTime() : null;
                // A task started before midnight counts from today's start: a task started at
                // 23:00 yesterday counts from 00:00.
                DateTime? todayStart = start.HasValue && start.Value < today ? today : start;

                // Today's row uses the local database seconds, not the server list.
                reports[0].TimeAmount = TimeSpan.FromSeconds(completedSeconds);
                reports[0].SetStartDate(todayStart);

                for (int i = 1; i < 4; i++)
                {
                    DateTime? periodStart = i == 2 ? null : start; // "1 week ago" is not running
                    reports[i].TimeAmount = GetBaseReportTime(timeAmounts[i], periodStart);
                    reports[i].SetStartDate(periodStart);
                }

                // Index 3 of the server list is read again here, now with the running start
                // applied.
                reports[4].TimeAmount = GetBaseReportTime(timeAmounts[3], start);
                reports[4].MonthBaseTime = TimeSpan.FromSeconds(-timeAmounts[4]);
                reports[4].SetStartDate(start);

                // New objects with CurrentTimeAmount added, so the cache holds totals as of now
                // and isn't changed by later edits to the published rows.
                _lastSuccessfulReports = reports
                    .Select(r => new WorkingTimePeriodicReport
                    {
                        Header = r.Header,
                        TimeAmount = r.TimeAmount + r.CurrentTimeAmount,
                        MonthBaseTime = r.MonthBaseTime
                    })
                    .ToList();
                _lastSuccessfulUser = user;
                _lastSuccessfulDate = today;
            }
            else
            {
                HasFreshStatistics = false;
                // Keep last durable values instead of publishing the ambiguous Rennetia copies as 0:00.
                if (_lastSuccessfulReports != null)
                {
                    // Copies by position; both lists hold five rows in NewReports order.
                    for (int i = 0; i < reports.Count; i++)
                    {
                        reports[i].TimeAmount = _lastSuccessfulReports[i].TimeAmount;
                        reports[i].MonthBaseTime = _lastSuccessfulReports[i].MonthBaseTime;
                    }
                }

                // Never below the local total: a cached 3600 and a local 4000 give 4000.
                reports[0].TimeAmount = TimeSpan.FromSeconds(Math.Max(completedSeconds, (long)reports[0].TimeAmount.TotalSeconds));
            }

            // Published for AreAllStatisticsZero.
            _reports = reports;
            return reports;
        }
        finally
        {
            // Released in finally, so an exception doesn't block every later refresh.
            _refreshLock.Release();
        }
    }

    public bool AreAllStatisticsZero()
    {
        // True only when every row has zero time, zero month base and no running task.
        return _reports.All(item => item.TimeAmount == TimeSpan.Zero && item.MonthBaseTime == TimeSpan.Zero && !item.IsRunning);
    }

    public async Task<bool> RefreshWhenAllStatisticsZeroAsync()
    {
        if (!AreAllStatisticsZero())
        {
            return false;
        }

        // The result is discarded. True means a refresh ran, not that values changed.
        await GetWorkingTimePeriodicReportAsync().ConfigureAwait(false);
        return true;
    }

    private static async Task<long> GetTodayCompletedSecondsFromLocalDbAsync(string user, DateTime today)
    {
        // Today's window is [today, today + 1 day); the query keeps any stopped record overlapping
        // it.
        DateTime to = today.AddDays(1);
        using Context context = new();
        var completed = await context.WorkTime
            .AsNoTracking()
            .Where(w =>
                w.UserLogin == user &&
                !w.HasErrorDuringSync &&
                w.FinishStatus != (int)FinishStatus.FinishedOrBlockedOnServerBackend &&
                w.IsStopped &&
                w.StartDate < to &&
                w.StopDate >= today &&
                w.TimeAmount > 0)
            .Select(w => new { w.StartDate, w.StopDate, w.TimeAmount })
            .ToListAsync()
            .ConfigureAwait(false);

        // Clips each record to the window, caps it at its stored TimeAmount, and floors it at 0. A
        // record from 23:00 to 01:00 with TimeAmount 7200 contributes 3600.
        return completed.Sum(w => Math.Max(0,
            Math.Min(w.TimeAmount, (long)((w.StopDate < to ? w.StopDate : to) - (w.StartDate > today ? w.StartDate : today)).TotalSeconds)));
    }

    private static TimeSpan GetBaseReportTime(int serverSeconds, DateTime? startDateTime)
    {
        if (!startDateTime.HasValue)
        {
            return TimeSpan.FromSeconds(serverSeconds);
        }

        // Removes the time elapsed since start from the server figure, never below 0. 5000 server
        // seconds with a start 1200 seconds ago gives 3800.
        int elapsedSinceSnapshot = Math.Max(0, (int)(DateTime.Now - startDateTime.Value).TotalSeconds);
        int baseSeconds = Math.Max(0, serverSeconds - elapsedSinceSnapshot);
        return TimeSpan.FromSeconds(baseSeconds);
    }
}
