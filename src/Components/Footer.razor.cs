/*
 * Renders the footer's container div and, only while the task-list loading flag is set, a
 * localized loading label inside it. It subscribes to the loading-changed event when initialized
 * and unsubscribes when disposed, and re-renders each time the event fires.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TimeTracking.Helpers;
using TimeTracking.Services;

namespace TimeTracking.Components
{
    public class Footer : ComponentBase, IDisposable
    {
        [Inject]
        AppStateEventHelper appStateEventHelper { get; set; } = default!;
        [Inject]
        LocalizationService localizationService { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-main-footer-container");
            if (appStateEventHelper.IsTaskListLoading)
            {
                builder.OpenElement(2, "span");
                builder.AddContent(3, localizationService["Common.Loading"]);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            appStateEventHelper.OnTaskListLoadingChanged += RefreshLoadingState;
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the event can be
        /// raised from any thread.
        /// </summary>
        private void RefreshLoadingState() => InvokeAsync(StateHasChanged);

        public void Dispose()
        {
            // Without this the helper keeps a reference to the disposed component and keeps
            // calling it.
            appStateEventHelper.OnTaskListLoadingChanged -= RefreshLoadingState;
        }
    }
}
