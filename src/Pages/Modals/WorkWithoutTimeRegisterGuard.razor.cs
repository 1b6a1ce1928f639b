/*
 * Gives the work-without-time-register modal its injected localization service and guard service.
 */
using Microsoft.AspNetCore.Components;
using TimeTracking.Services;

namespace TimeTracking.Pages.Modals;

partial class WorkWithoutTimeRegisterGuard
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;

    [Inject]
    private WorkWithoutTimeRegisterGuardService service { get; set; } = null!;
}
