/*
 * Integration tests that drive the program's services, jobs and guard windows through the shared
 * AppFixture. They check results in the local database rows, in the backend's saved entries and in
 * the lines the host writes, such as window opened, focused and closed events. A typical test logs
 * in, seeds rows or backend entries directly, calls a public method or a private one by
 * reflection, then waits for the expected output line or row state. All tests sit in one xUnit
 * collection, so they never run in parallel and share the same database, backend and host. Many
 * therefore end by stopping the task they started or retiring their midnight guard, so the next
 * test does not inherit it.
 */
using System.Diagnostics.Tracing;
using System.Reflection;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using TimeTracking.Components;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Providers;
using TimeTracking.QuartzScheduler.Schedulers;
using TimeTracking.Scheduler;
using TimeTracking.Services;
using Xunit;
using static TimeTracking.Tests.AppFixture;

namespace TimeTracking.Tests;

/// <summary>Jobs and rules run through the program's own services, as its Startup joins them.</summary>
[Collection("app")]
public class AppTests
{
    private readonly AppFixture app;

    public AppTests(AppFixture app) => this.app = app;

    /// <summary>
    /// Only non-public methods match these flags. A name with no such method ends in a
    /// NullReferenceException, and an overloaded name in an AmbiguousMatchException. The method's
    /// return value comes back boxed.
    /// </summary>
    private static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(target, args);

    /// <summary>
    /// The in-memory configuration is passed as an explicit argument, so ActivatorUtilities uses it
    /// for a constructor parameter of a matching type, while every other parameter still comes from
    /// the fixture's services. Repeating a key makes ToDictionary throw.
    /// </summary>
    private T Create<T>(params (string Key, string Value)[] settings) => ActivatorUtilities.CreateInstance<T>(app.Services,
        new ConfigurationBuilder().AddInMemoryCollection(settings.ToDictionary(s => s.Key, s => s.Value)).Build());

    /// <summary>Waits until the program has opened (and focused) a window of the page; returns its id.</summary>
    private string WaitForWindow(string page, int from)
    {
        // The page must end the opened line, and only lines at or after the index from are
        // searched, so windows opened earlier or for other pages are never matched. Group 1 is the
        // numeric window id.
        var window = app.Host.WaitForLine($@"window (\d+) opened: \S+/{page}$", from).Groups[1].Value;
        // The focus event is waited for by the same id, so the returned window is both open and
        // focused.
        app.Host.WaitForLine($@"event browserWindowFocus \[{window}\]", from);
        return window;
    }

    /// <summary>A task of anna's started at the given time and saved, as the program keeps it: an entry on the backend
    /// and its running row in the local database.</summary>
    private async Task<(WorkingTask Task, int Row)> RunningTask(DateTime start, int revision = 1011, int taskId = 101)
    {
        // Uses the same second-precision format the backend parses.
        var at = start.ToString("yyyy-MM-dd HH:mm:ss");
        // Start and stop are equal and finished is 0, which the backend stores as a running entry.
        var entry = await app.BackendAsync(HttpMethod.Post, "api/working_time/save", new { working_time = new { revision, timeAmount = 0, startDateTime = at, stopDateTime = at, finished = 0, status = 0 } });
        // The local row mirrors that entry: ServerId is the backend's returned id and
        // IsStartedAndSync is true, so the program treats the start as already pushed.
        var row = new WorkTime(app.Get<AppStateEventHelper>().UserLogin)
        {
            RevId = revision, TaskId = taskId, ServerId = (int)entry!["id"]!, StartDate = start, StopDate = start, IsStartedAndSync = true, LastSyncDateTime = DateTime.UtcNow
        };
        using (var db = new Context())
        {
            db.WorkTime.Add(row);
            db.SaveChanges();
        }
        // Reloading the tasks makes TaskService combine the backend entry and the local row.
        // Single throws if the revision is missing or repeated.
        var task = (await app.Get<TaskService>().GetTasksAsync()).Single(t => t.RevisionId == revision);
        Assert.True(task.IsRunning);
        // row.Id is only set once SaveChanges has stored the row.
        return (task, row.Id);
    }

    /// <summary>
    /// Reads the row afresh on each call, so asserts see what the program has written since.
    /// </summary>
    private static WorkTime Row(int id) => WorkTimes().Single(w => w.Id == id);

