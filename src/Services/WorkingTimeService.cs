/*
 * Keeps local WorkTime rows and the remote working-time API in step. User actions close or open
 * rows in their own Context under the shared dbLock, then queue or run BackgroundTimeSynchronizer.
 * That method pushes unsent starts, running updates and stops, and at most every 45 seconds pulls
 * the last five days and overlays server state. LastConf has to run at startup for the timer to
 * start: it closes leftover open rows, collapses duplicates, syncs once and then starts the
 * 60-second timer. The flags IsStopped, IsStartedAndSync, IsStoppedAndSync and HasErrorDuringSync
 * decide which pass picks a row up.
 */
using Humanizer;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DTO;
using Timer = System.Timers.Timer;

namespace TimeTracking.Services;

public class WorkingTimeService : IDisposable
{
    private readonly RennetiaApiWrapper _rennetiaApiWrapper;
    private readonly AppStateEventHelper _appStateService;
    private readonly ILogger<WorkingTimeService> _logger;
    private readonly TaskService _taskService;
    /// <summary>
    /// Minimum gap between two pulls from the API. BackgroundTimeSynchronizer compares it with
    /// _lastApiReverseSync, so an extra run within 45 seconds of the last pull only pushes.
    /// </summary>
    private static readonly TimeSpan ReverseSyncInterval = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Throttle for RequestImmediateReverseSync: a request that arrives less than two seconds after
    /// the last accepted one is dropped and resets nothing.
    /// </summary>
    private static readonly TimeSpan ImmediateReverseSyncMinGap = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Created with AutoReset off and not started here. LastConf sets the interval, attaches the
    /// handler and starts it, and BackgroundTimeSynchronizer toggles Enabled around each run.
    /// </summary>
    private Timer backgroundSaveWorkTimeToApi = new Timer { AutoReset = false };
    /// <summary>
    /// Guards every Context that writes WorkTime rows. It is a Monitor lock, so the same thread may
    /// re-enter it. The methods here release it before calling BackgroundTimeSynchronizer, which
    /// takes it again pass by pass.
    /// </summary>
    private object dbLock = new object();
    /// <summary>
    /// UTC time of the last pull. MinValue makes the first run pull at once, and
    /// RequestImmediateReverseSync writes MinValue back to force the next run to pull.
    /// </summary>
    private DateTime _lastApiReverseSync = DateTime.MinValue;
    private DateTime _lastImmediateReverseSyncRequest = DateTime.MinValue;
    /// <summary>
    /// Set by Dispose so that the finally block of a run still in progress doesn't re-enable the
    /// disposed timer.
    /// </summary>
    private bool _disposed;

    public WorkingTimeService(
        RennetiaApiWrapper rennetiaApiWrapper,
        AppStateEventHelper appStateService,
        ILogger<WorkingTimeService> logger,
        TaskService taskService
        )
    {
        _rennetiaApiWrapper = rennetiaApiWrapper;
        _appStateService = appStateService;
        _logger = logger;

        // The handler removes itself on its first call, so the push of restart-closed rows runs
        // only on the first login after construction.
        _appStateService.OnUserLogIn += SendClosedOnRestart;
        _taskService = taskService;
    }

    /// <summary>
    /// Startup order: close and push leftover open rows, collapse duplicate open rows per revision,
    /// run one full sync on the calling thread, then start the timer. The backend-changed
    /// notification fires only if one of the first two steps altered a row.
    /// </summary>
    public void LastConf()
    {
        var changed = CheckNotSavedWorkingTimeOnStart();
        lock (dbLock)
        {
            using (var db = new Context())
            {
                // The cleanup call sits left of || so it always runs, even when the restart check
                // has already reported a change.
                changed = CleanupDuplicateActiveRowsByTaskRevision(db, "startup") || changed;
                db.SaveChanges();
            }
        }

        _logger.LogDebug("BackgroundTimeSynchronizer");
        // Runs synchronously before the timer is wired up. Because _lastApiReverseSync is still
        // MinValue, this first run includes the pull from the API.
        BackgroundTimeSynchronizer(null, null);
        if (changed)
        {
            _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend");
            _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
        }

        // The handler is attached only here. Each run turns Enabled off and back on, which
        // restarts the countdown, so the next tick comes 60 seconds after the previous run ends
        // rather than on a fixed beat.
        backgroundSaveWorkTimeToApi.Elapsed += BackgroundTimeSynchronizer;
        backgroundSaveWorkTimeToApi.Interval = 60000;
        backgroundSaveWorkTimeToApi.Enabled = true;
        backgroundSaveWorkTimeToApi.AutoReset = true;
        backgroundSaveWorkTimeToApi.Start();
    }

    /// <summary>
    /// Pushes rows that CheckNotSavedWorkingTimeOnStart closed with AutoFinishAfterAppRestart but
    /// could not send, now that a user is logged in. Each push blocks on .Result while dbLock is
    /// held. A row whose push returns false keeps IsStoppedAndSync false and stays eligible for the
    /// stop pass of BackgroundTimeSynchronizer, as long as it carries no sync error.
    /// </summary>
    private void SendClosedOnRestart()
    {
        _logger.LogDebug("SendClosedOnRestart Disconnected");
        // The handler unsubscribes before doing any work, so neither a later login nor an
        // exception further down runs it a second time.
        _appStateService.OnUserLogIn -= SendClosedOnRestart;

        lock (dbLock)
        {
            using (var db = new Context())
            {
                var oldWorkTimes = db.WorkTime.Where(w => w.FinishStatus == (int)FinishStatus.AutoFinishAfterAppRestart && w.IsStoppedAndSync == false);
                foreach (var workTime in oldWorkTimes)
                {
                    _logger.LogDebug($"Sand worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount} on CheckNotSavedWorkingTimeOnStart");
                    if (CheckIfTimeIsForCurrentUser(workTime))
                    {
                        if (_rennetiaApiWrapper.SaveWorkingTimeAsync(workTime).Result)
                        {
                            _logger.LogDebug($"Send to Api finished worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate} on BackgroundTimeSynchronizer on CheckNotSavedWorkingTimeOnStart");
                            // The sync-error flag is read after the call. A row flagged with an
                            // error keeps IsStoppedAndSync false, and the background push queries
                            // filter such rows out, so it is not sent again from there.
                            workTime.IsStoppedAndSync = !workTime.HasErrorDuringSync;
                            workTime.LastSyncDateTime = DateTime.UtcNow;
                        }
                        else
                        {
                            _logger.LogError($"Error in BackgroundTimeSynchronizer, durring save finished workTime, : id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate} ");
                        }
                    }
                }
                db.SaveChanges();
            }
        }

        // Raised after the lock is released, whether or not any row was sent.
        _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
    }

