/*
 * Gives the missing task message modal its injected localization service and missing task message
 * service.
 */
using Microsoft.AspNetCore.Components;
using TimeTracking.Services;

namespace TimeTracking.Pages.Modals;

partial class MissingTaskMessage
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;

    [Inject]
    private MissingTaskMessageService service { get; set; } = null!;
}
