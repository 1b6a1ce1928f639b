/*
 * Gives the midnight continuation modal its injected localization service and midnight
 * continuation guard service.
 */
using Microsoft.AspNetCore.Components;
using TimeTracking.Services;

namespace TimeTracking.Pages.Modals;

partial class MidnightContinuationGuard
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;

    [Inject]
    private MidnightContinuationGuardService service { get; set; } = null!;
}
