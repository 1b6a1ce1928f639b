/*
 * A component that sends the user to the login page as soon as it initializes, rendering nothing
 * itself.
 */
using Microsoft.AspNetCore.Components;

namespace TimeTracking.Components;

public class RedirectToLogin : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    protected override void OnInitialized()
    {
        // No forced reload, so the app's router handles it; the current page stays in browser
        // history.
        Navigation.NavigateTo("/login", forceLoad: false, replace: false);
    }
}
