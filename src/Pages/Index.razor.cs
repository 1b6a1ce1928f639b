/*
 * Serves the root route "/". Unauthenticated users get RedirectToLogin; authenticated users get
 * the main screen: a header, a periodic working-time report and a task list in a top container,
 * followed by notifications and a footer. Before rendering, OnInitializedAsync sets the interface
 * language from the locale stored in the last login result. If no locale is stored, it refreshes
 * the user profile from the API and reads the locale again.
 */
#pragma warning disable 1591

namespace TimeTracking.Pages
{
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/")]
    public class Index : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(sequence: 0);
            __builder.AddAttribute(sequence: 1, name: "NotAuthorized", value: (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => __builder2 =>
            {
                // Rendered instead of the main screen whenever the cascaded authentication state
                // is not authorized.
                __builder2.OpenComponent<global::TimeTracking.Components.RedirectToLogin>(sequence: 2);
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(sequence: 3, name: "Authorized", value: (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => __builder2 =>
            {
                // Header, report and tasks share the top container; notifications and footer sit
                // outside it as siblings.
                __builder2.OpenElement(sequence: 4, elementName: "div");
                __builder2.AddAttribute(sequence: 5, name: "class", value: "app-main-container");
                __builder2.OpenElement(sequence: 6, elementName: "div");
                __builder2.AddAttribute(sequence: 7, name: "class", value: "app-main-top-container");
                __builder2.OpenComponent<global::TimeTracking.Components.Header>(sequence: 8);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 9, markupContent: "\r\n                ");
                __builder2.OpenComponent<global::TimeTracking.Components.WorkingTimePeriodicReportComponent>(sequence: 10);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 11, markupContent: "\r\n                ");
                __builder2.OpenComponent<global::TimeTracking.Components.TasksComponnet>(sequence: 12);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(sequence: 13, markupContent: "\r\n            ");
                __builder2.OpenComponent<global::TimeTracking.Components.NotificationsComponent>(sequence: 14);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(sequence: 15, markupContent: "\r\n            ");
                __builder2.OpenComponent<global::TimeTracking.Components.Footer>(sequence: 16);
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
        protected override async Task OnInitializedAsync()
        {
            // Use the locale of the last logged-in user, refreshing the profile if none is stored.
            var locale = localStoreProvider.LoginResult?.locale;
            // Whitespace-only locales count as missing, just like null or empty ones.
            if (string.IsNullOrWhiteSpace(locale))
            {
                // After the refresh the stored login result is read again to pick up a locale.
                // ConfigureAwait(false) means the rest of the method need not resume on the
                // renderer's context.
                await userProfileService.RefreshUserProfileFromApiAsync().ConfigureAwait(false);
                locale = localStoreProvider.LoginResult?.locale;
            }
            // The locale can still be null or blank here if the refresh produced none; it is
            // passed on unchanged.
            localizationService.SetLanguage(locale);
        }
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.LocalizationService localizationService { get; set; } = null!;
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Services.UserProfileService userProfileService { get; set; } = null!;
        /// <summary>
        /// Holds the stored login result whose locale decides the language.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::TimeTracking.Providers.LocalStoreSQLiteProvider localStoreProvider { get; set; } = null!;
    }
}
#pragma warning restore 1591
