/*
 * Wraps the routed page body in a div whose CSS class reflects the notification list: closed,
 * open, or open while work time is counting. The class is recomputed from AppStateEventHelper
 * flags each time the notification count changes, and then a re-render is requested.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TimeTracking.Helpers;

namespace TimeTracking.Components
{
    public class MainLayout : LayoutComponentBase
    {
        string notificationListClass = "rennetia-timetraking-app";
        [Inject]
        AppStateEventHelper appStateEventHelper { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", notificationListClass);
            builder.OpenElement(2, "div");
            builder.AddContent(3, Body);
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            
            // Both flags are read only when the count changes, so opening the list or starting the
            // timer alone does not update the class.
            appStateEventHelper.OnNotificationCountChanged += () =>
            {
                if (!appStateEventHelper.IsNotificationListOpen)
                {
                    notificationListClass = "rennetia-timetraking-app";
                }
                else
                {
                    if (appStateEventHelper.IsWorkTimeCounting)
                    {
                        notificationListClass = "rennetia-timetraking-app notifications-list-opened-with-active-task";
                    }
                    else
                    {
                        notificationListClass = "rennetia-timetraking-app notifications-list-opened";
                    }
                }
                
                // InvokeAsync brings the re-render onto the renderer's context, because the event
                // may be raised from another thread.
                this.InvokeAsync(() =>
                {
                    this.StateHasChanged();
                });
            };
        }
    }
}
