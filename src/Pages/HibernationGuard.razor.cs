/*
 * Renders a modal for a guard event reported by HibernationGuardService. OnInitialized copies a
 * snapshot from the service once: whether work time has finished, the task title, the stop time,
 * the worked time and a reason. The reason chooses which localized message appears, falling back
 * to the system clock text when none is given. Only when work time has finished does the modal
 * also show the task title, stop time and worked time. The OK button passes closing back to the
 * service.
 */
#pragma warning disable 1591

using Microsoft.AspNetCore.Components;

namespace TimeTracking.Pages
{
    /// <summary>
    /// Shown by navigating to this route.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/HibernationGuard")]
    public class HibernationGuard : global::Microsoft.AspNetCore.Components.ComponentBase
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
            // The reason key selects the message text. The MarkupString cast renders it as raw
            // HTML, so "\n" becomes a line break and any markup in the resource is rendered as is.
            __builder.AddContent(sequence: 9, markupContent: (MarkupString)localizationService[ReasonResourceKey].Replace("\n", "<br />"));
            __builder.CloseElement();
            __builder.CloseElement();
            // When the flag is false, only the message and the OK button appear.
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
                __builder.AddContent(sequence: 19, textContent: localizationService["Guard.StoppedAt"]);
                __builder.AddContent(sequence: 20, textContent: " ");
                __builder.OpenElement(sequence: 21, elementName: "span");
                __builder.AddContent(sequence: 22, textContent: TaskStopTime);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // Worked time sits in a second "time" block, so it shows on its own row below the
                // stop time.
                __builder.AddMarkupContent(sequence: 23, markupContent: "\r\n            ");
                __builder.OpenElement(sequence: 24, elementName: "div");
                __builder.AddAttribute(sequence: 25, name: "class", value: "time");
                __builder.OpenElement(sequence: 26, elementName: "div");
                __builder.AddContent(sequence: 27, textContent: localizationService["Guard.WorkedTime"]);
                __builder.AddContent(sequence: 28, textContent: " ");
                __builder.OpenElement(sequence: 29, elementName: "span");
                __builder.AddContent(sequence: 30, textContent: TaskWorkedTime);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(sequence: 31, elementName: "div");
            __builder.AddAttribute(sequence: 32, name: "class", value: "buttons");
            __builder.OpenElement(sequence: 33, elementName: "div");
            __builder.AddAttribute(sequence: 34, name: "class", value: "col center");
            __builder.OpenElement(sequence: 35, elementName: "button");
            __builder.AddAttribute(sequence: 36, name: "class", value: "btn");
            // The callback targets this component, so it re-renders after CloseWindow runs.
            __builder.AddAttribute(sequence: 37, name: "onclick", value: global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Action>(CloseWindow)));
            __builder.AddContent(sequence: 38, textContent: localizationService["Common.Ok"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        string TaskTitle { get; set; }
        string TaskStopTime { get; set; }
        string TaskWorkedTime { get; set; }
        protected override void OnInitialized()
        {
            // All of these values are read once before the first render and never refreshed.
            HasWorkTimeFinished = service.HasWorkTimeFinished;
            TaskTitle = service.CurrentTaskTitle;
            // A null stop date turns into the default value before formatting; uppercase HH is the
            // 24-hour hour, so a stop at 6:30 PM shows as 18:30:00.
            TaskStopTime = service.CurrentTaskStopDate.GetValueOrDefault().ToString("HH\\:mm\\:ss");
            // Lowercase hh is used here, unlike the HH for the stop time; a null value falls back
            // to the type's default before formatting.
            TaskWorkedTime = service.CurrentTaskWorkedTime.GetValueOrDefault().ToString("hh\\:mm\\:ss");
            // A null or empty Reason falls back to the clock-change key; any other value is used
            // as the localization key exactly as given, for example an empty string gives
            // "Guard.SystemClockChanged".
            ReasonResourceKey = string.IsNullOrEmpty(service.Reason) ? "Guard.SystemClockChanged" : service.Reason;
            base.OnInitialized();
        }
        void CloseWindow()
        {
            // Closing is decided by the service, not by this component.
            service.CloseGuardWindow();
        }
        bool HasWorkTimeFinished = false;
        /// <summary>
        /// Holds a valid key from construction, so a render can never ask for a missing key before
        /// OnInitialized has run.
        /// </summary>
        string ReasonResourceKey { get; set; } = "Guard.SystemClockChanged";
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
        /// <summary>
        /// Supplies the snapshot and handles closing the window.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.HibernationGuardService service { get; set; } = null!;
    }
}
#pragma warning restore 1591
