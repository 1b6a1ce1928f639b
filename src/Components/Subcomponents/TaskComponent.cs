/*
 * Renders one working task as a list item showing its number, an optional subtask or ticket badge,
 * its name, project, priority and total time, plus a pin button and a start/stop button. Clicks
 * and mouse movement go back to the parent through EventCallback parameters, each carrying the
 * task's id or, for the tooltip, a ToolTipDTO built from localized labels and the task's fields.
 * The component holds no state of its own, so the pin and running state it shows are whatever the
 * parent passes in task and IsPinned.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components.Subcomponents
{
    public class TaskComponent : ComponentBase
    {
        [Inject]
        private LocalizationService localizationService { get; set; } = null!;

        [Parameter]
        public WorkingTask task { get; set; } = null!;

        [Parameter]
        public bool IsPinned { get; set; }

        [Parameter]
        public EventCallback<int> TogglePin { get; set; }

        [Parameter]
        public EventCallback<int> StartPressed { get; set; }

        [Parameter]
        public EventCallback<int> StopPressed { get; set; }

        [Parameter]
        public EventCallback<ToolTipDTO> TurnOnTooltip { get; set; }

        [Parameter]
        public EventCallback TurnOffTooltip { get; set; }

        /// <summary>
        /// Subtask is tested before ticket, so a task flagged as both shows the subtask badge. A
        /// task that is neither gets null, which hides the badge span. The value is recomputed on
        /// each access.
        /// </summary>
        private string badge => task.IsSubtask ? localizationService["Tasks.SubtaskBadge"] : task.IsTicket ? localizationService["Tasks.TicketBadge"] : null;

        private async Task StartOrStopPressed()
        {
            // The running flag is read at click time: a running task sends its TaskId to
            // StopPressed, any other task to StartPressed. The button label reads the same flag at
            // render time.
            await (task.IsRunning ? StopPressed : StartPressed).InvokeAsync(task.TaskId);
        }

        private async Task TogglePinPressed()
        {
            await TogglePin.InvokeAsync(task.TaskId);
        }

        private async Task ShowTooltip()
        {
            // Every line is a localized label, then ": ", then a value. For a subtask or ticket,
            // the task line shows the parent's draw name and SubTask reads "badge: own name". For
            // example, a subtask named Weld under Frame gives the Frame task line and a SubTask of
            // "<subtask badge>: Weld". For other tasks SubTask is empty.
            await TurnOnTooltip.InvokeAsync(new ToolTipDTO
            {
                ProjectCode = localizationService["Tooltip.Project"] + ": " + task.ProjectOrParentProjectName,
                TaskName = localizationService["Tooltip.Task"] + ": " + (task.IsSubtaskOrTicket ? task.ParentDrawName : task.TaskName),
                RevisionNumber = localizationService["Tooltip.Revision"] + ": " + task.RevisionNumber,
                SubTask = task.IsSubtaskOrTicket ? badge + ": " + task.TaskName : string.Empty,
                Category = localizationService["Tooltip.Category"] + ": " + task.Category
            });
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "li");
            // The classes are joined without trimming. Pinned and unread gives "task-item pinned
            // unread"; neither gives "task-item " with a trailing space.
            __builder.AddAttribute(1, "class", "task-item " + (IsPinned ? "pinned" : "") + (task.HasUnreadItems ? " unread" : ""));
            // Entering the item sends the tooltip data up, and leaving it asks the parent to hide
            // the tooltip with no argument.
            __builder.AddAttribute(2, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTooltip));
            __builder.AddAttribute(3, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, () => TurnOffTooltip.InvokeAsync()));
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "box name-cnt");
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "top");
            __builder.AddContent(8, task.TaskNumberWithRevision);
            // Sequence numbers 9 to 11 (and 20 to 23 below) stay fixed whether or not the block is
            // emitted, which is what lets the renderer diff these conditional elements correctly.
            if (badge != null)
            {
                __builder.OpenElement(9, "span");
                __builder.AddAttribute(10, "class", "badge");
                __builder.AddContent(11, badge);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "middle");
            // A subtask or ticket shows "parent | name", e.g. "Frame | Weld"; other tasks show
            // only their own name.
            __builder.AddContent(14, task.IsSubtaskOrTicket ? task.ParentDrawName + " | " + task.TaskName : task.TaskName);
            __builder.CloseElement();
            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "bottom");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "colorful-badge static");
            __builder.AddContent(19, task.ProjectOrParentProjectName);
            __builder.CloseElement();
            if (task.HasPriority)
            {
                __builder.OpenElement(20, "span");
                __builder.AddAttribute(21, "class", "priority");
                // The task's PriorityColor is written unchanged as the CSS color value.
                __builder.AddAttribute(22, "style", "color: " + task.PriorityColor);
                __builder.AddContent(23, task.PriorityName);
                __builder.CloseElement();
            }
            __builder.OpenElement(24, "strong");
            __builder.AddAttribute(25, "class", "total-time");
            __builder.AddContent(26, task.TotalTimeAmountString);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "box task-options");
            __builder.OpenElement(29, "button");
            __builder.AddAttribute(30, "class", "pin-btn " + (IsPinned ? "active" : ""));
            __builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePinPressed));
            __builder.AddContent(32, "📌");
            __builder.CloseElement();
            __builder.OpenElement(33, "button");
            __builder.AddAttribute(34, "class", "btn start-btn");
            __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartOrStopPressed));
            __builder.AddContent(36, task.IsRunning ? "■ Stop" : "▶ Start");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