    /// <summary>Moves a midnight guard made by a test out of the way of the next tests (its timers keep running).</summary>
    private static void Retire(MidnightContinuationGuardService guard)
    {
        // Zeroes the private prompt offset and then calls the private rescheduling method, so the
        // guard's next pre-midnight timer is set from the zero offset. The instance itself stays
        // alive.
        typeof(MidnightContinuationGuardService).GetField("_promptBeforeMidnightOffset", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(guard, TimeSpan.Zero);
        Call(guard, "SchedulePreMidnightTimer");
    }

    [Fact]
    public async Task StoredTokenThatHasExpiredIsRefreshed()
    {
        await app.LoginAsync();
        var store = app.Get<LocalStoreSQLiteProvider>();
        var expired = store.LoginResult;
        // The prefix makes the access token unknown to the backend, and the past expiry forces the
        // provider to refresh before it answers.
        expired.access_token = "expired-" + expired.access_token;
        expired.ExpireOn = DateTime.Now.AddMinutes(-1);
        store.SetLoginResult(expired);

        var state = await app.Get<AuthenticationStateProvider>().GetAuthenticationStateAsync();

        Assert.True(state.User.Identity!.IsAuthenticated);
        // The stored token must have been replaced by a refreshed one with a future expiry.
        Assert.DoesNotContain("expired-", store.LoginResult.access_token);
        Assert.True(store.LoginResult.ExpireOn > DateTime.Now);
        // The new token must also work, since fetching tasks goes through the backend.
        Assert.NotEmpty(await app.Get<TaskService>().GetTasksAsync());
    }

    [Fact]
    public async Task AuthService_WrongPasswordGivesTheServersErrorAndARefusedRefreshLogsOut()
    {
        var auth = app.Get<IAuthService>();
        var wrong = await auth.Login(new LoginModel { Email = "anna@rennetia.local", Password = "nope" });
        Assert.False(wrong.Successful);
        // The login result carries the backend's error_description text unchanged.
        Assert.Equal("Invalid username and password combination", wrong.error_description);

        await app.LoginAsync();
        var store = app.Get<LocalStoreSQLiteProvider>();
        var used = store.LoginResult;
        used.access_token = "other-" + used.access_token;
        // The backend never issued this refresh token, so it refuses the refresh with
        // invalid_grant. That refusal must log the user out and clear the stored access token.
        used.refresh_token = "used-up";
        store.SetLoginResult(used);
        await auth.RefreshToken();

        Assert.False(app.Get<AppStateEventHelper>().IsUserLogin);
        Assert.Null(store.LoginResult?.access_token);
    }

    [Fact]
    public async Task StartSwitchAndStopArePushedToTheBackend()
    {
        await app.LoginAsync();
        var tasks = await app.Get<TaskService>().GetTasksAsync();
        var service = app.Get<WorkingTimeService>();
        // Starting one second back lets rows begin in the same second as the test. Rows() then
        // ignores rows left by earlier tests.
        var testStart = DateTime.Now.AddSeconds(-1);
        List<WorkTime> Rows() => WorkTimes().Where(w => w.StartDate >= testStart).ToList();

        // Starting a task writes a local row, and the wait lasts until that row has a server id
        // and is still open.
        service.StartAndStopTask(tasks.Single(t => t.RevisionId == 1011), 0);
        WaitUntil(() => Rows().Any(w => w.RevId == 1011 && w.ServerId > 0 && !w.IsStopped), because: "the start to be saved");
        // Each pause of 1.1 s keeps start times in different seconds, because the backend keeps
        // times only to the second. The two pauses give about 2.2 s of work, which is what the
        // report check below relies on.
        Thread.Sleep(1100);
        // Starting another task while one runs is the switch: it must add a second row for
        // revision 1041.
        service.StartAndStopTask(tasks.Single(t => t.RevisionId == 1041), 1);
        WaitUntil(() => Rows().Any(w => w.RevId == 1041 && w.ServerId > 0), because: "the switch to be saved");
        Thread.Sleep(1100);
        service.StopTask(1, FinishStatus.FinishByUser);
        WaitUntil(() => Rows().All(w => w.IsStopped && w.IsStoppedAndSync), because: "the stop to be saved");

        var rows = Rows();
        Assert.Equal(new[] { 1011, 1041 }, rows.Select(r => r.RevId));
        Assert.All(rows, r => Assert.Equal((int)FinishStatus.FinishByUser, r.FinishStatus));
        // Each local row must match a backend entry by server id, with the same revision, finished
        // set to 1 and the same stop time at second precision.
        var saved = (await app.BackendAsync(HttpMethod.Get, $"api/working_time/fetch?dateFrom={DateTime.Today:yyyy-MM-dd}&own=1"))!.AsArray();
        foreach (var row in rows)
        {
            var entry = saved.Single(e => (int)e!["id"]! == row.ServerId);
            Assert.Equal((row.RevId, 1, row.StopDate.ToString("yyyy-MM-dd HH:mm:ss")), ((int)entry!["revisionId"]!, (int)entry["finished"]!, (string)entry["stopDateTime"]));
        }
        var report = await app.Get<WorkingTimePeriodicReportService>().GetWorkingTimePeriodicReportAsync();
        // The first report figure must cover at least the two seconds slept above.
        Assert.True(report[0].TimeAmount >= TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task WorkingTimePeriodicReportService_KeepsTheLastGoodFiguresWhenTheBackendFails()
    {
        await app.LoginAsync();
        var service = app.Get<WorkingTimePeriodicReportService>();
        // Moves back to this week's Monday, then three more days, at 09:00. On a Wednesday
        // (DayOfWeek 3), (3 + 6) % 7 = 2 days back reaches Monday, and 3 more reach last Friday.
        // On a Sunday, 6 back and 3 more also reach Friday, so the entry always falls in the
        // previous week.
        var lastWeek = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7) - 3).AddHours(9);
        // A finished two-hour entry last week gives the "1 week ago" figure a known nonzero
        // amount.
        await app.BackendAsync(HttpMethod.Post, "api/working_time/save", new { working_time = new { revision = 1021, timeAmount = 7200, startDateTime = $"{lastWeek:yyyy-MM-dd HH:mm:ss}", stopDateTime = $"{lastWeek.AddHours(2):yyyy-MM-dd HH:mm:ss}", finished = 1, status = 1 } });
        await RunningTask(DateTime.Now.AddMinutes(-10));
        // The default call may count the running task; allowRunning false gives the figures
        // without it.
        var running = await service.GetWorkingTimePeriodicReportAsync();
        var good = await service.GetWorkingTimePeriodicReportAsync(allowRunning: false);
        // "1 week ago" is shown as not running: the running task takes nothing off it.
        Assert.Equal((good[2].TimeAmount, false), (running[2].TimeAmount, running[2].IsRunning));
        Assert.True(running[1].IsRunning);
        Assert.True(service.HasFreshStatistics);
        // The fifth figure is the backend's required month time, 168 hours by default, and the
        // report shows it negated.
        Assert.Equal(TimeSpan.FromHours(-168), good[4].MonthBaseTime);

        var store = app.Get<LocalStoreSQLiteProvider>();
        var refused = store.LoginResult;
        (refused.access_token, refused.refresh_token) = ("refused", "refused");
        store.SetLoginResult(refused);
        var fallback = await service.GetWorkingTimePeriodicReportAsync(allowRunning: false);

        Assert.False(service.HasFreshStatistics);
        // The fallback must equal the last good figures, amount and month base alike.
        Assert.Equal(good.Select(r => (r.TimeAmount, r.MonthBaseTime)), fallback.Select(r => (r.TimeAmount, r.MonthBaseTime)));
    }

    [Fact]
    public async Task WorkingTimeService_ReverseSyncTakesTheServersEntriesAndStartupRecoveryClosesUnsavedOnes()
    {
        await app.LoginAsync();
        var start = DateTime.Now.AddMinutes(-30);
        // This finished ten-minute entry (600 s) exists only on the backend, so only a reverse
        // sync can bring it into the local database.
        var created = await app.BackendAsync(HttpMethod.Post, "api/working_time/save", new
        {
            working_time = new { revision = 1051, timeAmount = 600, startDateTime = $"{start:yyyy-MM-dd HH:mm:ss}", stopDateTime = $"{start.AddMinutes(10):yyyy-MM-dd HH:mm:ss}", finished = 1, status = 1 }
        });
        var unsavedStart = DateTime.Now.AddMinutes(-5);
        using (var db = new Context())
        {
            // This local row has no ServerId: it was never saved, and it stops two minutes after
            // it starts.
            db.WorkTime.Add(new WorkTime("anna@rennetia.local") { RevId = 1031, TaskId = 103, StartDate = unsavedStart, StopDate = unsavedStart.AddMinutes(2) });
            db.SaveChanges();
        }
        var service = app.Get<WorkingTimeService>();
        service.RequestImmediateReverseSync();

        // LastConf runs after the reverse sync is requested; both effects are checked below.
        service.LastConf();

        var fromServer = WorkTimes().Single(w => w.ServerId == (int)created!["id"]!);
        // The imported row takes its revision and task id from the backend, is marked stopped and
        // synced, and keeps the 600 s amount.
        Assert.Equal((1051, 105, true, 600), (fromServer.RevId, fromServer.TaskId, fromServer.IsStoppedAndSync, fromServer.TimeAmount));
        var recovered = WorkTimes().Single(w => w.RevId == 1031);
        // The recovered row is closed with status 2 and 120 s, which is exactly the two minutes
        // between its start and stop. A positive ServerId shows it was then pushed.
        Assert.Equal((true, 2, 120), (recovered.IsStopped, recovered.FinishStatus, recovered.TimeAmount));
        Assert.True(recovered.ServerId > 0);
    }

    [Fact]
    public async Task WorkingTimeService_ClosesDuplicateRunningRowsOfOneRevision()
    {
        await app.LoginAsync();
        var start = DateTime.Now.AddMinutes(-3);
        // Two open rows of one revision, started a minute apart and both marked as synced under
        // different server ids.
        var older = new WorkTime("anna@rennetia.local") { RevId = 1021, TaskId = 102, ServerId = 7001, StartDate = start, StopDate = start, IsStartedAndSync = true };
        var newer = new WorkTime("anna@rennetia.local") { RevId = 1021, TaskId = 102, ServerId = 7002, StartDate = start.AddMinutes(1), StopDate = start.AddMinutes(1), IsStartedAndSync = true };
        using (var db = new Context())
        {
            db.WorkTime.AddRange(older, newer);
            db.SaveChanges();
        }

        app.Get<WorkingTimeService>().LastConf();

        // The older duplicate is closed with status 4, and the newer one keeps running.
        Assert.Equal((true, 4), (Row(older.Id).IsStopped, Row(older.Id).FinishStatus));
        Assert.False(Row(newer.Id).IsStopped);
        // Stops the surviving row so no running task is left for later tests.
        app.Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
    }

    [Fact]
    public async Task TaskService_UpsertDeactivatesMissingTasksKeepsPinsAndTheHigherRunningTime()
    {
        const string piotr = "piotr@rennetia.local", password = "piotr123";
        // A second user, so the pins and tasks changed here are separate from the default user's.
        await app.LoginAsync(piotr, password);
        var tasks = app.Get<TaskService>();
        await tasks.GetTasksAsync();
        Assert.True(await tasks.SetTaskPinnedAsync(204, true));
        var start = DateTime.Now.AddMinutes(-1);
        var working = new { revision = 2011, timeAmount = 0, startDateTime = $"{start:yyyy-MM-dd HH:mm:ss}", stopDateTime = $"{start:yyyy-MM-dd HH:mm:ss}", finished = 0, status = 0 };
        var entry = await app.BackendAsync(HttpMethod.Post, "api/working_time/save", new { working_time = working }, piotr, password);
        using (var db = new Context())
        {
            // Sets a local time far above anything the backend sums for this revision, to check
            // that the higher value is kept.
            db.Tasks.Single(t => t.ServerRevisionId == 2011).WorkingTimeSeconds = 99999;
            // A task the backend does not list for this user.
            db.Tasks.Add(new WorkingTaskBase { ServerTaskId = 999, ServerRevisionId = 9991, TaskName = "Gone", LastSyncDateTime = DateTime.UtcNow });
            db.SaveChanges();
        }

        var list = await tasks.GetTasksAsync();

        Assert.DoesNotContain(list, t => t.RevisionId == 9991);
        // The missing task is kept locally but marked inactive, not deleted.
        using (var db = new Context()) Assert.False(db.Tasks.Single(t => t.ServerRevisionId == 9991).IsActive);
        Assert.True(list.Single(t => t.TaskId == 204).IsPinned);
        var running = list.Single(t => t.RevisionId == 2011);
        Assert.True(running.IsRunning);
        // The start comes from the backend's running entry and is compared with "g", i.e. to the
        // minute.
        Assert.Equal(start.ToString("g"), running.GetStartDateForTimeCounting()?.ToString("g"));
        Assert.Equal(TimeSpan.FromSeconds(99999), running.TotalTimeAmount);
        await tasks.SetTaskPinnedAsync(204, false);
        // A with-expression on the anonymous object copies it with the changed members. Sending
        // the saved id makes the backend update and close the same entry instead of adding a new
        // one.
        var stop = working with { timeAmount = 60, stopDateTime = $"{start.AddMinutes(1):yyyy-MM-dd HH:mm:ss}", finished = 1, status = 1 };
        await app.BackendAsync(HttpMethod.Post, "api/working_time/save", new { working_time = new { id = (int)entry!["id"]!, stop.revision, stop.timeAmount, stop.startDateTime, stop.stopDateTime, stop.finished, stop.status } }, piotr, password);
    }

    [Fact]
    public async Task TaskService_LocalRunningEntryWinsOverTheServersRunningState()
    {
        await app.LoginAsync();
        var localStart = DateTime.Now.AddMinutes(-7);
        using (var db = new Context())
        {
            // A running local row with no server id; the backend knows nothing of it.
            db.WorkTime.Add(new WorkTime("anna@rennetia.local") { RevId = 1051, TaskId = 105, StartDate = localStart, StopDate = localStart });
            db.SaveChanges();
        }

        // The local row must be the one running task, with the local start.
        var task = Assert.Single(await app.Get<TaskService>().GetLocalTasksAsync(), t => t.IsRunning);

        Assert.Equal((1051, localStart.ToString("g")), (task.RevisionId, task.GetStartDateForTimeCounting()?.ToString("g")));
        app.Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
    }

    [Fact]
    public async Task NotificationsAreFetchedShownOnDesktopMarkedAndRefreshedEveryMinute()
    {
        await app.LoginAsync();
        // Sets the service's static private field to null before the service is taken.
        typeof(NotificationService).GetField("_notificationRoot", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, null);
        var service = app.Get<NotificationService>();
        // Only output lines after this index are searched, so notifications shown by earlier tests
        // do not count.
        var from = app.Host.Lines.Length;

        var items = await service.GetNotificationsAsync();

        Assert.Equal(new[] { 501, 502, 503, 504 }, items.Select(n => n.Id).Order());
        app.Host.WaitForLine(@"notification: REMINDER \| Deadline \| Urgent bracket is due tomorrow", from);
        // No activity notification may be shown by this first fetch.
        Assert.DoesNotContain(app.Host.Lines.Skip(from), l => l.Contains("notification: ACTIVITY"));

        // Marking 503 unread makes the next fetch show it as an activity notification on the
        // desktop.
        Assert.True(await service.SetNotificationAsUnread(503));
        from = app.Host.Lines.Length;
        await service.GetNotificationsAsync();
        app.Host.WaitForLine(@"notification: ACTIVITY \| Task delegated", from);
        Assert.True(await service.SetNotificationAsRead(503));
        Assert.True(await service.SetNotificationAsRead(501));
        // The backend must now hold 501 as checked (1). The next line restores it for later tests.
        Assert.Equal(1, (int)(await app.BackendAsync(HttpMethod.Post, "api/notifications/fetch"))!["items"]!.AsArray().Single(n => (int)n!["id"]! == 501)!["checked"]!);
        await service.SetNotificationAsUnread(501);

        var refreshed = 0;
        app.Get<AppStateEventHelper>().OnNotificationRefreshNeeded += () => refreshed++;
        var schedule = app.Services.GetServices<JobSchedule>().Single(s => s.JobType == typeof(NotificationRefreshJob));
        // The job is run directly with a null context, and exactly one refresh event must follow.
        await ((IJob)app.Get<NotificationRefreshJob>()).Execute(null!);
        // In Quartz syntax this fires at second 0 of every minute of every day, in any year.
        Assert.Equal("0 * * * * ? *", schedule.CronExpression);
        Assert.Equal(1, refreshed);
    }

    [Fact]
    public async Task LongWorkingSessionGuardOpensItsWindowAfterTheLimit()
    {
        await app.LoginAsync();
        var (_, row) = await RunningTask(DateTime.Now.AddSeconds(-2));
        // 0.001 hours is 3.6 seconds. The task has already run two of them, so the limit passes
        // almost at once.
        using var guard = Create<LongWorkingSessionGuardService>(("LongWorkingSessionLimitHours", "0.001"));
        var from = app.Host.Lines.Length;

        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(true, true);

        var window = WaitForWindow("LongWorkingSessionGuard", from);
        Assert.Equal("WB-101 rev.2 | Frame drawing", guard.CurrentTaskTitle);
        Thread.Sleep(1000); // a person reads the prompt, then closes its window
        from = app.Host.Lines.Length;
        // Closing the window from the host, as a person would, must make the guard open it again.
        app.Host.Send($"close {window}");
        window = WaitForWindow("LongWorkingSessionGuard", from);
        // Stopping from the activity monitor with stopByUser false must record the inactivity
        // status checked below.
        app.Get<WorkingTimeService>().StopFromActivityMonitorWindow(stopByUser: false, isDelegation: false);
        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(false);
        guard.CloseGuardWindow();
        app.Host.WaitForLine($"window {window} closed", from);
        Assert.Equal((true, (int)FinishStatus.AutoFinishDueToUserInactivity), (Row(row).IsStopped, Row(row).FinishStatus));
    }

    [Fact]
    public async Task WorkWithoutTimeRegisterGuardOpensWhenSignedInWithoutARunningTask()
    {
        await app.LoginAsync();
        var guard = Create<WorkWithoutTimeRegisterGuardService>();
        var timerTime = typeof(WorkWithoutTimeRegisterGuardService).GetField("timerTime", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // Shortens the guard's private timerTime so the window opens during the test.
        timerTime.SetValue(guard, 300.0);
        var from = app.Host.Lines.Length;

        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(false, true);

        var window = WaitForWindow("WorkWithoutTimeRegisterGuard", from);
        // A huge timerTime keeps the guard from firing again before the cleanup below.
        timerTime.SetValue(guard, 1e9);
        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(true);
        guard.CloseGuardWindow();
        app.Host.WaitForLine($"window {window} closed", from);
        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(false);
    }

    /// <summary>The prompt before midnight for a task running since the given minutes before the last midnight
    /// (each test its own start: rows of one revision with one start are one entry to the program).</summary>
    private async Task<(MidnightContinuationGuardService Guard, int Row, string Window, int From)> MidnightPrompt(int minutesBeforeMidnight, int revision = 1011, int taskId = 101)
    {
        // The start lies the given minutes before today's midnight: 60 means 23:00 yesterday.
        var (task, row) = await RunningTask(DateTime.Today.AddMinutes(-minutesBeforeMidnight), revision, taskId);
        // A 1440-minute prompt setting is a full day, and 0 turns the auto-continue window off.
        var guard = Create<MidnightContinuationGuardService>(("MidnightGuardPromptMinutes", "1440"), ("MidnightGuardAutoContinueIfStartedWithinMinutes", "0"));
        var from = app.Host.Lines.Length;
        // The timer handler is called directly, with null sender and arguments, instead of waiting
        // for the timer.
        Call(guard, "PreMidnightTimer_Elapsed", null, null);
        var window = WaitForWindow("MidnightContinuationGuard", from);
        // The first window is the prompt, not the post-midnight summary.
        Assert.Equal((task.TaskNumberWithName, false), (guard.CurrentTaskTitle, guard.IsPostMidnightSummary));
        return (guard, row, window, from);
    }

    [Fact]
    public async Task MidnightGuard_DeclineStopsTheTaskNow()
    {
        await app.LoginAsync();
        var (guard, row, window, from) = await MidnightPrompt(60);
        var task = app.Get<TaskService>().GetAnyRunningTask();
        // The time counted before declining.
        var counted = task.TotalTimeAmount + task.CurrentTimeAmount;

        guard.DeclineContinuation();

        // Declining must add the current session to the total, so the total grows by at most five
        // seconds.
        Assert.InRange(task.TotalTimeAmount - counted, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        app.Host.WaitForLine($"window {window} closed", from);
        Assert.Equal((true, (int)FinishStatus.FinishByUser), (Row(row).IsStopped, Row(row).FinishStatus));
        // The stop lies after today's midnight: the task is stopped now, not at the end of
        // yesterday.
        Assert.True(Row(row).StopDate > DateTime.Today);
        Retire(guard);
    }

    [Fact]
    public async Task MidnightGuard_ConfirmedTaskContinuesFromMidnight()
    {
        await app.LoginAsync();
        var (guard, row, window, from) = await MidnightPrompt(70);

        guard.ConfirmContinuation();
        app.Host.WaitForLine($"window {window} closed", from);
        // Runs the midnight finalize step directly.
        Call(guard, "FinalizeAtMidnight", false);

        // The confirmed row is closed one second before today's midnight, i.e. 23:59:59 yesterday.
        Assert.Equal((true, (int)FinishStatus.FinishByUser, DateTime.Today.AddSeconds(-1)), (Row(row).IsStopped, Row(row).FinishStatus, Row(row).StopDate));
        Assert.False(guard.IsPostMidnightSummary);
        var midnight = $"{DateTime.Today:yyyy-MM-dd} 00:00:00";
        // The condition is synchronous, so it blocks on the fetch. It waits until the backend
        // holds an entry of revision 1011 that starts at 00:00:00 today.
        WaitUntil(() => app.BackendAsync(HttpMethod.Get, $"api/working_time/fetch?dateFrom={DateTime.Today:yyyy-MM-dd}&own=1").GetAwaiter().GetResult()!
            .AsArray().Any(e => (int)e!["revisionId"]! == 1011 && (string)e["startDateTime"] == midnight), because: "the continuation entry from midnight");
        Retire(guard);
        app.Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(false);
    }

    [Fact]
    public async Task MidnightGuard_ConfirmedTaskStoppedBeforeMidnightIsNotContinued()
    {
        await app.LoginAsync();
        var (guard, row, window, from) = await MidnightPrompt(90);
        guard.ConfirmContinuation();
        app.Host.WaitForLine($"window {window} closed", from);
        var task = app.Get<TaskService>().GetAnyRunningTask();
        var countedSeconds = (int)task.CurrentTimeAmount.TotalSeconds;
        task.IsRunning = false; // the Stop button, as TasksComponnet handles it
        // Stops the task with the seconds it had counted, as the Stop button does.
        app.Get<WorkingTimeService>().StopTask(countedSeconds, FinishStatus.FinishByUser);

        // Both midnight steps run again after the stop.
        Call(guard, "PreMidnightTimer_Elapsed", null, null);
        Call(guard, "FinalizeAtMidnight", false);

        Assert.Equal((true, (int)FinishStatus.FinishByUser), (Row(row).IsStopped, Row(row).FinishStatus));
        // No open row may have been created after the stopped one.
        Assert.DoesNotContain(WorkTimes(), w => w.Id > row && !w.IsStopped);
        Assert.Null(app.Get<TaskService>().GetAnyRunningTask());
        Retire(guard);
    }

    /// <summary>Signals the event an async flow holds in <see cref="Answered"/> once an HTTP call made on that flow has its answer.</summary>
    private sealed class HttpAnswers : EventListener
    {
        /// <summary>
        /// AsyncLocal flows into work started from the flow that set it, so only HTTP calls made
        /// from that flow find this event. Calls from other flows see null.
        /// </summary>
        public static readonly AsyncLocal<ManualResetEventSlim> Answered = new();

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Only the System.Net.Http source is enabled, at Informational level, which includes
            // its request start and stop events.
            if (source.Name == "System.Net.Http") EnableEvents(source, EventLevel.Informational);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (e.EventName == "RequestStop") Answered.Value?.Set();
        }
    }

    [Fact]
    public async Task MidnightGuard_ReverseSyncRequestedBeforeTheCloseWasPushedDoesNotUndoIt()
    {
        await app.LoginAsync();
        // Minutes 100 differ from the other midnight tests, so this start is also distinct.
        var (guard, row, window, from) = await MidnightPrompt(100, 1051, 105); // its own revision: one revision's continuations from one midnight are one entry
        guard.ConfirmContinuation();
        app.Host.WaitForLine($"window {window} closed", from);
        var service = app.Get<WorkingTimeService>();
        using var answers = new HttpAnswers();
        var fetched = new ManualResetEventSlim();
        Task staleSync;
        // Holds the service's private dbLock, taken by reflection. C# locks are reentrant, so
        // calls made below on this thread that take dbLock still run, while the sync on the other
        // thread blocks.
        lock (typeof(WorkingTimeService).GetField("dbLock", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(service)!)
        {
            // Its snapshot is taken while the entry is still open; applying it waits for the lock.
            staleSync = Task.Run(() => { HttpAnswers.Answered.Value = fetched; Call(service, "SyncWorkingTimesFromApi"); });
            // Waits up to 30 s until the sync's HTTP fetch has answered, so its data predates the
            // close.
            Assert.True(fetched.Wait(TimeSpan.FromSeconds(30)));
            // The close and the continuation are made and pushed while the stale sync still waits
            // for the lock.
            Call(guard, "FinalizeAtMidnight", false);
            Call(service, "BackgroundTimeSynchronizer", null, null); // pushes the close and the continuation
        }
        // The stale sync applies its older data only now. The asserts check it changed neither the
        // close nor the midnight start.
        await staleSync;

        Assert.Equal((true, (int)FinishStatus.FinishByUser, DateTime.Today.AddSeconds(-1)), (Row(row).IsStopped, Row(row).FinishStatus, Row(row).StopDate));
        Assert.Equal(DateTime.Today, WorkTimes().Single(w => w.RevId == 1051 && !w.IsStopped).StartDate);
        Retire(guard);
        service.StopTask(0, FinishStatus.FinishByUser, synchronized: true);
        app.Get<AppStateEventHelper>().SetIsWorkTimeCountingState(false);
    }

    [Fact]
    public async Task MidnightGuard_UnansweredPromptClosesTheDayAndShowsTheSummary()
    {
        await app.LoginAsync();
        var (guard, row, prompt, from) = await MidnightPrompt(80);

        Call(guard, "FinalizeAtMidnight", false);

        app.Host.WaitForLine($"window {prompt} closed", from);
        // The negative lookahead skips the prompt's id. For prompt 1, "(?!1\b)" rejects window 1
        // but still accepts 12, so only a new window for the same page matches.
        var summary = app.Host.WaitForLine($@"window (?!{prompt}\b)(\d+) opened: \S+/MidnightContinuationGuard$", from).Groups[1].Value;
        // Without an answer, the row is closed at 23:59:59 yesterday with the inactivity status.
        Assert.Equal((true, (int)FinishStatus.AutoFinishDueToUserInactivity, DateTime.Today.AddSeconds(-1)), (Row(row).IsStopped, Row(row).FinishStatus, Row(row).StopDate));
        Assert.Equal((true, DateTime.Today.AddDays(1).AddSeconds(-1)), (guard.IsPostMidnightSummary, guard.CurrentTaskStopDate));
        Assert.DoesNotContain(WorkTimes(), w => w.Id > row && !w.IsStopped);
        app.Host.WaitForLine($@"event browserWindowFocus \[{summary}\]", from);
        guard.CloseGuardWindow();
        app.Host.WaitForLine($"window {summary} closed", from);
        Retire(guard);
    }

    [Theory]
    [InlineData(-40, FinishStatus.AutoFinishDueToHibernation, "Guard.HibernationDetected")]
    [InlineData(-600, FinishStatus.AutoFinishDueToClocksDifferences, "Guard.SystemClockChanged")]
    public async Task HibernationGuardStopsTheTaskAtTheLastGoodTime(int wallSeconds, FinishStatus status, string reason)
    {
        await app.LoginAsync();
        // The task starts twenty minutes back, shifted further by the wall-clock jump.
        var (_, row) = await RunningTask(DateTime.Now.AddMinutes(-20).AddSeconds(wallSeconds));
        using var guard = Create<HibernationGuardService>();
        // The checkpoint pairs a wall time moved by wallSeconds with the current tick count. At
        // evaluation the wall clock seems to have advanced 40 s (or 600 s) while
        // Environment.TickCount64 has barely moved. This drives the hibernation case and the
        // clock-change case.
        var lastGood = DateTime.UtcNow.AddSeconds(wallSeconds);
        typeof(HibernationGuardService).GetField("_lastCheckpoint", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(guard, new ClockCheckpoint(lastGood, Environment.TickCount64));
        var from = app.Host.Lines.Length;

        // Evaluates a fresh capture against the seeded checkpoint, with false as the last
        // argument.
        Call(guard, "EvaluateCheckpoint", ClockCheckpoint.Capture(), false);

        var window = WaitForWindow("HibernationGuard", from);
        // The row is closed at the last good time, compared in local time to the second, with the
        // status the case expects.
        Assert.Equal((true, (int)status, lastGood.ToLocalTime().ToString("T")), (Row(row).IsStopped, Row(row).FinishStatus, Row(row).StopDate.ToString("T")));
        Assert.Equal((reason, true), (guard.Reason, guard.HasWorkTimeFinished));
        guard.CloseGuardWindow();
        app.Host.WaitForLine($"window {window} closed", from);
    }

    [Fact]
    public async Task MissingTaskMessageShowsTheTaskThatIsNoLongerAvailable()
    {
        await app.LoginAsync();
        var (task, _) = await RunningTask(DateTime.Now.AddMinutes(-4));
        var service = app.Get<MissingTaskMessageService>();
        var from = app.Host.Lines.Length;

        service.ShowMessage(task);

        var window = WaitForWindow("MissingTaskMessage", from);
        // The message must show the task's number and name and its start date.
        Assert.Equal((task.TaskNumberWithName, task.startDate), (service.CurrentTaskTitle, (DateTime?)service.CurrentTaskStartDate));
        service.CloseGuardWindow();
        app.Host.WaitForLine($"window {window} closed", from);
        app.Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
    }

    [Fact]
    public async Task MidnightJobWatchdogClosesAForgottenTaskAtTheEndOfYesterday()
    {
        await app.LoginAsync();
        // The task has run since 22:00 yesterday.
        var (_, row) = await RunningTask(DateTime.Today.AddHours(-2));
        var dayChanged = 0;
        app.Get<AppStateEventHelper>().OnDayChanged += () => dayChanged++;

        await ((IJob)app.Get<MidnigthWorkTimeSchitchService>()).Execute(null!);

        // The job must raise the day-changed event exactly once.
        Assert.Equal(1, dayChanged);
        // The close of the row is asserted only after 00:05; within the first five minutes of the
        // day, only the event is checked.
        if (DateTime.Now.TimeOfDay > TimeSpan.FromMinutes(5))
        {
            // The forgotten task is closed at 23:59:59 yesterday, with the after-restart status.
            Assert.Equal((true, (int)FinishStatus.AutoFinishAfterSystemRestart, DateTime.Today.AddSeconds(-1)), (Row(row).IsStopped, Row(row).FinishStatus, Row(row).StopDate));
        }
        app.Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
    }

    [Fact]
    public async Task UpdateProvider_ObsoleteVersionMessageLogsOutOnLinuxToo()
    {
        await app.LoginAsync();

        app.Get<UpdateProvider>().LogOutAndCloseWindow();

        Assert.False(app.Get<AppStateEventHelper>().IsUserLogin);
    }

    [Fact]
    public async Task MainScreenComponents_TakeAnEarlyBackendEventAndReleaseTheirHandlersWhenDisposed()
    {
        await app.LoginAsync();
        var events = app.Get<AppStateEventHelper>();
        // Counts the handlers of five private event fields by reflection; an event with no
        // handlers counts as 0.
        int Handlers() => new[] { "OnWorkTimeChanged", "OnDayChanged", "OnNotificationCountChanged", "OnWorkTimeCountingChangedOnBackend", "OnIsUserAvatarDownloaded" }
            .Sum(name => (typeof(AppStateEventHelper).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(events) as Delegate)?.GetInvocationList().Length ?? 0);
        var before = Handlers();
        // A scope gives the rendered components their own scoped services, which are disposed
        // along with it.
        using var scope = app.Services.CreateScope();
        await using (var renderer = new HtmlRenderer(scope.ServiceProvider, app.Get<ILoggerFactory>()))
        {
            // BeginRenderingComponent returns at once, and its QuiescenceTask completes when the
            // component and its async start-up have finished rendering.
            var tasks = await renderer.Dispatcher.InvokeAsync(() => renderer.BeginRenderingComponent<TasksComponnet>());
            // The backend's event during the task list's start-up delay, before the list is loaded.
            events.NotifyOnWorkTimeCountingChangedOnBackend();
            await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<WorkingTimePeriodicReportComponent>());
            await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<Header>());
            await tasks.QuiescenceTask;
            // While rendered, the three components together hold seven more handlers on these
            // events.
            Assert.Equal(before + 7, Handlers());
        }

        // Disposing the renderer disposes the components, which must remove every handler they
        // added.
        Assert.Equal(before, Handlers());
    }

    [Fact]
    public async Task ProfileIsSyncedOnLoginAndItsLocaleKept()
    {
        await app.LoginAsync("piotr@rennetia.local", "piotr123");
        var store = app.Get<LocalStoreSQLiteProvider>();
        // The locale comes from the backend profile, and WaitUntil polls until the stored login
        // result carries it.
        WaitUntil(() => store.LoginResult?.locale == "pl", because: "piotr's locale");
        var profile = await app.Get<UserProfileService>().GetUserProfileAsync();
        // The backend builds the avatar address from the user id, here 2.
        Assert.EndsWith("/avatars/2.png", profile.AvatarUri);

        await app.LoginAsync();
        WaitUntil(() => store.LoginResult?.locale == "en", because: "anna's locale");
        // Refreshing from the backend after the second login must give the default user's avatar,
        // id 1.
        Assert.EndsWith("/avatars/1.png", (await app.Get<UserProfileService>().RefreshUserProfileFromApiAsync()).AvatarUri);
    }
}
