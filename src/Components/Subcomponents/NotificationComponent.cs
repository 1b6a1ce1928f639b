/*
 * Renders a single notification as a list item: a type icon, the name, the description, the time,
 * a project badge, and a button that marks it as read. The read button changes no state itself. It
 * hands the notification's Id to the parent through the SetAsReaded callback, and the parent does
 * the actual marking. Clicking the text area joins the notification's Url onto a base URI from
 * configuration and opens the result outside the app through the Electron shell.
 */
using ElectronNET.API;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;
using Notification = TimeTracking.Model.Notification;

namespace TimeTracking.Components.Subcomponents
{
    public class NotificationComponent : ComponentBase
    {
        [Inject]
        private NotificationService notificationService { get; set; } = null!;

        [Inject]
        private IConfiguration configuration { get; set; } = null!;

        [Parameter]
        public EventCallback<int> SetAsReaded { get; set; } = default!;

        /// <summary>
        /// The parent must set this before the first render, because every computed property and
        /// the render tree read from it without a null check.
        /// </summary>
        [Parameter]
        public Notification notification { get; set; } = null!;

        /// <summary>
        /// Only a Checked value of 0 adds the "unread" CSS class; any other value renders as read.
        /// </summary>
        private string IsUnread { get => notification.Checked == 0 ? "unread" : ""; }

        /// <summary>
        /// Sets the button's data-type attribute: code 200 gives "2", while 100 and every other
        /// code give "1", so only two button variants can appear.
        /// </summary>
        private string notificationType
        {
            get
            {
                switch (notification.NotificationType)
                {
                    case 100:
                        return "1";
                    case 200:
                        return "2";
                    default:
                        return "1";
                }
            }
        }

        /// <summary>
        /// Maps codes 100 through 600 to an icon path; any other code yields an empty src.
        /// </summary>
        private string notificationTypeIcon
        {
            get
            {
                switch (notification.NotificationType)
                {
                    case 100:
                        return "images/circle_icon.svg";
                    case 200:
                        return "images/list_icon.svg";
                    case 300:
                        return "images/briefcase_icon.svg";
                    case 400:
                        return "images/user_icon.svg";
                    case 500:
                        return "images/tasks_icon.svg";
                    case 600:
                        return "images/ticket_icon.svg";
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Passes only the Id upward; marking the notification and refreshing the list are left to
        /// whoever handles SetAsReaded.
        /// </summary>
        private async Task SetAsReadedPressed()
        {
            await SetAsReaded.InvokeAsync(notification.Id);
        }

        private async Task OpenInBrowser()
        {
            // A missing or empty configuration value makes the click do nothing at all.
            string? url = configuration.GetValue<string>("rennetiaApiUri");
            if(string.IsNullOrEmpty(url))
            {
                return;
            }

            // This is plain string concatenation, so any separating slash must already be at the
            // end of the base URI or the start of Url.
            url += notification.Url;

            // The shell opens the address in the system's external handler, not inside the app
            // window.
            await ElectronNET.API.Electron.Shell.OpenExternalAsync(url);
        }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "li");
            // With neither flag set, the class string keeps trailing spaces, which browsers
            // ignore.
            __builder.AddAttribute(1, "class", "notification-item " + IsUnread + " " + (notification.IsReminder ? "reminder" : ""));
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "box icon-cnt");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "icon-container");
            __builder.OpenElement(6, "img");
            __builder.AddAttribute(7, "src", notificationTypeIcon);
            __builder.AddAttribute(8, "alt");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n    ");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "box name-cnt");
            // The whole text block, not just the title, opens the notification in the browser.
            __builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenInBrowser));
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "top");
            __builder.AddContent(15, notification.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\r\n        ");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "middle");
            __builder.AddContent(19, notification.Description);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\r\n        ");
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "bottom");
            // Shows only the 24-hour time of day; a null date renders nothing.
            __builder.AddContent(23, notification.NotificationDateWithTime?.ToString("HH:mm:ss"));
            __builder.AddContent(24, " ");
            __builder.OpenElement(25, "span");
            __builder.AddAttribute(26, "class", "colorful-badge static");
            // The badge is empty when AdditionalParams is null.
            __builder.AddContent(27, notification.AdditionalParams?.Project);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\r\n    ");
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "box notification-options");
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "icon-type");
            __builder.AddAttribute(33, "data-type", notificationType);
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SetAsReadedPressed));
            __builder.AddMarkupContent(35, "<span></span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
