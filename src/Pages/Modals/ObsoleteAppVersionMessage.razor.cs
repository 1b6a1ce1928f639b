/*
 * Gives the obsolete app version modal its injected localization service and update provider.
 */
using Microsoft.AspNetCore.Components;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Pages.Modals;

partial class ObsoleteAppVersionMessage
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;

    [Inject]
    private UpdateProvider updateProvider { get; set; } = null!;
}
