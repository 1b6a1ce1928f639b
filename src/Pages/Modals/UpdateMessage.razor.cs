/*
 * Gives the update modal its localization service and update provider. After the first render
 * only, it asks the provider to prepare and apply the update when the provider reports one
 * downloaded; later renders never trigger it.
 */
using Microsoft.AspNetCore.Components;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Pages.Modals;

partial class UpdateMessage
{
    [Inject]
    private LocalizationService localizationService { get; set; } = null!;

    [Inject]
    private UpdateProvider updateProvider { get; set; } = null!;

    protected override void OnAfterRender(bool firstRender)
    {
        // The downloaded update is installed once its window is shown.
        if (firstRender && updateProvider.IsUpdateDownloaded)
        {
            updateProvider.PrepareAndUpdate();
        }
    }
}
