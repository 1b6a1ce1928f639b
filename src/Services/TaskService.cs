/*
 * Keeps a local database copy of working tasks in step with a remote API and builds the in-memory
 * task list other code reads. GetTasksAsync fetches through the API wrapper, upserts a non-empty
 * payload into the Tasks table, then reads the table back through LoadTasksFromLocalAsync, which
 * merges running and stopped state from WorkTime rows. The result is stored in
 * LastDownloadedWorkingTasks, which the running-task helpers and SetTaskPinnedAsync read or
 * change, so those helpers see nothing until a load has run. Each database operation opens and
 * disposes its own Context.
 */
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TimeTracking.Services
{
    public class TaskService
    {
        private readonly Microsoft.Extensions.Logging.ILogger<TaskService> _logger;
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private readonly AppStateEventHelper _appStateService;

        /// <summary>
        /// Null until GetTasksAsync or GetLocalTasksAsync assigns it, and replaced by a new list on
        /// each load, so a list a caller kept from an earlier load is no longer updated by pinning
        /// or stopping.
        /// </summary>
        public List<WorkingTask> LastDownloadedWorkingTasks;

        public TaskService(RennetiaApiWrapper rennetiaApiWrapper, Microsoft.Extensions.Logging.ILogger<TaskService> logger, AppStateEventHelper appStateService)
        {
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _logger = logger;
            _appStateService = appStateService;
        }

        public WorkingTask? GetAnyRunningTask()
        {
            // Null both when no load has run yet and when no cached task is running.
            return LastDownloadedWorkingTasks?.FirstOrDefault(w => w.IsRunning);
        }

        public DateTime? GetCurrentRunningTaskStartTime()
        {
            return LastDownloadedWorkingTasks?.FirstOrDefault(w => w.IsRunning)?.GetStartDateForTimeCounting();
        }

        /// <summary>
        /// Local rows win whenever the table has any, so an API failure or an empty payload still
        /// returns the previous local state. Only when the local read yields nothing does it fall
        /// back to the raw API list, then to the previous cache, then to an empty list.
        /// </summary>
        public async Task<List<WorkingTask>?> GetTasksAsync()
        {
            List<WorkingTask>? apiTasks = null;
            try
            {
                apiTasks = await _rennetiaApiWrapper.GetWorkingTasksAsync();

                // The "== true" comparison treats both a null and an empty list as no payload, so
                // an empty response never deactivates local tasks.
                if (apiTasks?.Any() == true)
                {
                    await UpsertTasksFromApiAsync(apiTasks).ConfigureAwait(false);
                }
                else
                {
                    _logger.LogWarning("GetTasksAsync received empty API task list. Ignoring payload and keeping local task cache.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "GetTasksAsync API fetch failed. Returning local cache.");
            }

            // Runs after the API step even if it threw, and sits outside the try block, so a
            // database failure here reaches the caller.
            List<WorkingTask> localTasks = await LoadTasksFromLocalAsync().ConfigureAwait(false);

            if (localTasks.Any())
            {
                LastDownloadedWorkingTasks = localTasks;
                return localTasks;
            }

            LastDownloadedWorkingTasks = apiTasks ?? LastDownloadedWorkingTasks;
            return LastDownloadedWorkingTasks ?? new List<WorkingTask>();
        }

        /// <summary>
        /// Matches on ServerTaskId, so every local revision row of the task gets the same pin
        /// state. Returns false when no row matches or anything throws; the cache is changed only
        /// after the save succeeded.
        /// </summary>
        public async Task<bool> SetTaskPinnedAsync(int taskId, bool isPinned)
        {
            try
            {
                using var db = new Context();
                var localTasks = await db.Tasks.Where(t => t.ServerTaskId == taskId).ToListAsync().ConfigureAwait(false);

                if (localTasks.Count == 0)
                {
                    _logger.LogWarning("Cannot pin task {TaskId}: no matching local task", taskId);
                    return false;
                }

                foreach (var localTask in localTasks)
                {
                    localTask.IsPinned = isPinned;
                }

                await db.SaveChangesAsync().ConfigureAwait(false);

                // Cached WorkingTask.TaskId holds the server task id, the same key used for the
                // database query above.
                foreach (var cachedTask in LastDownloadedWorkingTasks?.Where(t => t.TaskId == taskId) ?? Enumerable.Empty<WorkingTask>())
                {
                    cachedTask.IsPinned = isPinned;
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update pin state for task {TaskId}", taskId);
                return false;
            }
        }

        /// <summary>
        /// Returns the task ids that have WorkTime rows for the logged-in user today, or an empty
        /// set with no login. A row counts if it started before tomorrow and is either still open
        /// or stopped today or later: one started yesterday 22:00 and stopped today 01:00 is
        /// included, one stopped yesterday 23:00 is not. Rows with sync errors or a server-finished
        /// status are excluded.
        /// </summary>
        public async Task<HashSet<int>> GetTodayRegisteredTaskIdsAsync()
        {
            var user = _appStateService.UserLogin;
            if (string.IsNullOrWhiteSpace(user)) return new HashSet<int>();

            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);

            using var db = new Context();
            var ids = await db.WorkTime.AsNoTracking()
                .Where(w => w.UserLogin == user
                            && w.HasErrorDuringSync == false
                            && w.FinishStatus != (int)FinishStatus.FinishedOrBlockedOnServerBackend
                            && w.StartDate < tomorrow
                            && ((w.IsStopped == false && w.StartDate <= tomorrow)
                                || (w.IsStopped == true && w.StopDate >= today)))
                .Select(w => w.TaskId)
                .Distinct()
                .ToListAsync().ConfigureAwait(false);

            return ids.ToHashSet();
        }

        public void StopCurrentRunningTask()
        {
            // Acts only on the first running cached task and only on the cached object; nothing
            // here writes to the database.
            if (LastDownloadedWorkingTasks?.Any(l => l.IsRunning) == true)
            {
                LastDownloadedWorkingTasks.First(l => l.IsRunning).StopTimeCounting();
            }
        }

        private async Task UpsertTasksFromApiAsync(List<WorkingTask> apiTasks)
        {
            if (apiTasks == null || apiTasks.Count == 0)
            {
                _logger.LogWarning("UpsertTasksFromApiAsync received empty API payload. Local tasks were not modified.");
                return;
            }

            // Drops entries without a positive RevisionId and keeps one per revision, preferring
            // one with a start date: for two entries of revision 7, one with startDate null and
            // one set, the set one sorts first because true orders above false when descending.
            apiTasks = apiTasks
                .Where(t => t.RevisionId > 0)
                .GroupBy(t => t.RevisionId)
                .Select(g => g.OrderByDescending(x => x.startDate.HasValue).First())
                .ToList();

            using var db = new Context();

            var localTasks = await db.Tasks.ToListAsync().ConfigureAwait(false);
            // Captured before duplicates are removed, keyed by server task id, so a pin survives
            // even when the pinned row itself is deleted.
            var pinnedTaskIds = localTasks.Where(t => t.IsPinned).Select(t => t.ServerTaskId).ToHashSet();
            var duplicateLocalGroups = localTasks
                .GroupBy(t => t.ServerRevisionId)
                .Where(g => g.Count() > 1)
                .ToList();

            foreach (var duplicateGroup in duplicateLocalGroups)
            {
                // The row synced most recently is kept; equal sync times fall back to the highest
                // Id.
                var keeper = duplicateGroup
                    .OrderByDescending(t => t.LastSyncDateTime)
                    .ThenByDescending(t => t.Id)
                    .First();

                // The kept row is pinned if any local row of the same server task was pinned.
                keeper.IsPinned = pinnedTaskIds.Contains(keeper.ServerTaskId);

                var toDelete = duplicateGroup.Where(t => t.Id != keeper.Id).ToList();
                if (toDelete.Any())
                {
                    db.Tasks.RemoveRange(toDelete);
                    _logger.LogWarning($"Removed {toDelete.Count} duplicate local Tasks rows for revision {duplicateGroup.Key}.");
                }
            }

            var apiRevisionIds = new HashSet<int>(apiTasks.Select(t => t.RevisionId));
            // Rows missing from the payload are deactivated, not deleted, so
            // LoadTasksFromLocalAsync can still show them while a local WorkTime row keeps them
            // running.
            var toDeactivate = localTasks
                .Where(t => !apiRevisionIds.Contains(t.ServerRevisionId) && t.IsActive)
                .ToList();

            foreach (var task in toDeactivate)
            {
                task.IsActive = false;
                task.LastSyncDateTime = DateTime.UtcNow;
            }

            foreach (var apiTask in apiTasks)
            {
                // Rows already marked for removal in the duplicate step are skipped so the update
                // lands on the kept row; the list is tracked, so changes here are saved below.
                var local = localTasks.FirstOrDefault(t =>
                    t.ServerRevisionId == apiTask.RevisionId && db.Entry(t).State != EntityState.Deleted);
                // The cast truncates fractional seconds.
                var apiWorkingTimeSeconds = (int)apiTask.TotalTimeAmount.TotalSeconds;

                if (local == null)
                {
                    local = new WorkingTaskBase();
                    db.Tasks.Add(local);
                }
                else if (apiTask.IsRunning && apiWorkingTimeSeconds < local.WorkingTimeSeconds)
                {
                    // For a running task the API total can be below the local one; the larger
                    // local value is kept so the stored time never drops. Example: API 3600 and
                    // local 3720 store 3720.
                    _logger.LogWarning(
                        "API returned lower working time for running task. Keeping local value. RevisionId: {RevisionId}, ApiSeconds: {ApiSeconds}, LocalSeconds: {LocalSeconds}",
                        apiTask.RevisionId,
                        apiWorkingTimeSeconds,
                        local.WorkingTimeSeconds);

                    apiWorkingTimeSeconds = local.WorkingTimeSeconds;
                }

                local.ServerTaskId = apiTask.TaskId;
                local.ServerRevisionId = apiTask.RevisionId;
                local.TaskNumber = apiTask.TaskNumber;
                local.TaskName = apiTask.TaskName;
                local.RevisionNumber = apiTask.RevisionNumber;
                local.ProjectCode = apiTask.ProjectCode;
                local.ParentDrawName = apiTask.ParentDrawName;
                local.ParentDrawNumber = apiTask.ParentDrawNumber;
                local.ParentProjectName = apiTask.ParentProjectName;
                local.ParentRevNumber = apiTask.ParentRevNumber;
                local.TaskType = apiTask.TaskType;
                local.Category = apiTask.Category;
                local.PriorityName = apiTask.PriorityName;
                local.PriorityColor = apiTask.PriorityColor;
                local.PriorityArrangement = apiTask.PriorityArrangement;
                local.IsDelegation = apiTask.IsDelegation;
                local.HasUnreadItems = apiTask.HasUnreadItems;
                local.IsActive = true;
                // Recomputed from the snapshot for every task, so a new row inherits a pin set on
                // another revision of the same task.
                local.IsPinned = pinnedTaskIds.Contains(apiTask.TaskId);
                local.IsRunning = apiTask.IsRunning;
                local.RunningStartDateTime = apiTask.startDate;
                local.WorkingTimeSeconds = apiWorkingTimeSeconds;
                local.LastSyncDateTime = DateTime.UtcNow;
            }

            // One save commits the duplicate removals, deactivations, updates and inserts
            // together.
            await db.SaveChangesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads only the local table, with no API call, and replaces the cache with the result.
        /// </summary>
        public async Task<List<WorkingTask>> GetLocalTasksAsync()
        {
            var local = await LoadTasksFromLocalAsync().ConfigureAwait(false);
            LastDownloadedWorkingTasks = local;
            return local;
        }

        private async Task<List<WorkingTask>> LoadTasksFromLocalAsync()
        {
            using var db = new Context();

            // Sorted by PriorityArrangement; the final Select keeps this order.
            var localTasks = await db.Tasks.AsNoTracking().OrderBy(t => t.PriorityArrangement).ToListAsync().ConfigureAwait(false);

            // When blank, WorkTime rows of every user are counted below.
            var currentUserLogin = _appStateService.UserLogin;

            // Hent alle WorkTime-rækker med stemplingsstart (lokal reference fra local start/stop)
            var localRevisions = await db.WorkTime
                .AsNoTracking()
                .Where(w => w.IsStopped == false && w.HasErrorDuringSync == false)
                .Select(w => new { w.TaskId, w.RevId, w.StartDate, w.UserLogin })
                .ToListAsync().ConfigureAwait(false);

            // userRunningLookup: kun ikke-stoppet og tilhører aktiv bruger.
            var userRevisions = localRevisions
                .Where(w => string.IsNullOrWhiteSpace(currentUserLogin)
                            || string.IsNullOrWhiteSpace(w.UserLogin)
                            || string.Equals(w.UserLogin, currentUserLogin, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Maps each revision to the latest start among its open rows: open rows for revision
            // 12 starting 08:00 and 09:30 give 09:30. Rows with RevId of zero or less are left
            // out.
            var userRunningLookup = userRevisions
                .Where(w => w.RevId > 0)
                .GroupBy(w => w.RevId)
                .ToDictionary(g => g.Key, g => (DateTime?)g.Max(x => x.StartDate));

            var knownRevisionIds = localTasks.Select(t => t.ServerRevisionId).ToHashSet();

            // Open rows whose revision has no local Tasks row, keyed by task id, so another
            // revision row of the same task can still be shown as running.
            var runningByTaskIdLookup = userRevisions
                .Where(w => w.TaskId > 0 && knownRevisionIds.Contains(w.RevId) == false)
                .GroupBy(w => w.TaskId)
                .ToDictionary(g => g.Key, g => (DateTime?)g.Max(x => x.StartDate));

            // StopDate fra API-polling (aldrig manuelt udfyldt) — sidste afbrydelsestidspunkt pr. RevisionId
            var storedStoppedRows = await db.WorkTime
                .AsNoTracking()
                .Where(w => w.IsStopped && w.RevId > 0)
                .Select(w => new { w.RevId, w.StopDate, w.UserLogin })
                .ToListAsync().ConfigureAwait(false);

            // Unlike the open-row filter, this compares logins exactly and case-sensitively and
            // skips rows with a blank login when a user is logged in. Keeps the latest StopDate
            // per revision.
            var userStoppedLookup = storedStoppedRows
                .Where(w => string.IsNullOrEmpty(currentUserLogin) || w.UserLogin == currentUserLogin)
                .GroupBy(w => w.RevId)
                .ToDictionary(g => g.Key, g => g.Max(x => x.StopDate));

            // An inactive task is kept only while an open local row matches it by revision or by
            // task id.
            return localTasks
                .Where(t => t.IsActive
                            || userRunningLookup.ContainsKey(t.ServerRevisionId)
                            || runningByTaskIdLookup.ContainsKey(t.ServerTaskId))
                .Select(t =>
            {
                var task = new WorkingTask()
                {
                    TaskId = t.ServerTaskId,
                    RevisionId = t.ServerRevisionId,
                    TaskNumber = t.TaskNumber,
                    TaskName = t.TaskName,
                    RevisionNumber = t.RevisionNumber,
                    ProjectCode = t.ProjectCode,
                    ParentDrawName = t.ParentDrawName,
                    ParentDrawNumber = t.ParentDrawNumber,
                    ParentProjectName = t.ParentProjectName,
                    ParentRevNumber = t.ParentRevNumber,
                    TaskType = t.TaskType,
                    Category = t.Category,
                    PriorityName = t.PriorityName,
                    PriorityColor = t.PriorityColor,
                    PriorityArrangement = t.PriorityArrangement,
                    IsDelegation = t.IsDelegation,
                    HasUnreadItems = t.HasUnreadItems,
                    IsPinned = t.IsPinned,
                    TotalTimeAmount = TimeSpan.FromSeconds(t.WorkingTimeSeconds)
                };

                // Prioritet 1: lokal reference — IsStopped=false og StartDate fundet.
                // Running = true, uanset StopDate er sat eller ej.
                if (userRunningLookup.TryGetValue(t.ServerRevisionId, out DateTime? localStart))
                {
                    // A local open row overrides whatever the server reported for this revision.
                    task.SetStartDateAndIsRunning(localStart);
                    return task;
                }

                // Prioritet 1b: Fallback når revisionen ikke er kendt lokalt endnu.
                if (runningByTaskIdLookup.TryGetValue(t.ServerTaskId, out DateTime? runningStartFromOtherRevision))
                {
                    // Uses the start time from an open row of a revision that has no local Tasks
                    // row.
                    task.SetStartDateAndIsRunning(runningStartFromOtherRevision);
                    return task;
                }

                // Prioritet 2: API-polling fandt stemplingsstart (fx chef gik i gang) OG vi har ikke
                // en mere nyligt stoppet lokal revision for samme opgave.
                if (t.IsRunning)
                {
                    // The server's running state is ignored when its start is at or before this
                    // user's last local stop for the revision: server start 10:00 with local stop
                    // 10:15 stays stopped, server start 10:30 shows running. With no stop row or
                    // no server start it counts as running.
                    bool isBeforeLocalStop = userStoppedLookup.TryGetValue(t.ServerRevisionId, out DateTime lastStoppedTime)
                                             && t.RunningStartDateTime.HasValue
                                             && t.RunningStartDateTime.Value <= lastStoppedTime;

                    if (!isBeforeLocalStop)
                    {
                        task.IsRunning = true;
                        task.startDate = t.RunningStartDateTime;
                    }

                    // Prioritet 3 (implicit): IsRunning = false
                }

                // Tasks matched by no branch keep the default IsRunning of a new WorkingTask.
                return task;
            }).ToList();
        }
    }
}
