/*
 * Renders the app's top header as a hand-built render tree: a logo that opens an address from
 * configuration, a connection badge, a settings button that toggles a dropdown with logout and
 * update-check actions, the user's avatar, today's date and the app version. OnInitializedAsync
 * seeds the date and subscribes to avatar-download, day-change and connection-state events. Each
 * handler updates a field or only requests a re-render through InvokeAsync, so calls from other
 * threads reach the renderer's context. Dispose removes the same three handlers, which is why the
 * avatar lambda is kept in a field.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TimeTracking.Services;
using TimeTracking.Providers;
using TimeTracking.Helpers;
using TimeTracking.Pages.Modals;

namespace TimeTracking.Components
{
    public class Header : ComponentBase, IDisposable
    {
        [Inject]
        ApiCommunicationState apiCommunicationState { get; set; } = default!;
        [Inject]
        LocalizationService localizationService { get; set; } = default!;
        [Inject]
        IConfiguration configuration { get; set; } = default!;
        [Inject]
        ILogger<Header> Logger { get; set; } = default!;
        [Inject]
        UpdateProvider updateProvider { get; set; } = default!;
        [Inject]
        AppStateEventHelper appStateEventHelper { get; set; } = default!;
        [Inject]
        UserProfileService userProfileService { get; set; } = default!;
        [Inject]
        NavigationManager NavigationManager { get; set; } = default!;
        [Inject]
        IAuthService AuthService { get; set; } = null!;
        /// <summary>
        /// Placeholder shown until RefreshAvatar replaces it with a path built from the profile
        /// service's file name.
        /// </summary>
        string avatarPath { get; set; } = "images/emptyAvatar.jpg";
        /// <summary>
        /// Toggled by Menu between the base class and the base plus active. BuildRenderTree copies
        /// it straight onto the dropdown element, so the string comparison in Menu depends on these
        /// exact values.
        /// </summary>
        string menuClassName { get; set; } = "dropdown-menu";
        DateTime date { get; set; }
        /// <summary>
        /// Holds the avatar handler so Dispose can unsubscribe the same delegate instance; a newly
        /// written lambda would not match and would stay subscribed.
        /// </summary>
        Action onAvatarDownloaded;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // IsOnline has three states: true, false, or null while the status is not yet known.
            // The chained conditionals map each state to a CSS class and a label, e.g. null gives
            // the class unknown and the third label.
            bool? isOnline = apiCommunicationState.IsOnline;
            string statusClass = isOnline == true ? "" : isOnline == false ? "offline" : "unknown";
            string statusText = isOnline == true ? "Online" : isOnline == false ? "Offline" : "Sprawdzanie połączenia";

            // Sequence numbers are fixed literals so the renderer can diff one render against the
            // next; any added element needs its own unique number that keeps the order increasing.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-main-top-header");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "top-container");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "left-column logo-main-container");
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToRennetia));
            builder.AddMarkupContent(7, "<img src=\"paczka-v1/main-logo.png\" alt=\"Rennetia\">");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\r\n        ");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "right-column");

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "notification-badge " + statusClass);
            builder.AddMarkupContent(13, "<span class=\"status-icon\"></span>");
            builder.AddContent(14, statusText);
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n            ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "button-container");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn");
            // The same Menu handler is also bound to the dropdown's mouseleave, so leaving the
            // menu after opening it with this button toggles it closed again.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Menu));
            builder.AddAttribute(21, "aria-label", "Ustawienia");
            builder.AddMarkupContent(22, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M19.4 13a7.9 7.9 0 0 0 0-2l2-1.5-2-3.5-2.3.9a8 8 0 0 0-1.7-1L15 3h-4l-.4 2.9a8 8 0 0 0-1.7 1L6.6 6l-2 3.5 2 1.5a7.9 7.9 0 0 0 0 2l-2 1.5 2 3.5 2.3-.9a8 8 0 0 0 1.7 1L11 21h4l.4-2.9a8 8 0 0 0 1.7-1l2.3.9 2-3.5-2-1.5ZM13 15a3 3 0 1 1 0-6 3 3 0 0 1 0 6Z\"></path></svg>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n            ");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "avatar-container");
            builder.OpenElement(26, "img");
            builder.AddAttribute(27, "src", avatarPath);
            builder.AddAttribute(28, "alt");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n            ");

            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", menuClassName);
            builder.AddAttribute(32, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, Menu));
            builder.OpenElement(33, "ul");
            builder.OpenElement(34, "li");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Logout));
            builder.AddContent(37, localizationService["Header.Logout"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                    ");
            builder.OpenElement(39, "li");
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckUpdate));
            builder.AddContent(42, localizationService["Header.CheckUpdate"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(43, "\r\n    ");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "bottom-container");
            builder.OpenElement(46, "span");
            // Formats with the long date pattern D in the localization service's culture. The date
            // field is set only at initialization and on day change, so a header left open past
            // midnight relies on OnDayChanged being raised.
            builder.AddContent(47, date.ToString("D", localizationService.CurrentCultureInfo));
            builder.CloseElement();
            builder.OpenElement(48, "span");
            builder.AddContent(49, "v ");
            builder.AddContent(50, updateProvider.CurrentAppVersion);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            date = DateTime.Today;
            // The assignment inside the += both stores the lambda in onAvatarDownloaded and
            // subscribes it, giving Dispose the instance it needs.
            appStateEventHelper.OnIsUserAvatarDownloaded += onAvatarDownloaded = async () => { await RefreshAvatar().ConfigureAwait(false); };
            appStateEventHelper.OnDayChanged += OnDayChangedHandler;
            apiCommunicationState.Changed += RefreshConnectionStatus;
            
            // Loads the avatar once at start; later downloads reach the header through the
            // subscribed handler.
            await RefreshAvatar().ConfigureAwait(false);
            
            base.OnInitialized();
        }

        private async Task CheckUpdate()
        {
            // Passes byUser: true to mark this check as started from the menu.
            await updateProvider.CheckIfUpdateIsAvailable(byUser: true);
        }

        private async Task RefreshAvatar()
        {
            // The service returns only a file name, which gets the images/ prefix; e.g. avatar.png
            // becomes images/avatar.png.
            avatarPath = $"images/{await userProfileService.GetAvatarFileName().ConfigureAwait(false)}";
            // InvokeAsync is needed because ConfigureAwait(false) above may resume off the
            // renderer's synchronization context.
            await InvokeAsync(() => StateHasChanged());
        }

        private async Task Logout() 
        {
            await AuthService.Logout();
            // Without forceLoad the navigation stays in the client-side router, and since replace
            // is false it adds a history entry.
            NavigationManager.NavigateTo("/", forceLoad: false, replace: false);
        }

        private async Task Menu()
        {
            // Compares against the exact base class name, so any other value, including the active
            // form, resets the menu to the base class.
            menuClassName = menuClassName.Equals("dropdown-menu") ? "dropdown-menu active" : "dropdown-menu";
            await InvokeAsync(() => StateHasChanged());
        }

        private async System.Threading.Tasks.Task GoToRennetia()
        {
            string url = configuration.GetValue<string>("rennetiaApiUri");
            // Opens the configured address through Electron's shell in the system's external
            // handler, not inside the app window.
            await ElectronNET.API.Electron.Shell.OpenExternalAsync(url);
        }

        private void OnDayChangedHandler()
        {
            // The try block keeps an exception from escaping to the code that raises OnDayChanged;
            // the exception is logged instead.
            try
            {
                date = DateTime.Today;
                Logger.LogInformation($"Header: Day changed detected, refreshing date to {date}");
                InvokeAsync(() => StateHasChanged());
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error in OnDayChangedHandler");
            }
        }

        /// <summary>
        /// Only requests a re-render; the badge reads IsOnline again in BuildRenderTree.
        /// </summary>
        private void RefreshConnectionStatus() => InvokeAsync(StateHasChanged);
        
        /// <summary>
        /// Removes the three handlers added in OnInitializedAsync so the injected services no
        /// longer call into this component.
        /// </summary>
        public void Dispose()
        {
            apiCommunicationState.Changed -= RefreshConnectionStatus;
            appStateEventHelper.OnDayChanged -= OnDayChangedHandler;
            appStateEventHelper.OnIsUserAvatarDownloaded -= onAvatarDownloaded;
        }
    }
}
