/*
 * Renders a modal for a detected system clock change, using data from
 * ClocksDifferenceGuardService. OnInitialized copies a one-time snapshot from the service: whether
 * work time has finished, the current task title and its formatted start time. The render shows a
 * localized warning and, only when work time has finished, the task title, its start time and a
 * note that it was stopped. The OK button hands closing back to the service through
 * CloseGuardWindow. Later changes in the service are not reflected, because the values are read
 * only once.
 */
#pragma warning disable 1591

using Microsoft.AspNetCore.Components;

namespace TimeTracking.Pages
{
    /// <summary>
    /// Shown by navigating to this route.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/ClocksDifferenceGuard")]
    public class ClocksDifferenceGuard : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(sequence: 0, elementName: "div");
            __builder.AddAttribute(sequence: 1, name: "class", value: "rennetia-timetraking-app-modal");
            __builder.OpenElement(sequence: 2, elementName: "div");
            __builder.AddAttribute(sequence: 3, name: "class", value: "text");
            __builder.AddMarkupContent(sequence: 4, markupContent: "<div class=\"logo\" style=\"margin: 20px;\"><img src=\"images/logo.png\" alt style=\"width: 40vw;\"></div>\r\n            ");
            __builder.OpenElement(sequence: 5, elementName: "div");
            __builder.AddAttribute(sequence: 6, name: "class", value: "task");
            __builder.OpenElement(sequence: 7, elementName: "div");
            __builder.AddAttribute(sequence: 8, name: "class", value: "number");
            // The cast to MarkupString inserts the localized text as raw HTML so each "\n" becomes
            // a line break; any markup in the resource text is rendered too.
            __builder.AddContent(sequence: 9, markupContent: (MarkupString)localizationService["Guard.SystemClockChanged"].Replace("\n", "<br />"));
            __builder.CloseElement();
            __builder.CloseElement();
            // When the flag is false, only the warning text and the OK button appear.
            if (HasWorkTimeFinished)
            {
                __builder.OpenElement(sequence: 10, elementName: "div");
                __builder.AddAttribute(sequence: 11, name: "class", value: "task");
                __builder.OpenElement(sequence: 12, elementName: "div");
                __builder.AddAttribute(sequence: 13, name: "class", value: "number");
                __builder.AddContent(sequence: 14, textContent: TaskTitle);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(sequence: 15, markupContent: "\r\n            ");
                __builder.OpenElement(sequence: 16, elementName: "div");
                __builder.AddAttribute(sequence: 17, name: "class", value: "time");
                __builder.OpenElement(sequence: 18, elementName: "div");
                __builder.AddContent(sequence: 19, textContent: localizationService["Guard.StartedAt"]);
                __builder.AddContent(sequence: 20, textContent: " ");
                __builder.OpenElement(sequence: 21, elementName: "span");
                // Already formatted in OnInitialized; the render does no date work.
                __builder.AddContent(sequence: 22, textContent: TaskStartTime);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(sequence: 23, markupContent: "\r\n                ");
                __builder.OpenElement(sequence: 24, elementName: "div");
                __builder.AddContent(sequence: 25, textContent: localizationService["Guard.StoppedDueToClock"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(sequence: 26, elementName: "div");
            __builder.AddAttribute(sequence: 27, name: "class", value: "buttons");
            __builder.OpenElement(sequence: 28, elementName: "div");
            __builder.AddAttribute(sequence: 29, name: "class", value: "col center");
            __builder.OpenElement(sequence: 30, elementName: "button");
            __builder.AddAttribute(sequence: 31, name: "class", value: "btn");
            // Wrapped as an EventCallback with this component as receiver, so the component
            // re-renders after the click is handled.
            __builder.AddAttribute(sequence: 32, name: "onclick", value: global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(CloseWindow)));
            __builder.AddContent(sequence: 33, textContent: localizationService["Common.Ok"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        string TaskTitle { get; set; }
        string TaskStartTime { get; set; }
        protected override void OnInitialized()
        {
            // Read once before the first render; a later change to the service flag does not
            // update this copy.
            HasWorkTimeFinished = service.HasWorkTimeFinished;
            TaskTitle = service.CurrentTaskTitle;
            // A null start date becomes the default value and shows as 00:00:00; otherwise the
            // 24-hour HH gives, for example, 14:05:09, and the escaped colons stay literal
            // whatever the culture's time separator.
            TaskStartTime = service.CurrentTaskStartDate.GetValueOrDefault().ToString("HH\\:mm\\:ss");
            base.OnInitialized();
        }
        /// <summary>
        /// The component does not close anything itself; the service decides how the guard window
        /// goes away.
        /// </summary>
        void CloseWindow()
        {
            service.CloseGuardWindow();
        }
        /// <summary>
        /// Stays false until OnInitialized copies the service value.
        /// </summary>
        bool HasWorkTimeFinished = false;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
        /// <summary>
        /// Source of every value shown and the target of the OK action.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.ClocksDifferenceGuardService service { get; set; } = null!;
    }
}
#pragma warning restore 1591
