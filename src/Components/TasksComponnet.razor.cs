/*
 * Shows the user's work tasks, with a header for the task now being timed, a search box, three
 * filters (all, pinned, registered today) and a clickable list that can start, stop and pin tasks.
 * OnInitializedAsync subscribes to app-wide events, loads the list through TaskService and starts
 * two timers: one re-renders every second so elapsed time advances, and one reloads the list every
 * four minutes. RefreshTasksList, StartTaskProcedure and StopTaskProcedure change taskList and
 * report the counting state back through AppStateEventHelper. GetFilteredTasks derives what is
 * shown from taskList, selectedFilter, Filter and the set of task ids registered today. Dispose
 * stops the timers and removes the handlers registered at start.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;
using TimeTracking.Components.Subcomponents;
using ElectronNET.API;

namespace TimeTracking.Components;

public class TasksComponnet : ComponentBase, IDisposable
{
    [Inject] private IConfiguration configuration { get; set; } = null!;
    [Inject] private LocalizationService localizationService { get; set; } = null!;
    [Inject] private MissingTaskMessageService missingTaskMessageService { get; set; } = null!;
    [Inject] private AppStateEventHelper appStateEventHelper { get; set; } = null!;
    [Inject] private WorkingTimePeriodicReportService workingTimePeriodicReportService { get; set; } = null!;
    [Inject] private WorkingTimeService workingTimeService { get; set; } = null!;
    [Inject] private ILogger<TasksComponnet> Logger { get; set; } = null!;
    [Inject] private TaskService taskService { get; set; } = null!;

    /// <summary>
    /// Stays null until the first load in OnInitializedAsync finishes, so every reader uses
    /// null-conditional access or a null check.
    /// </summary>
    private List<WorkingTask> taskList = null!;
    private string Filter { get; set; }
    private ToolTipDTO tooltipText { get; set; } = new ToolTipDTO();
    private string taskListClassName { get; set; } = "task-list";
    private string tooltipClassName { get; set; } = "tooltip-absolute";
    private string refreshButtonClassName { get; set; } = "refresh-btn";
    private string selectedFilter = "all";
    /// <summary>
    /// The handlers are kept in fields so that Dispose can unsubscribe the same delegate instances
    /// that OnInitializedAsync attached.
    /// </summary>
    private Action onNotificationCountChanged, onWorkTimeCountingChangedOnBackend, onDayChanged;
    /// <summary>
    /// Task ids that have registered time today, used by the "today" filter; replaced as a whole
    /// set by ReloadTodayTaskIdsAsync.
    /// </summary>
    private HashSet<int> registeredTodayTaskIds = new();
    private Timer? currentTaskTimer;
    private Timer? refreshTaskListTimer;
    /// <summary>
    /// The day on which registeredTodayTaskIds was loaded; GetFilteredTasks compares it with
    /// DateTime.Today to notice a day change.
    /// </summary>
    private DateTime registeredDate = DateTime.Today;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The header block appears only while some task has IsRunning set, and that task is left
        // out of the list below.
        var runningTask = taskList?.FirstOrDefault(t => t.IsRunning);
        if (runningTask != null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "app-main-current-task-container");
            __builder.AddMarkupContent(2, "<span class=\"status-icon\"></span>\r\n        ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "top-container");
            __builder.AddMarkupContent(5, "<span>Trwa rejestracja</span>\r\n            ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "timer");
            __builder.OpenElement(8, "strong");
            // Hours come from TotalHours cast to int, so they can pass 24: an elapsed time of 1
            // day 2 h 5 min 3 s shows as "26:05:03".
            __builder.AddContent(9, $"{(int)runningTask.CurrentTimeAmount.TotalHours:00}:{runningTask.CurrentTimeAmount.Minutes:00}:{runningTask.CurrentTimeAmount.Seconds:00}");
            __builder.CloseElement();
            __builder.OpenElement(10, "button");
            __builder.AddAttribute(11, "class", "btn");
            // The lambda captures runningTask from this render, so the button stops the task that
            // was running when it was drawn.
            __builder.AddAttribute(12, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => StopTaskProcedure(runningTask.TaskId)));
            __builder.AddMarkupContent(13, "■ Stop");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(14, "\r\n        ");
            __builder.OpenElement(15, "div");
            __builder.AddAttribute(16, "class", "middle-container");
            __builder.AddAttribute(17, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenTaskInBrowser(runningTask)));
            __builder.AddAttribute(18, "style", "cursor: pointer;");
            __builder.AddContent(19, runningTask.TaskName);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n        ");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "bottom-container");
            __builder.AddContent(23, runningTask.TaskNumberWithRevision);
            __builder.AddContent(24, " ");
            __builder.OpenElement(25, "span");
            __builder.AddAttribute(26, "class", "colorful-badge static");
            __builder.AddContent(27, runningTask.ProjectOrParentProjectName);
            __builder.CloseElement();
            __builder.AddContent(28, "  start: ");
            __builder.OpenElement(29, "strong");
            // GetStartDateForTimeCounting may return null, and in that case nothing is shown after
            // the label.
            __builder.AddContent(30, runningTask.GetStartDateForTimeCounting()?.ToString("HH:mm"));
            __builder.CloseElement();
            __builder.AddMarkupContent(31, " · na zadaniu: ");
            __builder.OpenElement(32, "strong");
            __builder.AddContent(33, runningTask.TotalTimeAmountString);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "app-main-search-task-container");
        __builder.OpenElement(36, "div");
        __builder.AddAttribute(37, "class", "search-and-refresh-bar");
        __builder.OpenElement(38, "div");
        __builder.AddAttribute(39, "class", "search-box");
        __builder.AddMarkupContent(40, "<div class=\"icon\"><svg viewBox=\"0 0 45 45\" version=\"1.1\"><g transform=\"matrix(1.90404,0,0,1.90404,-11.4243,-11.4243)\"><path d=\"M10.778,10.834C11.647,9.878 13.214,9.414 14.737,9.496C15.988,9.563 17.209,9.999 17.99,10.834C18.19,11.399 18.07,11.774 17.421,11.834C15.006,10.286 13.996,10.23 11.602,11.753C10.792,11.827 10.561,11.489 10.778,10.834ZM19.427,21.427C18.037,22.417 16.337,23 14.5,23C9.806,23 6,19.194 6,14.5C6,9.806 9.806,6 14.5,6C19.194,6 23,9.806 23,14.5C23,16.337 22.417,18.037 21.427,19.427C20.856,19.88 21.186,20.117 22.261,20.177L29.306,26.516C29.581,27.776 29.26,28.329 28.715,28.874L28.691,28.898C28.147,29.442 27.368,29.803 26.105,29.273L20.026,22.13C19.991,21.317 19.807,21.031 19.427,21.427ZM14.5,21C18.09,21 21,18.09 21,14.5C21,10.91 18.09,8 14.5,8C10.91,8 8,10.91 8,14.5C8,18.09 10.91,21 14.5,21Z\"></path></g></svg></div>\r\n        ");
        __builder.OpenElement(41, "input");
        // The input is bound both ways: oninput writes Filter on each keystroke, and onchange
        // calls FilterTasks to force a re-render when the field is committed.
        __builder.AddAttribute(42, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, FilterTasks));
        __builder.AddAttribute(43, "type", "text");
        __builder.AddAttribute(44, "placeholder", localizationService["Tasks.SearchPlaceholder"]);
        __builder.AddAttribute(45, "name", "search");
        __builder.AddAttribute(46, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(Filter));
        __builder.AddAttribute(47, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => Filter = __value, Filter));
        __builder.SetUpdatesAttributeName("value");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n    ");
        __builder.OpenElement(49, "div");
        __builder.AddAttribute(50, "class", "refresh-box");
        __builder.OpenElement(51, "button");
        __builder.AddAttribute(52, "class", refreshButtonClassName);
        __builder.AddAttribute(53, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RefreshTasksList));
        __builder.AddMarkupContent(54, "<svg viewBox=\"0 0 128 128\"><g><path d=\"M18.233,81.666l-0.016,0.003c0.006,0.012,0.01,0.022,0.016,0.036c0.008,0.101,0.026,0.195,0.04,0.293   c0.002,0.017,0,0.029,0.002,0.045l3.929,25.514c0.476,3.098,3.374,5.221,6.47,4.743c3.098-0.476,5.222-3.372,4.746-6.471   l-0.611-3.965c0.712,0.587,1.43,1.169,2.175,1.714c10.106,7.42,23.111,10.987,36.486,8.926c13.372-2.056,24.702-9.37,32.109-19.487   c3.662-4.988,6.353-10.695,7.922-16.793l-15.479-4.262c-1.044,4.191-2.882,8.109-5.405,11.552   c-5.012,6.824-12.566,11.713-21.593,13.105c-9.027,1.388-17.705-1.002-24.536-6.004c-0.841-0.616-1.645-1.282-2.424-1.976   l4.488,0.435c2.872,0.276,5.445-2.025,5.748-5.144c0.3-3.12-1.783-5.873-4.655-6.15l-23.659-2.291   c-2.568-0.248-4.884,1.572-5.564,4.188c-0.05,0.185-0.076,0.374-0.109,0.565c-0.021,0.132-0.061,0.255-0.074,0.39   c-0.004,0.041,0.002,0.077-0.001,0.114c-0.013,0.174-0.004,0.351-0.002,0.528C18.235,81.406,18.224,81.539,18.233,81.666z\"></path>\r\n                    <path d=\"M109.767,46.334l0.015-0.002c-0.006-0.013-0.01-0.024-0.016-0.037c-0.008-0.1-0.027-0.195-0.04-0.293   c-0.002-0.015,0-0.029-0.002-0.044l-3.928-25.513c-0.477-3.097-3.373-5.221-6.472-4.744c-3.097,0.477-5.221,3.373-4.744,6.47   l0.612,3.967c-0.715-0.587-1.433-1.169-2.177-1.715c-10.106-7.419-23.112-10.989-36.484-8.926   c-13.374,2.055-24.703,9.371-32.109,19.487c-3.664,4.989-6.355,10.696-7.922,16.794l15.479,4.26   c1.042-4.19,2.882-8.108,5.403-11.551c5.012-6.824,12.569-11.712,21.595-13.105c9.027-1.386,17.703,1.002,24.536,6.002   c0.841,0.618,1.645,1.284,2.423,1.976l-4.487-0.434c-2.872-0.278-5.445,2.026-5.747,5.144c-0.303,3.119,1.782,5.873,4.653,6.15   l23.659,2.291c2.568,0.248,4.884-1.572,5.564-4.188c0.05-0.184,0.076-0.374,0.107-0.565c0.022-0.132,0.063-0.255,0.075-0.391   c0.006-0.038-0.003-0.075,0-0.112c0.014-0.175,0.007-0.353,0.003-0.53C109.764,46.595,109.774,46.462,109.767,46.334z\"></path></g></svg>");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(55, "\r\n");
        __builder.OpenElement(56, "div");
        __builder.AddAttribute(57, "class", "app-main-filters-container");
        __builder.OpenElement(58, "div");
        __builder.AddAttribute(59, "class", "buttons-container");
        __builder.OpenElement(60, "button");
        // The class of each filter button gets "active" when selectedFilter equals its key;
        // ShowAll, ShowPinned and ShowToday set that key.
        __builder.AddAttribute(61, "class", "btn " + (selectedFilter == "all" ? "active" : ""));
        __builder.AddAttribute(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAll));
        __builder.AddContent(63, "Wszystkie");
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n        ");
        __builder.OpenElement(65, "button");
        __builder.AddAttribute(66, "class", "btn " + (selectedFilter == "pinned" ? "active" : ""));
        __builder.AddAttribute(67, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowPinned));
        __builder.AddMarkupContent(68, "Przypięte ");
        // The badge appears only when at least one pinned task is not running, because
        // GetPinnedCount skips the running task.
        if (GetPinnedCount() > 0)
        {
            __builder.OpenElement(69, "span");
            __builder.AddAttribute(70, "class", "badge");
            __builder.AddContent(71, GetPinnedCount());
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\r\n        ");
        __builder.OpenElement(73, "button");
        __builder.AddAttribute(74, "class", "btn " + (selectedFilter == "today" ? "active" : ""));
        __builder.AddAttribute(75, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowToday));
        __builder.AddContent(76, "Dzisiaj rejestrowane");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(77, "\r\n    ");
        __builder.OpenElement(78, "span");
        // The count leaves out the running task so that it matches the number of list items
        // rendered further down.
        __builder.AddContent(79, GetFilteredTasks().Count(t => !t.IsRunning));
        __builder.AddMarkupContent(80, " zadań do wyboru");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(81, "\r\n\r\n");
        __builder.OpenElement(82, "div");
        __builder.AddAttribute(83, "class", tooltipClassName);
        __builder.OpenElement(84, "span");
        __builder.AddAttribute(85, "class", "tooltip-text");
        __builder.OpenElement(86, "p");
        __builder.AddContent(87, tooltipText.ProjectCode);
        __builder.CloseElement();
        __builder.OpenElement(88, "p");
        __builder.AddContent(89, tooltipText.TaskName);
        __builder.CloseElement();
        __builder.OpenElement(90, "p");
        __builder.AddContent(91, tooltipText.RevisionNumber);
        __builder.CloseElement();
        __builder.OpenElement(92, "p");
        __builder.AddContent(93, tooltipText.SubTask);
        __builder.CloseElement();
        __builder.OpenElement(94, "p");
        __builder.AddContent(95, tooltipText.Category);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(96, "\r\n");
        __builder.OpenElement(97, "div");
        __builder.AddAttribute(98, "class", "app-main-middle-container " + taskListClassName);
        __builder.OpenElement(99, "ul");
        // Each non-running task becomes a TaskComponent; its callbacks carry a task id, or a
        // tooltip DTO, back to the handlers of this component.
        foreach (var task in GetFilteredTasks().Where(t => !t.IsRunning))
        {
            __builder.OpenComponent<TimeTracking.Components.Subcomponents.TaskComponent>(100);
            __builder.AddComponentParameter(101, "task", task);
            __builder.AddComponentParameter(102, "IsPinned", task.IsPinned);
            __builder.AddComponentParameter(103, "TogglePin", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, TogglePin));
            __builder.AddComponentParameter(104, "StartPressed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, StartTaskProcedure));
            __builder.AddComponentParameter(105, "StopPressed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int>(this, StopTaskProcedure));
            __builder.AddComponentParameter(106, "TurnOnTooltip", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<TimeTracking.Model.ToolTipDTO>(this, TurnOnTooltip));
            __builder.AddComponentParameter(107, "TurnOffTooltip", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, TurnOffTooltip));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }
    protected override async Task OnInitializedAsync()
    {
        // When notifications appear or disappear, the list switches between normal and
        // "full-height" styling; InvokeAsync is needed because the event may fire off the
        // renderer's thread.
        appStateEventHelper.OnNotificationCountChanged += onNotificationCountChanged = async () =>
        {
            taskListClassName = appStateEventHelper.IsAnyNotification ? "task-list" : "task-list full-height";
            await InvokeAsync(() => StateHasChanged());
        };

        // When the backend changes time counting, the list is reloaded first, and only then are
        // listeners notified and the counting flag recomputed from the fresh list.
        appStateEventHelper.OnWorkTimeCountingChangedOnBackend += onWorkTimeCountingChangedOnBackend = async () =>
        {
            Console.WriteLine("OnWorkTimeCountingChangedOnBackend");
            await RefreshTasksList();

            appStateEventHelper.NotifyOnWorkTimeChanged();
            appStateEventHelper.SetIsWorkTimeCountingState(taskList.Any(t => t.IsRunning));

        };

        // After a day change the ids registered today are reloaded so that the "today" filter does
        // not keep the previous day's tasks.
        appStateEventHelper.OnDayChanged += onDayChanged = async () =>
        {
            await ReloadTodayTaskIdsAsync();
            await InvokeAsync(StateHasChanged);
        };

        await base.OnInitializedAsync();

        // The loading look is shown before the fetch, and the one-second delay keeps it visible
        // before the data arrives.
        refreshButtonClassName = "refresh-btn loading";
        appStateEventHelper.SetTaskListLoading(true);
        await InvokeAsync(() => StateHasChanged());
        await Task.Delay(1000);

        taskList = await taskService.GetTasksAsync();
        // The today set is loaded together with the list so that the "today" filter is correct on
        // first render.
        await ReloadTodayTaskIdsAsync();

        // If a task is already running at start-up, it is synced through a fire-and-forget
        // Task.Run so that initialisation does not wait, and the counting state is published at
        // once.
        if (taskList?.Any(t => t.IsRunning) == true)
        {
            _ = Task.Run(() => workingTimeService.SyncRunningTaskWithWB(taskList.Where(t => t.IsRunning).ToList()));

            appStateEventHelper.SetIsWorkTimeCountingState(true);
            appStateEventHelper.NotifyOnWorkTimeChanged();
        }

        refreshButtonClassName = "refresh-btn";
        appStateEventHelper.SetTaskListLoading(false);

        await FilterTasks();

        // Starts after one second and repeats every 1000 ms, re-rendering only so that the running
        // task's timer text moves on.
        currentTaskTimer = new Timer(_ =>
        {
            _ = InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);

        // A due time of 0 makes the first periodic refresh start right away, after which it
        // repeats every 240000 ms, which is four minutes.
        refreshTaskListTimer = new Timer(_ =>
        {
            _ = InvokeAsync(async () => await RefreshTasksList());
        }, null, 0, 240000);
    }
    public void Dispose()
    {
        // Clears the shared loading flag so that it does not stay set if the component goes away
        // during a refresh.
        appStateEventHelper.SetTaskListLoading(false);
        // Zwalniamy timer, jeżeli komponent zostaje usunięty
        currentTaskTimer?.Dispose();
        refreshTaskListTimer?.Dispose();
        appStateEventHelper.OnNotificationCountChanged -= onNotificationCountChanged;
        appStateEventHelper.OnWorkTimeCountingChangedOnBackend -= onWorkTimeCountingChangedOnBackend;
        appStateEventHelper.OnDayChanged -= onDayChanged;
    }

    /// <summary>
    /// Holds no filtering of its own: filtering happens in GetFilteredTasks during render, so this
    /// only asks for a new render.
    /// </summary>
    private async Task FilterTasks()
    {
        await InvokeAsync(() => StateHasChanged());
    }

    /// <summary>
    /// Reloads the list from TaskService, keeps the running task consistent with
    /// WorkingTimeService, refreshes the today ids and statistics, and then restores the normal
    /// styling.
    /// </summary>
    protected async Task RefreshTasksList()
    {

        refreshButtonClassName = "refresh-btn loading";
        taskListClassName += " loading";
        appStateEventHelper.SetTaskListLoading(true);
        await InvokeAsync(() => StateHasChanged());

        var newTaskList = await taskService.GetTasksAsync();

        // The running task is taken from the old list before it is replaced, so it can still be
        // compared with the new one.
        var runningTask = taskList?.FirstOrDefault(t => t.IsRunning);

        // Sync runs when either the old list or the new one has a running task, which also covers
        // the case where running stopped on the other side.
        if (runningTask != null || newTaskList?.Any(t => t.IsRunning) == true)
        {
            workingTimeService.SyncRunningTaskWithWB(newTaskList.Where(t => t.IsRunning).ToList());
        }

        taskList = newTaskList;

        // If the running task is missing from the new list but WorkingTimeService still has a
        // current working time, the old entry is added back; taskList and newTaskList are the same
        // List object here, so taskList gets it too. If it is missing and no working time exists,
        // the user is shown the missing-task message instead.
        if (runningTask != null && newTaskList != null && !newTaskList.Any(t => t.RevisionId == runningTask.RevisionId) && workingTimeService.GetCurrentWorkingTime() != null)
        {
            newTaskList.Add(runningTask);
        }
        else if (runningTask != null && newTaskList?.Any(t => t.RevisionId == runningTask.RevisionId) == false)
            missingTaskMessageService.ShowMessage(runningTask);

        await ReloadTodayTaskIdsAsync();

        // Counting counts as active if any listed task runs or if the service still has a current
        // working time, even one with no matching entry in the list.
        appStateEventHelper.SetIsWorkTimeCountingState(taskList.Any(t => t.IsRunning) || workingTimeService.GetCurrentWorkingTime() != null);

        await workingTimePeriodicReportService.RefreshWhenAllStatisticsZeroAsync();
        Task.Delay(750).Wait();

        refreshButtonClassName = "refresh-btn";
        // Recomputes the class from the notification state, which also drops the " loading" suffix
        // added at the start.
        taskListClassName = appStateEventHelper.IsAnyNotification ? "task-list" : "task-list full-height";
        appStateEventHelper.SetTaskListLoading(false);

        await FilterTasks();
    }

    /// <summary>
    /// Counts pinned tasks other than the running one; it is 0 before the list loads.
    /// </summary>
    private int GetPinnedCount()
        => taskList?.Count(t => t.IsPinned && !t.IsRunning) ?? 0;

    /// <summary>
    /// Builds the visible sequence: first it applies the selected filter, then the search text, and
    /// it orders running tasks first because true sorts above false when descending.
    /// </summary>
    private IOrderedEnumerable<WorkingTask> GetFilteredTasks()
    {
        // If the date moved past registeredDate, the stale ids are cleared at once, so "today"
        // shows nothing until a reload scheduled through InvokeAsync fills the set and re-renders.
        if (registeredDate != DateTime.Today)
        {
            registeredTodayTaskIds.Clear();
            registeredDate = DateTime.Today;
            InvokeAsync(async () =>
            {
                await ReloadTodayTaskIdsAsync();
                StateHasChanged();
            });
        }

        // An empty ordered sequence is returned so that the return type stays IOrderedEnumerable
        // when the list is not loaded yet.
        if (taskList == null)
            return new List<WorkingTask>().OrderByDescending(t => t.IsRunning);

        // Any value other than "pinned" or "today" keeps every task, so "all" and unknown keys
        // behave alike.
        var baseList = taskList.Where(t => selectedFilter switch
        {
            "pinned" => t.IsPinned,
            "today" => registeredTodayTaskIds.Contains(t.TaskId),
            _ => true
        }).ToList();

        if (string.IsNullOrWhiteSpace(Filter))
            return baseList.OrderByDescending(t => t.IsRunning);

        // The text checks lower-case both sides with the invariant culture, so Filter "ABC"
        // matches ProjectCode "xAbCx"; a null ParentDrawName counts as no match. The Or extension
        // turns these predicates into the single predicate that FindAll uses.
        var searchPredicate = new List<Predicate<WorkingTask>>
        {
            o => o.IsRunning,
            o => o.ProjectCode.ToLower(CultureInfo.InvariantCulture).Contains(Filter.ToLower(CultureInfo.InvariantCulture)),
            o => o.TaskName.ToLower(CultureInfo.InvariantCulture).Contains(Filter.ToLower(CultureInfo.InvariantCulture)),
            o => o.TaskNumber.ToLower(CultureInfo.InvariantCulture).Contains(Filter.ToLower(CultureInfo.InvariantCulture)),
            o => o.ParentDrawName?.ToLower(CultureInfo.InvariantCulture).Contains(Filter.ToLower(CultureInfo.InvariantCulture)) ?? false
        }.Or();

        return baseList.FindAll(searchPredicate).OrderByDescending(t => t.IsRunning);
    }

    /// <summary>
    /// The new pin state is applied locally only after the service reports success, and to every
    /// entry sharing the TaskId, which covers several revisions of one task. On an exception the
    /// error is logged and the local state is left unchanged.
    /// </summary>
    private async Task TogglePin(int taskId)
    {
        var task = taskList?.FirstOrDefault(t => t.TaskId == taskId);
        if (task is null) return;
        try
        {
            var newState = !task.IsPinned;
            var success = await taskService.SetTaskPinnedAsync(taskId, newState);
            if (success)
            {
                foreach (var revision in taskList.Where(t => t.TaskId == taskId))
                    revision.IsPinned = newState;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Could not save pin for task {TaskId}", taskId);
        }
    }

    /// <summary>
    /// No explicit re-render is needed, because the EventCallback that calls these re-renders this
    /// component afterwards.
    /// </summary>
    private void ShowAll() => selectedFilter = "all";
    private void ShowPinned() => selectedFilter = "pinned";
    /// <summary>
    /// The ids are reloaded before the filter switches, so the first "today" render uses fresh
    /// data.
    /// </summary>
    private async Task ShowToday()
    {
        await ReloadTodayTaskIdsAsync();
        selectedFilter = "today";
    }

    private async Task ReloadTodayTaskIdsAsync()
    {
        registeredTodayTaskIds = await taskService.GetTodayRegisteredTaskIdsAsync();
        // Stamping the date here keeps GetFilteredTasks from starting another reload on the same
        // day.
        registeredDate = DateTime.Today;
    }

    /// <summary>
    /// Stores the DTO sent by the hovered TaskComponent and shows it by adding the "active" class.
    /// </summary>
    protected async void TurnOnTooltip(ToolTipDTO text)
    {
        tooltipText = text;
        tooltipClassName = "tooltip-absolute active";
        await InvokeAsync(() => StateHasChanged());
    }

    protected async void TurnOffTooltip()
    {
        // Resets to an empty DTO so that the hidden tooltip no longer holds the last task's text.
        tooltipText = new ToolTipDTO();
        tooltipClassName = "tooltip-absolute";
        await InvokeAsync(() => StateHasChanged());
    }

    protected async void StopTaskProcedure(int startedId)
    {
        // find the task to stop
        var started = taskList.First(t => t.TaskId == startedId);
        // Elapsed seconds are read before IsRunning is cleared, and they are passed on to
        // StopTask.
        var countedSeconds = (int)started.CurrentTimeAmount.TotalSeconds;

        // stop it
        started.IsRunning = false;

        workingTimeService.StopTask(countedSeconds, FinishStatus.FinishByUser, false, false);

        // refresh the task list locally
        taskList = await taskService.GetLocalTasksAsync();
        await InvokeAsync(() => StateHasChanged());

        await ReloadTodayTaskIdsAsync();

        appStateEventHelper.SetIsWorkTimeCountingState(false);

        await InvokeAsync(() => StateHasChanged());
    }

    protected async void StartTaskProcedure(int startedId)
    {
        // find the task to start
        var started = taskList.First(t => t.TaskId == startedId);
        int countedSeconds = 0;

        // find the task that is to be stopped
        var runningTasks = taskList.Where(t => t.IsRunning);

        foreach (var task in runningTasks)
        {
            // stop it
            task.IsRunning = false;

            countedSeconds = (int)task.CurrentTimeAmount.TotalSeconds;
        }

        // set the task to force data update		
        started.IsRunning = true;

        // start it
        workingTimeService.StartAndStopTask(started, countedSeconds, false);

        await ReloadTodayTaskIdsAsync();

        // Sets the counting state to true; the second argument is passed as true.
        appStateEventHelper.SetIsWorkTimeCountingState(true, true);

        await InvokeAsync(() => StateHasChanged());
    }
    /// <summary>
    /// Opens the task in the system browser through the Electron shell by appending the task's Url
    /// to the "rennetiaApiUri" setting. Nothing happens if either value is empty or if task is
    /// null.
    /// </summary>
    private async Task OpenTaskInBrowser(WorkingTask? task)
    {
        string url = configuration.GetValue<string>("rennetiaApiUri");

        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(task?.Url))
        {
            return;
        }
        url += task?.Url;

        await Electron.Shell.OpenExternalAsync(url);
    }
}