    /// <summary>
    /// Closes open rows left by a previous run. Rows with a ServerId stay open for the reverse
    /// sync. Others close at their stored StopDate, which UpdateActiveWorkTimesLocalSnapshot
    /// refreshes on every background run, so the recorded time ends near the last run before
    /// shutdown. Each closed row is pushed at once, then long-synced rows are purged. Returns
    /// whether any row was closed. On an exception it logs and returns false, and changes not yet
    /// saved are lost.
    /// </summary>
    private bool CheckNotSavedWorkingTimeOnStart()
    {
        bool result = false;
        try
        {
            lock (dbLock)
            {
                using (Context db = new Context())
                {
                    bool changed = false;
                    // Delegation rows are not selected, so they stay open across a restart.
                    var items = db.WorkTime.Where(w => w.IsStopped == false && w.IsDelegation == false);
                    foreach (var w in items)
                    {
                        // Stamping LastSyncDateTime with now keeps the row out of the live-sync
                        // push for the next 45 seconds, because that pass only takes rows last
                        // synced more than 45 seconds ago.
                        if (w.ServerId.HasValue && w.ServerId.Value > 0)
                        {
                            // Do not force-close entries that already exist on server.
                            // The periodic reverse-sync is the source of truth for active state.
                            w.LastSyncDateTime = DateTime.UtcNow;
                            _logger.LogDebug($"Skip auto-close on startup for server-tracked active row: id:{w.Id}, rev:{w.RevId}, serverId:{w.ServerId}");
                            continue;
                        }

                        // MinValue means no snapshot ever reached this row, so it becomes a
                        // one-second entry. Example: start 10:00:00 gives stop 10:00:01 and
                        // TimeAmount 1.
                        if (w.StopDate == DateTime.MinValue)
                        {
                            w.StopDate = w.StartDate.AddSeconds(1);
                        }
                        // Example: start 09:00:00 and a last snapshot at 09:42:10 give TimeAmount
                        // 2530.
                        w.TimeAmount = (int)(w.StopDate - w.StartDate).TotalSeconds;
                        w.IsStopped = true;
                        // SendClosedOnRestart looks for this status, so a push that fails here is
                        // retried on the first login.
                        w.FinishStatus = (int)FinishStatus.AutoFinishAfterAppRestart;
                        changed = true;
                        _logger.LogDebug($"Update worktime: id:{w.Id}, rev:{w.RevId}, time:{w.TimeAmount}, delegation:{w.IsDelegation} on CheckNotSavedWorkingTimeOnStart");
                        if (CheckIfTimeIsForCurrentUser(w))
                        {
                            if (_rennetiaApiWrapper.SaveWorkingTimeAsync(w).Result)
                            {
                                _logger.LogDebug($"Send to Api finished worktime: id:{w.Id}, rev:{w.RevId}, time:{w.TimeAmount}, start: {w.StartDate}, stop: {w.StopDate}, delegation:{w.IsDelegation} on BackgroundTimeSynchronizer on CheckNotSavedWorkingTimeOnStart");
                                w.IsStoppedAndSync = !w.HasErrorDuringSync;
                                w.LastSyncDateTime = DateTime.UtcNow;
                            }
                            else
                            {
                                _logger.LogError($"Error in BackgroundTimeSynchronizer, durring save finished workTime, : id:{w.Id}, rev:{w.RevId}, time:{w.TimeAmount}, start: {w.StartDate}, stop: {w.StopDate}, delegation:{w.IsDelegation} ");
                            }
                        }
                    }

                    // Purges rows that are stopped and synced and whose StopDate is more than 100
                    // days before the local now. The purge is saved in the same SaveChanges as the
                    // closes above.
                    db.RemoveRange(db.WorkTime.Where(w => w.IsStopped == true && w.IsStoppedAndSync == true && w.StopDate < DateTime.Now.AddDays(-100)));

                    db.SaveChanges();
                    result = changed;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in CheckNotSavedWorkingTimeOnStart, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
        return result;
    }

    /// <summary>
    /// Reconciles a caller-supplied list of running tasks with local rows, one revision at a time,
    /// and skips entries without a start date. If open local rows exist, it keeps one and closes
    /// the rest. If the revision has no rows at all, it adds an open row. If only stopped rows
    /// exist, it changes at most their TaskId. There is no try/catch, so a database error reaches
    /// the caller; otherwise the result is always true.
    /// </summary>
    public bool SyncRunningTaskWithWB(List<WorkingTask> runningWorkTimes)
    {
        lock (dbLock)
        {
            using (var db = new Context())
            {
                foreach (var wt in runningWorkTimes)
                {
                    if (!wt.startDate.HasValue)
                    {
                        continue;
                    }

                    // A null ServerId sorts as int.MinValue, which places rows without a server
                    // identity after every row that has one.
                    var allForRevision = db.WorkTime
                        .Where(t => t.RevId == wt.RevisionId)
                        .OrderByDescending(t => t.ServerId ?? int.MinValue)
                        .ThenBy(t => t.StartDate)
                        .ToList();

                    var activeRows = allForRevision
                        .Where(t => !t.IsStopped)
                        .ToList();

                    if (activeRows.Any())
                    {
                        // Keeper order: highest ServerId, then earliest start. Example: open rows
                        // with ServerId 88 and with no ServerId keep the 88 row, even if the other
                        // started earlier.
                        var keeper = activeRows
                            .OrderByDescending(t => t.ServerId ?? int.MinValue)
                            .ThenBy(t => t.StartDate)
                            .First();

                        if (keeper.TaskId <= 0 && wt.TaskId > 0) keeper.TaskId = wt.TaskId;
                        // The earlier start wins. Example: a keeper at 10:05:00 with a reported
                        // start of 10:00:00 moves to 10:00:00; a later reported start is ignored.
                        if (wt.startDate.Value < keeper.StartDate) keeper.StartDate = wt.startDate.Value;

                        foreach (var duplicate in activeRows.Where(t => t.Id != keeper.Id))
                        {
                            // Duplicates close at the current whole second with a TimeAmount of at
                            // least one second and IsStoppedAndSync false, so the stop pass of
                            // BackgroundTimeSynchronizer pushes them.
                            duplicate.StopDate = GetRoundDateTimeToFullSeconds().GetValueOrDefault();
                            duplicate.TimeAmount = (int)Math.Max(1, (duplicate.StopDate - duplicate.StartDate).TotalSeconds);
                            duplicate.IsStopped = true;
                            duplicate.FinishStatus = (int)FinishStatus.AutoFinishDueToAppUpdate;
                            duplicate.IsStoppedAndSync = false;

                            _logger.LogWarning($"Detected duplicate active local rows for RevId={wt.RevisionId}. Keeping Id={keeper.Id}, ServerId={keeper.ServerId}, closing duplicate Id={duplicate.Id}, ServerId={duplicate.ServerId}.");
                        }

                        _logger.LogDebug($"SyncRunningTaskWithWB: task already active locally. Keep Id={keeper.Id}, RevId={wt.RevisionId}, StartDate={keeper.StartDate:yyyy-MM-dd HH:mm:ss}");
                        continue;
                    }

                    // Among stopped rows the preference is any ServerId over none, then highest
                    // ServerId, then latest sync, then highest Id.
                    var stopped = allForRevision
                        .Where(t => t.IsStopped)
                        .OrderByDescending(t => t.ServerId.HasValue)
                        .ThenByDescending(t => t.ServerId ?? int.MinValue)
                        .ThenByDescending(t => t.LastSyncDateTime)
                        .ThenByDescending(t => t.Id)
                        .FirstOrDefault();

                    if (stopped == null)
                    {
                        // The new row is marked start-synced with a fresh LastSyncDateTime. The
                        // start-push list therefore skips it, and the live-sync pass sends it once
                        // 45 seconds have passed. StopDate holds the current time as its first
                        // snapshot.
                        var newRow = new WorkTime(_appStateService.UserLogin)
                        {
                            RevId = wt.RevisionId,
                            TaskId = wt.TaskId,
                            StartDate = wt.startDate.Value,
                            StopDate = GetRoundDateTimeToFullSeconds().GetValueOrDefault(),
                            IsStartedAndSync = true,
                            LastSyncDateTime = DateTime.UtcNow,
                            IsDelegation = wt.IsDelegation
                        };
                        db.WorkTime.Add(newRow);
                        _logger.LogDebug($"Add to localDB on SyncRunningTaskWithWB worktime: id:{newRow.Id}, rev:{newRow.RevId}, time:{newRow.TimeAmount}, isStopped:{newRow.IsStopped}, CountedSeconds:{newRow.CountedSeconds}, delegation:{newRow.IsDelegation}");
                        continue;
                    }

                    if (stopped.TaskId <= 0 && wt.TaskId > 0) stopped.TaskId = wt.TaskId;

                    // A local stop that hasn't reached the API is kept, and the reported running
                    // state doesn't reopen the row.
                    if (!stopped.IsStoppedAndSync)
                    {
                        _logger.LogDebug($"SyncRunningTaskWithWB: keep locally stopped pending row. Id={stopped.Id}, RevId={stopped.RevId}, ServerId={stopped.ServerId}");
                        continue;
                    }

                    _logger.LogDebug($"SyncRunningTaskWithWB: matching row already stopped and synced. Id={stopped.Id}, RevId={stopped.RevId}, ServerId={stopped.ServerId}");
                }

                db.SaveChanges();
            }
        }
        return true;
    }

    /// <summary>
    /// _disposed is set before the timer stops so that a run still executing sees it in its finally
    /// block. The login subscription is not removed here.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        backgroundSaveWorkTimeToApi.Stop();
        backgroundSaveWorkTimeToApi.Dispose();
    }

    /// <summary>
    /// Returns the open, error-free row with the latest StartDate for the current user, or null,
    /// and reads without dbLock. A blank login on either side counts as a match, so with no user
    /// logged in every open row is a candidate. AsEnumerable moves the login filter into memory, so
    /// string.Equals with a comparison type runs as .NET code rather than in the query provider.
    /// </summary>
    public WorkTime GetCurrentWorkingTime()
    {
        using (var db = new Context())
        {
            string currentUserLogin = _appStateService.UserLogin;

            return db.WorkTime
                .Where(w => w.IsStopped == false && w.HasErrorDuringSync == false)
                .AsEnumerable()
                .Where(w => string.IsNullOrWhiteSpace(currentUserLogin)
                            || string.IsNullOrWhiteSpace(w.UserLogin)
                            || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.StartDate)
                .FirstOrDefault();
        }
    }

    /// <summary>
    /// Doesn't sync by itself. It clears _lastApiReverseSync so the next run, from the timer or
    /// from any method that queues one, pulls from the API. Example: of two calls 1.5 seconds
    /// apart, only the first takes effect.
    /// </summary>
    public void RequestImmediateReverseSync()
    {
        var now = DateTime.UtcNow;
        if (now - _lastImmediateReverseSyncRequest < ImmediateReverseSyncMinGap)
        {
            return;
        }

        _lastImmediateReverseSyncRequest = now;
        _lastApiReverseSync = DateTime.MinValue;
        _logger.LogInformation("RequestImmediateReverseSync: reverse-sync throttle reset, next background tick will reverse-sync immediately.");
    }

    /// <summary>
    /// Closes open rows at a given UTC instant, converted to local time. If a positive
    /// preferredRevisionId matches open rows, only those close and no user filter applies.
    /// Otherwise the current user's rows close, or rows with a blank login on either side.
    /// skipDelegation then drops delegation rows. Matching Tasks rows have their running state
    /// cleared, everything is saved in one SaveChanges, and a sync plus a notification is queued.
    /// Errors are logged, not thrown.
    /// </summary>
    public void StopTaskAtKnownGoodTime(DateTime stopDateUtc, FinishStatus status, bool skipDelegation, int? preferredRevisionId = null)
    {
        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    string currentUserLogin = _appStateService.UserLogin;
                    // ToList loads the open rows once, and the filters below then run in memory
                    // over that list.
                    var activeWorkTimes = db.WorkTime
                        .Where(w => w.IsStopped == false && w.HasErrorDuringSync == false)
                        .ToList()
                        .AsEnumerable();

                    if (preferredRevisionId.HasValue && preferredRevisionId.Value > 0)
                    {
                        var preferred = activeWorkTimes
                            .Where(w => w.RevId == preferredRevisionId.Value)
                            .ToList();

                        if (preferred.Any())
                        {
                            activeWorkTimes = preferred;
                        }
                        else
                        {
                            _logger.LogWarning("StopTaskAtKnownGoodTime: no active rows found for preferred RevisionId:{PreferredRevisionId}. Falling back to user-based selection.", preferredRevisionId.Value);
                            activeWorkTimes = activeWorkTimes.Where(w => string.IsNullOrWhiteSpace(currentUserLogin) || string.IsNullOrWhiteSpace(w.UserLogin) || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    else
                    {
                        activeWorkTimes = activeWorkTimes.Where(w => string.IsNullOrWhiteSpace(currentUserLogin) || string.IsNullOrWhiteSpace(w.UserLogin) || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase));
                    }

                    if (skipDelegation)
                    {
                        activeWorkTimes = activeWorkTimes.Where(w => w.IsDelegation == false);
                    }

                    var candidates = activeWorkTimes.ToList();
                    if (!candidates.Any())
                    {
                        _logger.LogWarning("StopTaskAtKnownGoodTime: no candidates to close. RequestedStopUtc:{RequestedStopUtc:yyyy-MM-dd HH:mm:ss.fff}, Status:{Status}, CurrentUserLogin:{CurrentUserLogin}, PreferredRevisionId:{PreferredRevisionId}", stopDateUtc, status, currentUserLogin, preferredRevisionId);
                        return;
                    }

                    // The stop time keeps its fractional seconds here, unlike the other close
                    // paths; TimeAmount drops the fraction through the int cast.
                    var stopLocal = stopDateUtc.ToLocalTime();
                    foreach (var w in candidates)
                    {
                        // A stop before the start is clamped to one second after the start.
                        // Example: start 14:00:00 and stop 13:59:30 give stop 14:00:01 and
                        // TimeAmount 1.
                        w.StopDate = stopLocal < w.StartDate ? w.StartDate.AddSeconds(1) : stopLocal;
                        w.TimeAmount = (int)(w.StopDate - w.StartDate).TotalSeconds;
                        w.IsStopped = true;
                        w.IsStoppedAndSync = false;
                        w.FinishStatus = (int)status;
                        _logger.LogInformation("StopTaskAtKnownGoodTime: closing worktime id:{Id}, rev:{RevId}, taskId:{TaskId}, start:{StartDate:yyyy-MM-dd HH:mm:ss}, stop:{StopDate:yyyy-MM-dd HH:mm:ss}, timeAmount:{TimeAmount}, status:{Status}, delegation:{IsDelegation}, requestedStopUtc:{RequestedStopUtc:yyyy-MM-dd HH:mm:ss.fff}",
                            w.Id, w.RevId, w.TaskId, w.StartDate, w.StopDate, w.TimeAmount, status, w.IsDelegation, stopDateUtc);
                    }

                    // Only positive revision ids are used to find the matching task rows.
                    var closedRevisionIds = candidates
                        .Where(x => x.RevId > 0)
                        .Select(x => x.RevId)
                        .Distinct()
                        .ToList();

                    if (closedRevisionIds.Any())
                    {
                        var nowUtc = DateTime.UtcNow;
                        // Tasks rows are matched on ServerRevisionId, marked not running and
                        // stamped with one shared UTC time.
                        var tasksToClose = db.Tasks
                            .Where(t => closedRevisionIds.Contains(t.ServerRevisionId))
                            .ToList();

                        foreach (var task in tasksToClose)
                        {
                            task.IsRunning = false;
                            task.RunningStartDateTime = null;
                            task.LastSyncDateTime = nowUtc;
                        }
                    }

                    db.SaveChanges();
                }
            }

            // Queued only after dbLock is released, because the background run takes the lock
            // itself.
            _ = Task.Run(() =>
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in StopTaskAtKnownGoodTime, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Stores the interval between two UTC instants as closed inactivity rows, one per local
    /// calendar day. Each row is tied to the given task, or to revision 0 and task 0 when the task
    /// is null. Each row is stopped but neither start- nor stop-synced, so the background push
    /// passes pick it up. Nothing is written when the range is empty or reversed. Errors are
    /// logged, not thrown.
    /// </summary>
    public void CreateHibernationInactivityEntry(WorkingTask? task, DateTime startUtc, DateTime stopUtc)
    {
        try
        {
            var startLocal = startUtc.ToLocalTime();
            var stopLocal = stopUtc.ToLocalTime();

            if (stopLocal <= startLocal)
            {
                _logger.LogWarning("HIBERNATION_DUAL_ENTRY: invalid inactivity segment range. StartUtc:{StartUtc:yyyy-MM-dd HH:mm:ss.fff}, StopUtc:{StopUtc:yyyy-MM-dd HH:mm:ss.fff}", startUtc, stopUtc);
                return;
            }

            string currentUserLogin = _appStateService.UserLogin;
            var entriesToSave = new List<WorkTime>();
            var cursor = startLocal;

            // Each iteration cuts one day. Example: 22:30:00 to 01:15:00 the next day gives
            // 22:30:00–23:59:59 (5399 s) and 00:00:00–01:15:00 (4500 s). The second segment starts
            // at 00:00:00 because the cursor moves to segmentStop plus one second.
            while (cursor < stopLocal)
            {
                var segmentStart = cursor;
                var nextMidnight = cursor.Date.AddDays(1);
                var dayCutoff = nextMidnight.AddSeconds(-1);
                var segmentStop = stopLocal < dayCutoff ? stopLocal : dayCutoff;

                // This happens when the cursor already sits at or after 23:59:59, and that tail is
                // skipped. Example: start 23:59:59.5 and stop 00:00:00.0 give no segment at all,
                // which is the empty case checked below.
                if (segmentStop <= segmentStart)
                {
                    cursor = nextMidnight;
                    continue;
                }

                // The instants here keep their fractional seconds, so a sub-second segment would
                // truncate to 0; Math.Max raises it to 1.
                var timeAmount = (int)Math.Max(1, (segmentStop - segmentStart).TotalSeconds);

                var wt = new WorkTime(currentUserLogin)
                {
                    RevId = task?.RevisionId ?? 0,
                    TaskId = task?.TaskId ?? 0,
                    StartDate = segmentStart,
                    StopDate = segmentStop,
                    IsDelegation = task?.IsDelegation ?? false,
                    TimeAmount = timeAmount,
                    CountedSeconds = timeAmount,
                    IsStopped = true,
                    IsStoppedAndSync = false,
                    IsStartedAndSync = false,
                    FinishStatus = (int)FinishStatus.AutoFinishDueToUserInactivity
                };

                entriesToSave.Add(wt);

                if (segmentStop >= stopLocal)
                {
                    break;
                }

                // Reached only when the segment ended at the day cutoff, so the cursor becomes the
                // next 00:00:00.
                cursor = segmentStop.AddSeconds(1);
            }

            if (!entriesToSave.Any())
            {
                _logger.LogWarning("HIBERNATION_DUAL_ENTRY: no inactivity entries created after midnight-split normalization. Start:{Start:yyyy-MM-dd HH:mm:ss}, Stop:{Stop:yyyy-MM-dd HH:mm:ss}", startLocal, stopLocal);
                return;
            }

            // The rows are built outside dbLock and inserted in one SaveChanges.
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    db.WorkTime.AddRange(entriesToSave);
                    db.SaveChanges();
                }
            }

            _logger.LogInformation("HIBERNATION_DUAL_ENTRY: created inactivity entries. Count:{Count}, RevId:{RevId}, TaskId:{TaskId}, FirstStart:{FirstStart:yyyy-MM-dd HH:mm:ss}, LastStop:{LastStop:yyyy-MM-dd HH:mm:ss}, Status:{Status}",
                entriesToSave.Count,
                task?.RevisionId ?? 0,
                task?.TaskId ?? 0,
                entriesToSave.First().StartDate,
                entriesToSave.Last().StopDate,
                FinishStatus.AutoFinishDueToUserInactivity);

            _ = Task.Run(() =>
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "HIBERNATION_DUAL_ENTRY: error while creating inactivity entry, {Message}", ex.Message);
        }
    }




    /// <summary>
    /// Truncates to whole seconds by rebuilding the date without milliseconds. It does not round:
    /// 10:15:42.870 becomes 10:15:42. A null or MinValue argument stands for the current local
    /// time. The result has DateTimeKind.Unspecified and is never null, which is why callers use
    /// GetValueOrDefault.
    /// </summary>
    private static DateTime? GetRoundDateTimeToFullSeconds(DateTime? date = null)
    {
        if (!date.HasValue || date.Value == DateTime.MinValue)
            return new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second
            );

        return new DateTime(
                date.Value.Year,
                date.Value.Month,
                date.Value.Day,
                date.Value.Hour,
                date.Value.Minute,
                date.Value.Second
            );
    }





    /// <summary>
    /// Switches work to the given task. In one SaveChanges, every open, error-free row is closed as
    /// FinishByUser and a new open row for the task is added; a sync is queued afterwards. The new
    /// row's StopDate equals its StartDate until the first snapshot. The close does not filter by
    /// user or delegation.
    /// </summary>
    public void StartAndStopTask(WorkingTask task, int countedSeconds, bool atMidnight = false)
    {

        DateTime? stopDate = DateTime.Now;
        DateTime? startDateTime = DateTime.Now;
        if (atMidnight)
        {
            // konczy poprzedni task o 23:59:59 poprzedniego dnia
            // nowy zaczyna o 00:00:00 kolejnego dnia
            _taskService.StopCurrentRunningTask();

            // AtMidnight gives today's 00:00:00, so one second earlier is 23:59:59 of the previous
            // day. Example: a call at 00:00:03 closes old rows at 23:59:59 and starts the new one
            // at 00:00:00.
            stopDate = DateTime.Now.AtMidnight().AddSeconds(-1);
            startDateTime = DateTime.Now.AtMidnight();
        }
        stopDate = GetRoundDateTimeToFullSeconds(stopDate);
        startDateTime = GetRoundDateTimeToFullSeconds(startDateTime);

        WorkTime wt = new WorkTime(_appStateService.UserLogin)
        {
            RevId = task.RevisionId,
            TaskId = task.TaskId,
            StartDate = startDateTime.Value,
            StopDate = startDateTime.Value,
            IsDelegation = task.IsDelegation
        };

        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    var currentRunningList = db.WorkTime.Where(w => w.IsStopped == false && w.HasErrorDuringSync == false);
                    foreach (var workTime in currentRunningList)
                    {
                        workTime.StopDate = stopDate.Value;
                        workTime.TimeAmount = (int)(workTime.StopDate - workTime.StartDate).TotalSeconds;
                        workTime.IsStopped = true;
                        workTime.IsStoppedAndSync = false;
                        // At midnight, CountedSeconds equals the full span up to 23:59:59.
                        // Otherwise every closed row receives the caller's countedSeconds
                        // unchanged.
                        workTime.CountedSeconds = atMidnight ? (int)(workTime.StopDate - workTime.StartDate).TotalSeconds : countedSeconds;
                        workTime.FinishStatus = (int)FinishStatus.FinishByUser;
                        _logger.LogDebug($"Update on StartAndStopTask worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, isStopped:{workTime.IsStopped}, CountedSeconds:{workTime.CountedSeconds}, delegation:{workTime.IsDelegation}");
                    }

                    db.WorkTime.Add(wt);

                    db.SaveChanges();
                }
            }
            // Only a sync is queued here; unlike the stop methods below, no work-time notification
            // is raised.
            _ = Task.Run(() => BackgroundTimeSynchronizer(null, null));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in StartAndStopTask, {ex.Message},new workTime: {wt} , {Environment.NewLine} Stack: {ex.StackTrace}");
        }

    }

    /// <summary>
    /// Closes every open, error-free row at 23:59:59 of the previous day without opening a new one.
    /// Example: a call at 00:00:02 closes rows at 23:59:59 of the day before.
    /// </summary>
    public void StopTaskAtMidnightWithoutNewEntry(int countedSeconds, FinishStatus closeStatus = FinishStatus.AutoFinishDueToMidnightCrossing)
    {
        var stopDate = GetRoundDateTimeToFullSeconds(DateTime.Now.AtMidnight().AddSeconds(-1)).GetValueOrDefault();

        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    var currentRunningList = db.WorkTime.Where(w => w.IsStopped == false && w.HasErrorDuringSync == false);
                    foreach (var workTime in currentRunningList)
                    {
                        workTime.StopDate = stopDate;
                        workTime.TimeAmount = (int)(workTime.StopDate - workTime.StartDate).TotalSeconds;
                        workTime.IsStopped = true;
                        workTime.IsStoppedAndSync = false;
                        workTime.CountedSeconds = countedSeconds;
                        workTime.FinishStatus = (int)closeStatus;
                        _logger.LogInformation("StopTaskAtMidnightWithoutNewEntry: closing worktime id:{Id}, rev:{RevId}, taskId:{TaskId}, start:{StartDate:yyyy-MM-dd HH:mm:ss}, stop:{StopDate:yyyy-MM-dd HH:mm:ss}, timeAmount:{TimeAmount}, status:{Status}, delegation:{IsDelegation}",
                            workTime.Id, workTime.RevId, workTime.TaskId, workTime.StartDate, workTime.StopDate, workTime.TimeAmount, closeStatus, workTime.IsDelegation);
                    }

                    db.SaveChanges();
                }
            }
            _ = Task.Run(() =>
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in StopTaskAtMidnightWithoutNewEntry, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Adds an open row for the task starting at today's 00:00:00 and closes nothing itself. Paired
    /// with StopTaskAtMidnightWithoutNewEntry, it gives the same 23:59:59 / 00:00:00 split as
    /// StartAndStopTask with atMidnight, but as two separate saves.
    /// </summary>
    public void CreateContinuationEntryAtMidnight(WorkingTask task)
    {
        var startDateTime = GetRoundDateTimeToFullSeconds(DateTime.Now.AtMidnight()).GetValueOrDefault();

        WorkTime wt = new WorkTime(_appStateService.UserLogin)
        {
            RevId = task.RevisionId,
            TaskId = task.TaskId,
            StartDate = startDateTime,
            StopDate = startDateTime,
            IsDelegation = task.IsDelegation
        };

        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    db.WorkTime.Add(wt);
                    db.SaveChanges();
                }
            }
            _logger.LogInformation("CreateContinuationEntryAtMidnight: created new worktime for taskId:{TaskId}, rev:{RevId}, start:{StartDate:yyyy-MM-dd HH:mm:ss}, delegation:{IsDelegation}",
                wt.TaskId, wt.RevId, wt.StartDate, wt.IsDelegation);

            _ = Task.Run(() =>
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in CreateContinuationEntryAtMidnight, {ex.Message}, new workTime: {wt}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Closes open rows at the given time, truncated to whole seconds, with CountedSeconds 0, and
    /// can leave delegation rows open. With synchronized true, the sync and the notification run on
    /// the calling thread after dbLock is released, so the call returns only after the push.
    /// Otherwise they are queued on the thread pool.
    /// </summary>
    public void StopTaskOnTime(DateTime stopDatetime, FinishStatus status = FinishStatus.NotFinished, bool synchronized = false, bool skipDelegation = false)
    {
        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    var query = db.WorkTime.Where(w => w.IsStopped == false && w.HasErrorDuringSync == false);

                    if (skipDelegation)
                    {
                        query = query.Where(w => w.IsDelegation == false);
                    }

                    foreach (var workTime in query)
                    {
                        workTime.StopDate = GetRoundDateTimeToFullSeconds(stopDatetime).GetValueOrDefault();
                        workTime.TimeAmount = (int)(workTime.StopDate - workTime.StartDate).TotalSeconds;
                        workTime.CountedSeconds = 0;
                        workTime.IsStopped = true;
                        workTime.IsStoppedAndSync = false;
                        workTime.FinishStatus = (int)status;
                        _logger.LogDebug($"Update on StopTask worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, delegation:{workTime.IsDelegation} ");

                    }
                    db.SaveChanges();
                }
            }
            if (!synchronized) _ = Task.Run(() => {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
                _logger.LogDebug($"NotifyOnWorkTimeChanged");
            });
            else
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
                _logger.LogDebug($"NotifyOnWorkTimeChanged");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in StopTask, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Closes every open, error-free row at the current whole second. Only FinishByUser records the
    /// real span in TimeAmount; any other status records 1. Example: a row from 09:00:00 to
    /// 09:10:00 gets 600 when closed by the user and 1 otherwise. The synchronized flag works as in
    /// StopTaskOnTime.
    /// </summary>
    public void StopTask(int countedSeconds, FinishStatus status = FinishStatus.NotFinished, bool synchronized = false, bool isDelegation = false)
    {
        try
        {
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    foreach (var workTime in db.WorkTime.Where(w => w.IsStopped == false && w.HasErrorDuringSync == false))
                    {
                        workTime.StopDate = GetRoundDateTimeToFullSeconds().GetValueOrDefault();
                        workTime.TimeAmount = status == FinishStatus.FinishByUser ? (int)(workTime.StopDate - workTime.StartDate).TotalSeconds : 1;
                        workTime.CountedSeconds = countedSeconds;
                        workTime.IsStopped = true;
                        workTime.IsStoppedAndSync = false;
                        workTime.FinishStatus = (int)status;
                        _logger.LogDebug($"Update on StopTask worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, delegation:{workTime.IsDelegation} ");

                    }
                    db.SaveChanges();
                }
            }
            if (!synchronized) _ = Task.Run(() => {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
                _logger.LogDebug($"NotifyOnWorkTimeChanged");
            });
            else
            {
                BackgroundTimeSynchronizer(null, null);
                _appStateService.NotifyOnWorkTimeChanged();
                _logger.LogDebug($"NotifyOnWorkTimeChanged");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in StopTask, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Stops the running task in TaskService, then closes all open rows through StopTask with a
    /// synchronous push, and only afterwards raises the backend-changed notification. The status is
    /// FinishByUser or AutoFinishDueToUserInactivity, and the latter makes StopTask record a
    /// TimeAmount of 1.
    /// </summary>
    public void StopFromActivityMonitorWindow(bool stopByUser, bool isDelegation)
    {
        _logger.LogDebug($"LongWorkingSessionGuardService STOP task from service, stop by user: {stopByUser} ");
        _taskService.StopCurrentRunningTask();
        StopTask(0, stopByUser ? FinishStatus.FinishByUser : FinishStatus.AutoFinishDueToUserInactivity, true, isDelegation);

        _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
        _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend");
    }

    /// <summary>
    /// Same sequence with a chosen stop time. isDelegation is passed as skipDelegation, so when it
    /// is true, delegation rows stay open.
    /// </summary>
    public void StopFromActivityMonitorWindowAtTime(DateTime stopAt, bool isDelegation)
    {
        _logger.LogDebug($"LongWorkingSessionGuardService STOP task at selected time: {stopAt:yyyy-MM-dd HH:mm:ss}");
        _taskService.StopCurrentRunningTask();
        StopTaskOnTime(stopAt, FinishStatus.FinishByUser, true, isDelegation);

        _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
        _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend");
    }

    /// <summary>
    /// Stops the timer, closes every open row as AutoFinishDueToAppUpdate and pushes each one
    /// synchronously under dbLock, then always raises NotifyAllStoppedAndSync. The timer is not
    /// restarted here.
    /// </summary>
    public void StopAllAndSync()
    {
        backgroundSaveWorkTimeToApi.Stop();
        _logger.LogInformation($"StopAllAndSync");
        lock (dbLock)
        {
            using (var db = new Context())
            {
                _logger.LogInformation($"Context");
                bool changed = false;
                if (db.WorkTime != null && db.WorkTime.Any())
                {
                    _logger.LogInformation($"Force to stop and sync all tasks because of app update");
                    var list = db.WorkTime.Where(w => w.IsStopped == false && w.HasErrorDuringSync == false);
                    foreach (var workTime in list)
                    {
                        workTime.StopDate = GetRoundDateTimeToFullSeconds().GetValueOrDefault();
                        workTime.TimeAmount = (int)(workTime.StopDate - workTime.StartDate).TotalSeconds;
                        workTime.IsStopped = true;
                        workTime.IsStoppedAndSync = false;
                        workTime.FinishStatus = (int)FinishStatus.AutoFinishDueToAppUpdate;
                        _logger.LogInformation($"Update worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, isStopped:{workTime.IsStopped}, CountedSeconds:{workTime.CountedSeconds}, delegation:{workTime.IsDelegation} on StartAndStopTask");
                        if (CheckIfTimeIsForCurrentUser(workTime))
                        {
                            if (_rennetiaApiWrapper.SaveWorkingTimeAsync(workTime).Result)
                            {
                                _logger.LogInformation($"Send to Api finished worktime: id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate}, delegation:{workTime.IsDelegation} on StopAllAndSync");
                                workTime.IsStoppedAndSync = !workTime.HasErrorDuringSync;
                                workTime.LastSyncDateTime = DateTime.UtcNow;
                            }
                            else
                            {
                                _logger.LogError($"Error in BackgroundTimeSynchronizer, during save finished workTime, : id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate}, delegation:{workTime.IsDelegation} ");
                            }
                        }
                        // Counted as changed even when the push failed, so the local close is
                        // saved and the row stays eligible for the stop pass.
                        changed = true;
                    }

                }
                _logger.LogInformation($"change {changed}");
                if (changed) db.SaveChanges();
            }
        }
        _appStateService.NotifyAllStoppedAndSync();
    }

    /// <summary>
    /// Returns true for every row, so each push site in this class proceeds for all rows regardless
    /// of UserLogin.
    /// </summary>
    private bool CheckIfTimeIsForCurrentUser(WorkTime w)
    {
        return true; 
    }

    /// <summary>
    /// One sync run: an optional pull from the API, then three passes, each in its own Context
    /// under dbLock. The passes tidy and push open rows, close all but the latest-started open
    /// rows, then push pending stops and unsent starts. Runs start from the timer and from queued
    /// or direct calls after user actions. dbLock therefore serialises each pass but not the run as
    /// a whole. An error ends the run and is logged, and finally re-enables the timer unless it has
    /// been disposed.
    /// </summary>
    private void BackgroundTimeSynchronizer(object sender, System.Timers.ElapsedEventArgs e)
    {
        // Turning Enabled off stops further Elapsed events while this run works. With AutoReset
        // on, a slow run would otherwise overlap the next tick.
        backgroundSaveWorkTimeToApi.Enabled = false;
        bool changedState = false;
        try
        {
            var now = DateTime.UtcNow;
            // Example: with the last pull at 10:00:00 UTC, a run at 10:00:40 skips the pull and a
            // run at 10:01:40 pulls.
            var shouldReverseSyncNow = now - _lastApiReverseSync >= ReverseSyncInterval;
            if (shouldReverseSyncNow)
            {
                SyncWorkingTimesFromApi();
                // Stamped after the pull returns. SyncWorkingTimesFromApi catches its own errors,
                // so a failed pull also waits the full interval before the next attempt.
                _lastApiReverseSync = DateTime.UtcNow;
            }

            bool changed = false;
            lock (dbLock)
            {
                using (var db = new Context())
                {
                    // The order matters. Duplicate open rows are closed first. The snapshot then
                    // writes the current time into the remaining open rows and calls SaveChanges,
                    // which also saves those closes. As a result, the merge inside
                    // NormalizeLocalServerIdentity no longer sees the closed rows as active.
                    CleanupDuplicateActiveRowsByTaskRevision(db, "background-sync");
                    UpdateActiveWorkTimesLocalSnapshot(db);
                    NormalizeLocalServerIdentity(db);

                    // Live sync tick for currently running/stopped-but-pending active rows.
                    var liveSyncTier = DateTime.UtcNow.AddSeconds(-45);
                    // Rows whose LastSyncDateTime is still MinValue never reach this pass. With
                    // the 60-second tick, an open synced row is usually re-sent on each run,
                    // carrying the snapshot just written.
                    var currentRunning = db.WorkTime.Where(t =>
                        t.HasErrorDuringSync == false
                        && t.IsStopped == false
                        && t.IsStartedAndSync == true
                        && t.IsStoppedAndSync == false
                        && t.LastSyncDateTime > DateTime.MinValue
                        && t.LastSyncDateTime < liveSyncTier);
                    foreach (var workTime in currentRunning)
                    {
                        if (CheckIfTimeIsForCurrentUser(workTime))
                        {
                            if (_rennetiaApiWrapper.SaveWorkingTimeAsync(workTime).Result)
                            {
                                if (workTime.IsStopped && !workTime.HasErrorDuringSync) workTime.IsStoppedAndSync = true;
                                // A sync error reported on the row after the push raises the
                                // backend-changed notification at the end of the run.
                                if (workTime.HasErrorDuringSync)
                                {
                                    changed = true;
                                    _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend beacuse of ErrorDuringSync");
                                }
                                workTime.LastSyncDateTime = DateTime.UtcNow;
                                // If the row now shares its ServerId with other local rows, the
                                // most recently synced one stays and the others are deleted in
                                // this same SaveChanges.
                                MergeOnServerIdConflict(db, workTime);
                                _logger.LogDebug($"Send to Api update of worktime: id:{workTime.Id}, rev:{workTime.RevId}, start: {workTime.StartDate}, current stop: {workTime.StopDate}, delegation:{workTime.IsDelegation} on BackgroundTimeSynchronizer 1");
                            }
                            else
                            {
                                _logger.LogError($"Error durring send to Api update of worktime: id:{workTime.Id}, rev:{workTime.RevId}, start: {workTime.StartDate}, delegation:{workTime.IsDelegation} on BackgroundTimeSynchronizer 1");
                            }
                        }
                    }
                    db.SaveChanges();
                }
            }

            lock (dbLock)
            {
                using (var db = new Context())
                {
                    var dbOpenItems = db.WorkTime.Where(x => x.IsStopped == false && x.IsStartedAndSync && x.IsStoppedAndSync == false && x.HasErrorDuringSync == false).ToList();
                    // Only open, start-synced rows count here. When there is more than one, every
                    // row that started before the latest start is closed at that latest start;
                    // rows sharing the latest start all stay open.
                    if (dbOpenItems.Count > 1)
                    {
                        _logger.LogInformation($"Open working time list count : {dbOpenItems.Count} !");
                        _logger.LogDebug($"Open working time list count : {dbOpenItems.Count} !");
                        foreach (var wt in dbOpenItems)
                        {
                            _logger.LogDebug($"Open working time list:  " + wt.ToString() + " ");
                        }
                        DateTime maxStartDate = dbOpenItems.Max(x => x.StartDate);
                        foreach (var wt in dbOpenItems.Where(x => x.StartDate != maxStartDate))
                        {
                            // Example: open rows started at 09:00:00 and 11:30:00 leave the second
                            // open and close the first at 11:30:00 with TimeAmount 9000.
                            // IsStoppedAndSync is already false, so the stop pass below pushes it
                            // in the same run.
                            wt.StopDate = maxStartDate;
                            wt.TimeAmount = (int)(wt.StopDate - wt.StartDate).TotalSeconds;
                            wt.IsStopped = true;
                            wt.FinishStatus = (int)FinishStatus.AutoFinishDueToAppUpdate;
                            _logger.LogDebug($"Update worktime localy, set to close: id:{wt.Id}, rev:{wt.RevId}, start: {wt.StartDate}, stop: {wt.StopDate} , TimeAmount: {wt.TimeAmount}, delegation:{wt.IsDelegation} on updateLocalWorkTime");
                        }
                        db.SaveChanges();
                    }
                }
            }

            lock (dbLock)
            {

                using (var db = new Context())
                {
                    // update stop
                    var list = db.WorkTime.Where(t => t.IsStopped == true && t.IsStoppedAndSync == false && t.HasErrorDuringSync == false).OrderBy(t => t.StartDate).ToList();
                    // Stops are sent oldest start first, so the API receives closes in the order
                    // the work happened.
                    foreach (var workTime in list)
                    {
                        if (CheckIfTimeIsForCurrentUser(workTime))
                        {
                            if (_rennetiaApiWrapper.SaveWorkingTimeAsync(workTime).Result)
                            {
                                _logger.LogDebug($"Send to Api finished worktime: localid:{workTime.Id},ServerId:{workTime.ServerId} rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate}, delegation:{workTime.IsDelegation} on BackgroundTimeSynchronizer 2");
                                changedState = true;
                                // changedState records any successful stop push and gates the
                                // work-time notification at the end.
                                workTime.IsStoppedAndSync = !workTime.HasErrorDuringSync;
                                workTime.LastSyncDateTime = DateTime.UtcNow;
                                MergeOnServerIdConflict(db, workTime);

                            }
                            else
                            {
                                _logger.LogError($"Error in BackgroundTimeSynchronizer, durring save finished workTime, : id:{workTime.Id}, rev:{workTime.RevId}, time:{workTime.TimeAmount}, start: {workTime.StartDate}, stop: {workTime.StopDate}, delegation:{workTime.IsDelegation} ");
                            }
                        }
                    }
                    //start
                    var startList = db.WorkTime.Where(t => t.StartDate > DateTime.MinValue && t.IsStartedAndSync == false).OrderBy(t => t.StartDate).ToList();
                    // Every row never start-synced is sent, whether open or already stopped,
                    // including inactivity rows created closed.
                    foreach (var workTime in startList)
                    {
                        // A TimeAmount of exactly 1 is sent as 0; any other value is sent as
                        // stored.
                        if (workTime.TimeAmount == 1) workTime.TimeAmount = 0;
                        if (CheckIfTimeIsForCurrentUser(workTime)) if (_rennetiaApiWrapper.SaveWorkingTimeAsync(workTime).Result)
                            {
                                workTime.IsStartedAndSync = true;
                                // A row that is already stopped and error-free becomes fully
                                // synced with this single push.
                                workTime.IsStoppedAndSync = workTime.IsStopped && !workTime.HasErrorDuringSync;
                                workTime.LastSyncDateTime = DateTime.UtcNow;
                                MergeOnServerIdConflict(db, workTime);
                                _logger.LogDebug($"Send to Api started worktime: id:{workTime.Id}, rev:{workTime.RevId}, start: {workTime.StartDate}, delegation:{workTime.IsDelegation} on BackgroundTimeSynchronizer 3");
                                if (workTime.HasErrorDuringSync)
                                {
                                    changed = true;
                                    _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend beacuse of ErrorDuringSync");
                                }
                            }
                            else
                            {
                                _logger.LogError($"Error durring send to Api started worktime: id:{workTime.Id}, rev:{workTime.RevId}, start: {workTime.StartDate}, delegation:{workTime.IsDelegation} on BackgroundTimeSynchronizer 3");
                            }
                    }

                    db.SaveChanges();
                    if (changed)
                    {
                        _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                        _logger.LogDebug($"NotifyOnWorkTimeCountingChangedOnBackend");
                    }

                    // Open rows also have IsStoppedAndSync false, so this notification fires only
                    // when no row is running and at least one stop was pushed in this run.
                    if (!db.WorkTime.Any(w => w.IsStoppedAndSync == false) && changedState)
                    {
                        _appStateService.NotifyOnWorkTimeChanged();
                        _logger.LogDebug("NotifyOnWorkTimeChanged");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Error in BackgroundTimeSynchronizer, {ex.Message}, {Environment.NewLine} Stack: {ex.StackTrace}");
        }
        finally
        {
            // Re-enabling restarts the 60-second countdown from now.
            if (!_disposed) backgroundSaveWorkTimeToApi.Enabled = true;
        }
    }

    /// <summary>
    /// Pulls server rows from the last five days and overlays them on local rows. Each API item is
    /// matched by ServerId, then by FindLocalCandidateForRemote, then, for running items, by
    /// FindLocalRunningCandidateByRevision; unmatched items become new rows. Afterwards, stale
    /// local running rows are closed and stopped server rows missing from the response are deleted.
    /// The backend-changed notification fires when the user's set of active revisions differs
    /// before and after. Errors are logged and swallowed.
    /// </summary>
    private void SyncWorkingTimesFromApi()
    {
        try
        {
            // The window start is local time and is used both for the request and for the local
            // filters below, so both sides cover the same five days.
            var reverseSyncFrom = DateTime.Now.AddDays(-5);
            // Taken before the request, so any row pushed while the request is in flight counts as
            // newer than the snapshot.
            var snapshotRequestedAt = DateTime.Now;
            var apiItems = _rennetiaApiWrapper.GetWorkingTimesAsync(reverseSyncFrom).GetAwaiter().GetResult();
            // A null or empty response changes nothing locally, so no row is closed or deleted
            // because of an empty window.
            if (apiItems == null || apiItems.Count == 0)
            {
                return;
            }

            bool activeRevisionChanged = false;

            lock (dbLock)
            {
                using (var db = new Context())
                {
                    NormalizeLocalServerIdentity(db);
                    var localItems = db.WorkTime
                        .Where(w => w.StartDate >= reverseSyncFrom)
                        .ToList();

                    string currentUserLogin = _appStateService.UserLogin;
                    // The current user's active set before any change. Blank logins on either side
                    // match, as in GetCurrentWorkingTime.
                    var previouslyActiveRevisionIds = localItems
                        .Where(w => !w.IsStopped
                                    && !w.HasErrorDuringSync
                                    && w.RevId > 0
                                    && (string.IsNullOrWhiteSpace(currentUserLogin)
                                        || string.IsNullOrWhiteSpace(w.UserLogin)
                                        || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase)))
                        .Select(w => w.RevId)
                        .Distinct()
                        .ToHashSet();
                    // Local Ids already claimed by an API item, so two items can't map to the same
                    // row. Rows whose Id is still 0 are not recorded.
                    var usedLocalIds = new HashSet<int>();
                    // Server ids and revision ids that the server reports as running.
                    // ResolveBackendRunningOverrides uses them to decide which local open rows are
                    // stale.
                    var remoteRunningServerIds = new HashSet<int>(
                        apiItems
                            .Where(a => a.id > 0 && a.status == (int)FinishStatus.NotFinished)
                            .Select(a => a.id));
                    var remoteRunningRevisionIds = new HashSet<int>(
                        apiItems
                            .Where(a => a.status == (int)FinishStatus.NotFinished)
                            .Select(a => a.GetRevisionId())
                            .Where(r => r > 0));

                    foreach (var api in apiItems)
                    {
                        var apiRevisionId = api.GetRevisionId();
                        // Items without a positive revision are neither matched nor created.
                        if (apiRevisionId <= 0)
                        {
                            continue;
                        }

                        var apiStartDate = ParseApiDateTime(api.GetStartDateTimeRaw());
                        var apiStopDate = ParseApiDateTime(api.GetStopDateTimeRaw());
                        var apiStartText = apiStartDate.HasValue ? apiStartDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : "null";
                        var apiStopText = apiStopDate.HasValue ? apiStopDate.Value.ToString("yyyy-MM-dd HH:mm:ss") : "null";
                        _logger.LogDebug($"ReverseSync item: Id={api.id}, RevId={apiRevisionId}, Finished={api.finished}, Status={api.status}, TimeAmount={api.timeAmount}, StartRaw={api.GetStartDateTimeRaw()}, StopRaw={api.GetStopDateTimeRaw()}, StartParsed={apiStartText}, StopParsed={apiStopText}, TaskId={api.taskId}");

                        WorkTime local = null;
                        if (api.id > 0)
                        {
                            // This lookup queries the whole table, not just the five-day list, so
                            // a row that started before the window is still found by its ServerId.
                            local = db.WorkTime.FirstOrDefault(w => w.ServerId == api.id);
                        }

                        if (local == null)
                        {
                            local = FindLocalCandidateForRemote(api, apiStartDate, apiStopDate, localItems, usedLocalIds);
                        }

                        if (local == null && api.status == (int)FinishStatus.NotFinished)
                        {
                            local = FindLocalRunningCandidateByRevision(apiRevisionId, localItems, usedLocalIds);
                        }

                        if (local == null)
                        {
                            // A running item needs a start date to become a row; a finished item
                            // without one is created starting now.
                            if (api.status == (int)FinishStatus.NotFinished && !apiStartDate.HasValue)
                            {
                                _logger.LogWarning($"Skipping reverse-sync create for active row without parsable startDateTime. ApiId={api.id}, RevId={apiRevisionId}, TaskId={api.taskId}.");
                                continue;
                            }

                            local = new WorkTime(_appStateService.UserLogin)
                            {
                                RevId = apiRevisionId,
                                TaskId = api.taskId,
                                StartDate = apiStartDate ?? DateTime.Now,
                                StopDate = apiStopDate ?? apiStartDate ?? DateTime.Now
                            };
                            db.WorkTime.Add(local);
                            // Adding the new row to localItems lets later items in this loop match
                            // it, and lets the override and active-set steps below see it.
                            localItems.Add(local);
                        }

                        // A row pushed after this snapshot was requested keeps the state it sent.
                        if (local.LastSyncDateTime <= snapshotRequestedAt.ToUniversalTime())
                        {
                            // snapshotRequestedAt is local time, so it is converted, while
                            // LastSyncDateTime is written with DateTime.UtcNow throughout this
                            // class.
                            ApplyServerTruthToLocal(local, api, apiRevisionId, apiStartDate, apiStopDate);
                        }
                        if (local.Id > 0)
                        {
                            usedLocalIds.Add(local.Id);
                        }
                    }

                    // Runs after every item has been applied, so rows the server state just
                    // reopened or closed are judged on their new state.
                    ResolveBackendRunningOverrides(localItems, remoteRunningServerIds, remoteRunningRevisionIds, snapshotRequestedAt);
                    CleanupMissingServerRowsInReverseWindow(db, apiItems, reverseSyncFrom);

                    db.SaveChanges();

                    var activeRevisionIdsAfterSync = localItems
                        .Where(w => w.StartDate >= reverseSyncFrom
                                    && !w.IsStopped
                                    && !w.HasErrorDuringSync
                                    && w.RevId > 0
                                    && (string.IsNullOrWhiteSpace(currentUserLogin)
                                        || string.IsNullOrWhiteSpace(w.UserLogin)
                                        || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase)))
                        .Select(w => w.RevId)
                        .Distinct()
                        .ToHashSet();

                    // Example: active revisions {12, 15} before and {15} after differ, so one
                    // notification fires; an equal set in any order fires none.
                    activeRevisionChanged = !previouslyActiveRevisionIds.SetEquals(activeRevisionIdsAfterSync);
                }
            }

            if (activeRevisionChanged)
            {
                _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                _logger.LogDebug("NotifyOnWorkTimeCountingChangedOnBackend after reverse sync active revision change");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SyncWorkingTimesFromApi");
        }
    }

    /// <summary>
    /// Groups open, error-free rows with a positive revision by RevId. In each group of two or
    /// more, it keeps one row and closes the rest at the current whole second as
    /// AutoFinishDueToAppUpdate, each with a pending stop push. It does not save; the caller's
    /// SaveChanges does. Returns whether any row was closed.
    /// </summary>
    private bool CleanupDuplicateActiveRowsByTaskRevision(Context db, string source)
    {
        var now = GetRoundDateTimeToFullSeconds().GetValueOrDefault();
        bool changed = false;

        var duplicateGroups = db.WorkTime
            .Where(w => w.RevId > 0 && w.IsStopped == false && w.HasErrorDuringSync == false)
            .ToList()
            .GroupBy(w => w.RevId)
            .Where(g => g.Count() > 1)
            .ToList();

        foreach (var group in duplicateGroups)
        {
            // Keeper order: highest ServerId with null lowest, then latest sync, then highest Id.
            // Example: rows with ServerId 120 and with no ServerId keep the 120 row.
            var keeper = group
                .OrderByDescending(w => w.ServerId ?? int.MinValue)
                .ThenByDescending(w => w.LastSyncDateTime)
                .ThenByDescending(w => w.Id)
                .First();

            foreach (var duplicate in group.Where(w => w.Id != keeper.Id))
            {
                duplicate.StopDate = now;
                // TimeAmount is at least 1, so a duplicate started in this same second still
                // records one second.
                duplicate.TimeAmount = (int)Math.Max(1, (duplicate.StopDate - duplicate.StartDate).TotalSeconds);
                duplicate.IsStopped = true;
                duplicate.FinishStatus = (int)FinishStatus.AutoFinishDueToAppUpdate;
                duplicate.IsStoppedAndSync = false;
                duplicate.LastSyncDateTime = DateTime.UtcNow;
                changed = true;

                _logger.LogWarning($"[{source}] Duplicate active rows resolved for RevId={group.Key}. Kept Id={keeper.Id}, ServerId={keeper.ServerId}; closed Id={duplicate.Id}, ServerId={duplicate.ServerId}.");
            }
        }

        return changed;
    }

    /// <summary>
    /// Writes the current whole second into StopDate and the elapsed seconds into TimeAmount of
    /// every open, error-free row. It then saves at once, along with any other pending changes in
    /// the same Context. CheckNotSavedWorkingTimeOnStart relies on this StopDate after a restart.
    /// Example: start 08:00:00 and now 08:25:30 give 1530; a start later than now gives 0.
    /// </summary>
    private void UpdateActiveWorkTimesLocalSnapshot(Context db)
    {
        var now = GetRoundDateTimeToFullSeconds().GetValueOrDefault();
        var activeRows = db.WorkTime
            .Where(w => w.IsStopped == false && w.HasErrorDuringSync == false)
            .ToList();

        if (!activeRows.Any())
        {
            return;
        }

        foreach (var row in activeRows)
        {
            row.StopDate = now;
            row.TimeAmount = (int)Math.Max(0, (row.StopDate - row.StartDate).TotalSeconds);
        }

        db.SaveChanges();
    }

    /// <summary>
    /// Scores every unclaimed local row without a ServerId against one API item. Returns the best
    /// row if it scores at least 5, otherwise null. Equal revision gives 4, a start within 2/60/300
    /// seconds gives 3/2/1, and matching open or stopped state gives 1. For finished items, a
    /// TimeAmount within 2/60 seconds and a stop within 2/60 seconds each add 2/1. Ties keep the
    /// earlier row in the list.
    /// </summary>
    private WorkTime FindLocalCandidateForRemote(
        WorkingTimeDTO remote,
        DateTime? remoteStartDate,
        DateTime? remoteStopDate,
        List<WorkTime> localItems,
        HashSet<int> usedLocalIds)
    {
        WorkTime best = null;
        int bestScore = -1;

        bool remoteIsActive = remote.status == (int)FinishStatus.NotFinished;
        int remoteRevisionId = remote.GetRevisionId();

        foreach (var local in localItems)
        {
            if (local.Id > 0 && usedLocalIds.Contains(local.Id))
            {
                continue;
            }

            if (local.ServerId.HasValue)
            {
                continue;
            }

            int score = 0;
            // Example: same revision, start 40 seconds off, item running and row open scores 4+2+1
            // = 7 and matches. A row of another revision reaches at most 4 against a running item,
            // but up to 8 against a finished one.
            if (local.RevId == remoteRevisionId)
            {
                score += 4;
            }

            // Without a parsable remote start the difference is double.MaxValue, so no start
            // points are given.
            double startDiff = remoteStartDate.HasValue
                ? Math.Abs((local.StartDate - remoteStartDate.Value).TotalSeconds)
                : double.MaxValue;

            if (startDiff <= 2)
            {
                score += 3;
            }
            else if (startDiff <= 60)
            {
                score += 2;
            }
            else if (startDiff <= 300)
            {
                score += 1;
            }

            if (remoteIsActive)
            {
                if (!local.IsStopped)
                {
                    score += 1;
                }
            }
            else
            {
                if (local.IsStopped)
                {
                    score += 1;
                }

                if (local.TimeAmount > 0 && remote.timeAmount > 0)
                {
                    int diff = Math.Abs(local.TimeAmount - remote.timeAmount);
                    if (diff <= 2)
                    {
                        score += 2;
                    }
                    else if (diff <= 60)
                    {
                        score += 1;
                    }
                }

                if (remoteStopDate.HasValue && local.StopDate > DateTime.MinValue)
                {
                    double stopDiff = Math.Abs((local.StopDate - remoteStopDate.Value).TotalSeconds);
                    if (stopDiff <= 2)
                    {
                        score += 2;
                    }
                    else if (stopDiff <= 60)
                    {
                        score += 1;
                    }
                }
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = local;
            }
        }

        return bestScore >= 5 ? best : null;
    }

    /// <summary>
    /// Closes local open rows that the server snapshot no longer shows running. It spares rows too
    /// new or pushed after the snapshot, rows not yet start-synced, and rows whose ServerId, or
    /// revision when they have none, is still running remotely. Closed rows are marked fully synced
    /// with HasErrorDuringSync set and a fixed message, so the push passes and
    /// GetCurrentWorkingTime leave them alone. When the server reports nothing running at all,
    /// nothing is closed.
    /// </summary>
    private void ResolveBackendRunningOverrides(
        List<WorkTime> localItems,
        HashSet<int> remoteRunningServerIds,
        HashSet<int> remoteRunningRevisionIds,
        DateTime snapshotRequestedAt)
    {
        if (remoteRunningServerIds.Count == 0 && remoteRunningRevisionIds.Count == 0)
        {
            return;
        }

        var now = DateTime.Now;
        foreach (var local in localItems)
        {
            if (local.IsStopped)
            {
                continue;
            }

            // Ignore brand new local rows created after snapshot request start.
            // This prevents false "Naliczanie zostalo zmienione" notification for fresh starts.
            if (local.StartDate >= snapshotRequestedAt.AddSeconds(-2))
            {
                continue;
            }

            // Nor rows pushed after it: the snapshot is older than what they sent.
            if (local.LastSyncDateTime > snapshotRequestedAt.ToUniversalTime())
            {
                continue;
            }

            if (!local.IsStartedAndSync)
            {
                continue;
            }

            if (local.ServerId.HasValue && remoteRunningServerIds.Contains(local.ServerId.Value))
            {
                continue;
            }

            // If local row has no ServerId yet, do not treat it as stale.
            // It may be a fresh local task waiting for push sync while reverse-sync already sees that revision active in backend.
            if (!local.ServerId.HasValue && local.RevId > 0 && remoteRunningRevisionIds.Contains(local.RevId))
            {
                continue;
            }

            // A TimeAmount already set by the snapshot is kept; otherwise the elapsed seconds are
            // used, at least 1. Example: a row started at 09:00:00 with TimeAmount 0 and closed at
            // 09:30:00 gets 1800.
            var elapsedSec = (now - local.StartDate).TotalSeconds;
            var finalTimeAmount = local.TimeAmount > 0
                ? local.TimeAmount
                : (elapsedSec <= 0 ? 1 : (int)elapsedSec);

            local.StopDate = now;
            local.TimeAmount = finalTimeAmount;
            local.IsStopped = true;
            local.IsStartedAndSync = true;
            local.IsStoppedAndSync = true;
            local.HasErrorDuringSync = true;
            local.ErrorMsgOnSync = "Naliczanie zostalo zmienione po stronie backend. Wpis zamkniety lokalnie.";
            local.LastSyncDateTime = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Fallback for running API items. It picks an open, unclaimed row of the same revision without
    /// a ServerId, preferring the latest sync, then the latest start, then the highest Id. No score
    /// is required, so any such row is taken.
    /// </summary>
    private WorkTime FindLocalRunningCandidateByRevision(int revisionId, List<WorkTime> localItems, HashSet<int> usedLocalIds)
    {
        return localItems
            .Where(local => local.RevId == revisionId
                            && !local.IsStopped
                            && !local.ServerId.HasValue
                            && (local.Id <= 0 || !usedLocalIds.Contains(local.Id)))
            .OrderByDescending(local => local.LastSyncDateTime)
            .ThenByDescending(local => local.StartDate)
            .ThenByDescending(local => local.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Deletes local rows that are stopped, start-synced, carry a ServerId and start inside the
    /// window, when that ServerId is absent from the response. Open rows are never deleted here.
    /// Example: a stopped row with ServerId 501 is removed when the response lists only 500 and
    /// 502. Returns early when the response holds no positive ids. Removals are saved by the
    /// caller.
    /// </summary>
    private void CleanupMissingServerRowsInReverseWindow(Context db, List<WorkingTimeDTO> apiItems, DateTime reverseSyncFrom)
    {
        // Ids come from every item in the response, including items skipped earlier for lacking a
        // revision.
        var apiServerIds = new HashSet<int>(
            apiItems
                .Where(a => a.id > 0)
                .Select(a => a.id));

        if (apiServerIds.Count == 0)
        {
            return;
        }

        var localWithServerIds = db.WorkTime
            .Where(w => w.ServerId.HasValue && w.StartDate >= reverseSyncFrom && w.IsStartedAndSync)
            .ToList();

        var missingOnServer = localWithServerIds
            .Where(w => !apiServerIds.Contains(w.ServerId.Value) && w.IsStopped)
            .ToList();

        foreach (var row in missingOnServer)
        {
            db.WorkTime.Remove(row);
            _logger.LogWarning($"Removed local WorkTime missing on API in reverse-sync window. LocalId={row.Id}, ServerId={row.ServerId}.");
        }
    }

    /// <summary>
    /// Called right after a successful push. If other local rows carry the pushed row's ServerId,
    /// the most recently synced row is kept and the rest are removed. The pushed row was just
    /// stamped with the current UTC time, so it is normally the keeper. Nothing is saved here.
    /// </summary>
    private void MergeOnServerIdConflict(Context db, WorkTime source)
    {
        if (source == null || source.ServerId == null || source.ServerId <= 0)
        {
            return;
        }

        var sameServerRows = db.WorkTime
            .Where(w => w.ServerId == source.ServerId)
            .OrderByDescending(w => w.LastSyncDateTime)
            .ThenByDescending(w => w.Id)
            .ToList();

        if (sameServerRows.Count <= 1)
        {
            return;
        }

        // If the same ServerId appears multiple times locally, keep the newest and delete stale copies.
        var keeper = sameServerRows.First();
        if (keeper.Id == source.Id)
        {
            keeper.RevId = source.RevId;
            keeper.TaskId = source.TaskId > 0 ? source.TaskId : keeper.TaskId;
            keeper.StartDate = source.StartDate > DateTime.MinValue ? source.StartDate : keeper.StartDate;
            keeper.StopDate = source.StopDate > DateTime.MinValue ? source.StopDate : keeper.StopDate;
            keeper.TimeAmount = source.TimeAmount > 0 ? source.TimeAmount : keeper.TimeAmount;
            keeper.IsStopped = source.IsStopped;
            keeper.IsStartedAndSync = source.IsStartedAndSync;
            keeper.IsStoppedAndSync = source.IsStoppedAndSync;
            keeper.FinishStatus = source.FinishStatus;
            keeper.LastSyncDateTime = DateTime.UtcNow;
            keeper.UserLogin = source.UserLogin ?? keeper.UserLogin;
            keeper.HasErrorDuringSync = source.HasErrorDuringSync;
            keeper.ErrorMsgOnSync = source.ErrorMsgOnSync;
        }

        foreach (var duplicate in sameServerRows.Skip(1))
        {
            if (duplicate.Id == keeper.Id)
            {
                continue;
            }

            db.WorkTime.Remove(duplicate);
            _logger.LogWarning($"Merged push-sync duplicate WorkTime for ServerId={source.ServerId}. Kept Id={keeper.Id}, removed Id={duplicate.Id}.");
        }
    }

    /// <summary>
    /// Collapses every group of rows sharing a ServerId to its most recently synced row, with the
    /// highest Id breaking ties. No field is copied from the removed rows, and nothing is saved
    /// here.
    /// </summary>
    private void DeduplicateLocalByServerId(Context db)
    {
        var duplicates = db.WorkTime
            .Where(w => w.ServerId.HasValue)
            .ToList()
            .GroupBy(w => w.ServerId.Value)
            .Where(g => g.Count() > 1)
            .ToList();

        foreach (var group in duplicates)
        {
            var keeper = group
                .OrderByDescending(w => w.LastSyncDateTime)
                .ThenByDescending(w => w.Id)
                .First();

            foreach (var stale in group.Where(w => w.Id != keeper.Id))
            {
                db.WorkTime.Remove(stale);
                _logger.LogWarning($"Removed duplicate local WorkTime for ServerId={group.Key}. Kept local Id={keeper.Id}, removed Id={stale.Id}.");
            }
        }
    }

    /// <summary>
    /// Tidies local identity before pushes and during a pull. It merges duplicate open rows per
    /// revision, and lends a ServerId to rows without one that share RevId and the exact StartDate
    /// with a row that has one. It then removes unsynced copies sharing RevId, StartDate and
    /// UserLogin, and finally rows sharing a ServerId. The caller saves the changes.
    /// </summary>
    private void NormalizeLocalServerIdentity(Context db)
    {
        MergeActiveDuplicatesByRevision(db);

        var localItems = db.WorkTime.ToList();

        var withServerIdByRevisionAndStart = localItems
            .Where(w => w.ServerId.HasValue)
            .GroupBy(w => new { w.RevId, w.StartDate })
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(x => x.LastSyncDateTime)
                      .ThenByDescending(x => x.Id)
                      .First()
                      .ServerId.Value);

        foreach (var local in localItems.Where(w => !w.ServerId.HasValue))
        {
            // Example: row A with ServerId 300 and row B without one, both revision 9 starting at
            // 10:00:00. B receives 300, and DeduplicateLocalByServerId then keeps whichever of the
            // two was synced later. Starts must be exactly equal; one second apart, the rows are
            // not paired.
            if (withServerIdByRevisionAndStart.TryGetValue(new { local.RevId, local.StartDate }, out int donorServerId))
            {
                local.ServerId = donorServerId;
            }
        }

        // Rows that just received a donor ServerId drop out of this grouping and are handled by
        // the ServerId deduplication instead.
        var unsyncedDuplicates = localItems
            .Where(w => !w.ServerId.HasValue)
            .GroupBy(w => new { w.RevId, w.StartDate, w.UserLogin })
            .Where(g => g.Count() > 1)
            .ToList();

        foreach (var group in unsyncedDuplicates)
        {
            var keeper = group
                .OrderByDescending(w => w.LastSyncDateTime)
                .ThenByDescending(w => w.Id)
                .First();

            foreach (var stale in group.Where(w => w.Id != keeper.Id))
            {
                db.WorkTime.Remove(stale);
                _logger.LogWarning($"Removed duplicate local unsynced WorkTime row for RevId={group.Key.RevId}, StartDate={group.Key.StartDate:yyyy-MM-dd HH:mm:ss}. Kept Id={keeper.Id}, removed Id={stale.Id}.");
            }
        }

        DeduplicateLocalByServerId(db);
    }

    /// <summary>
    /// Unlike CleanupDuplicateActiveRowsByTaskRevision, which closes extra open rows, this folds
    /// them into one keeper and deletes them. The keeper takes the highest ServerId, the TaskId of
    /// the most recently synced row that has one, the earliest start and the latest stop. Keeper
    /// order: has a ServerId, has a TaskId, latest sync, highest Id.
    /// </summary>
    private void MergeActiveDuplicatesByRevision(Context db)
    {
        var duplicateGroups = db.WorkTime
            .Where(w => w.RevId > 0 && w.IsStopped == false && w.HasErrorDuringSync == false)
            .ToList()
            .GroupBy(w => w.RevId)
            .Where(g => g.Count() > 1)
            .ToList();

        foreach (var group in duplicateGroups)
        {
            var keeper = group
                .OrderByDescending(w => w.ServerId.HasValue)
                .ThenByDescending(w => w.TaskId > 0)
                .ThenByDescending(w => w.LastSyncDateTime)
                .ThenByDescending(w => w.Id)
                .First();

            var maxServerId = group.Where(w => w.ServerId.HasValue).Select(w => w.ServerId.Value).DefaultIfEmpty(0).Max();
            var preferredTaskId = group.Where(w => w.TaskId > 0).OrderByDescending(w => w.LastSyncDateTime).Select(w => w.TaskId).FirstOrDefault();

            var minStart = group.Min(w => w.StartDate);
            var maxStop = group.Max(w => w.StopDate);

            if (maxServerId > 0)
            {
                keeper.ServerId = maxServerId;
            }

            if (preferredTaskId > 0)
            {
                keeper.TaskId = preferredTaskId;
            }

            if (minStart > DateTime.MinValue)
            {
                keeper.StartDate = minStart;
            }

            // Example: open rows of revision 4. A has no ServerId and runs 10:00–10:20; B has
            // ServerId 77 and TaskId 12 and runs 10:05–10:25. B is kept, spanning 10:00 to 10:25
            // with TimeAmount 1500.
            if (maxStop > keeper.StartDate)
            {
                keeper.StopDate = maxStop;
            }

            keeper.TimeAmount = (int)Math.Max(0, (keeper.StopDate - keeper.StartDate).TotalSeconds);
            keeper.LastSyncDateTime = DateTime.UtcNow;

            foreach (var duplicate in group.Where(w => w.Id != keeper.Id).ToList())
            {
                db.WorkTime.Remove(duplicate);
                _logger.LogWarning($"Merged duplicate active WorkTime rows for RevId={group.Key}. Kept Id={keeper.Id}, ServerId={keeper.ServerId}, TaskId={keeper.TaskId}; removed Id={duplicate.Id}, ServerId={duplicate.ServerId}, TaskId={duplicate.TaskId}.");
            }
        }
    }

    /// <summary>
    /// Copies server state into a local row, taking identity fields from the item where present. A
    /// finished item closes the row and marks it fully synced. An unfinished item reopens the row,
    /// unless the row holds a local stop not yet pushed, which is kept closed. Each path clears the
    /// sync error flag and message.
    /// </summary>
    private void ApplyServerTruthToLocal(WorkTime local, WorkingTimeDTO api, int revisionId, DateTime? apiStartDate, DateTime? apiStopDate)
    {
        // Read before any field changes, because the branches below overwrite IsStopped.
        var hadPendingPush = local.IsStopped && !local.IsStoppedAndSync;

        // A missing server id leaves the local ServerId as it was.
        local.ServerId = api.id > 0 ? api.id : local.ServerId;
        local.RevId = revisionId;
        if (api.taskId > 0)
        {
            local.TaskId = api.taskId;
        }

        if (apiStartDate.HasValue)
        {
            local.StartDate = apiStartDate.Value;
        }

        // Backend returns finished=1 only for closed rows.
        if (api.finished == 1)
        {
            local.IsStopped = true;
            local.FinishStatus = api.status;
            // TimeAmount is taken from the server as is, even when it is zero.
            local.TimeAmount = api.timeAmount;

            if (apiStopDate.HasValue)
            {
                local.StopDate = apiStopDate.Value;
            }
            else if (local.StopDate <= DateTime.MinValue && apiStartDate.HasValue)
            {
                // With no stop from the server and none stored locally, the start doubles as the
                // stop.
                local.StopDate = apiStartDate.Value;
            }

            // Finished row from backend is always fully synchronized by definition.
            local.IsStoppedAndSync = true;
            local.LastSyncDateTime = DateTime.UtcNow;
        }
        else
        {
            if (hadPendingPush)
            {
                // Keep local finished overlay until handoff request to backend gets processed.
                local.IsStopped = true;
                // Example: a row closed locally and not yet sent, but running on the server, stays
                // closed. A missing stop becomes now, and a non-positive TimeAmount becomes the
                // elapsed seconds, at least 1.
                if (local.StopDate <= DateTime.MinValue)
                {
                    local.StopDate = DateTime.Now;
                }
                if (local.TimeAmount <= 0)
                {
                    local.TimeAmount = (int)Math.Max(1, (local.StopDate - local.StartDate).TotalSeconds);
                }
                local.IsStoppedAndSync = false;
                local.IsStartedAndSync = true;
                local.HasErrorDuringSync = false;
                local.ErrorMsgOnSync = null;
                return;
            }

            // A row that was stopped and already synced locally is reopened when the server
            // reports it running.
            local.IsStopped = false;
            local.FinishStatus = api.status;

            // Keep local running-state shape stable for UI/working-time calculations.
            // Active rows from API may legitimately have empty stop time.
            if (local.StopDate <= DateTime.MinValue)
            {
                local.StopDate = DateTime.Now;
            }
            // A negative amount is raised to 0; positive amounts are left for the next snapshot to
            // refresh.
            if (local.TimeAmount < 0)
            {
                local.TimeAmount = 0;
            }
            local.IsStoppedAndSync = false;
            if (local.LastSyncDateTime <= DateTime.MinValue)
            {
                local.LastSyncDateTime = DateTime.UtcNow;
            }
        }

        local.IsStartedAndSync = true;
        local.HasErrorDuringSync = false;
        local.ErrorMsgOnSync = null;
    }

    /// <summary>
    /// Parses with DateTime.TryParse under the current culture and drops fractional seconds, so a
    /// time of 10:15:42.870 becomes 10:15:42. TryParse converts a string carrying a UTC offset to
    /// local time. Null, blank or unparsable input gives null.
    /// </summary>
    private static DateTime? ParseApiDateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateTime.TryParse(value, out var parsed))
        {
            return new DateTime(parsed.Year, parsed.Month, parsed.Day, parsed.Hour, parsed.Minute, parsed.Second);
        }

        return null;
    }
}
