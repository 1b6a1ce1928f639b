/*
 * Switches the Electron tray icon between a colour image and a grey image as work-time counting
 * starts and stops. It reacts to the change event it subscribes to in its constructor.
 */
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using System.Runtime.InteropServices;

namespace TimeTracking.Services
{
    public class TrayService
    {
        private readonly AppStateEventHelper _appStateEventHelper;
        private readonly ILogger<TrayService> _logger;

        private readonly string colorIconPath;
        private readonly string greyIconPath;

        public TrayService(AppStateEventHelper appStateEventHelper, ILogger<TrayService> logger)
        {
            // Windows uses .ico files and every other platform uses .png. Both paths are fixed at
            // construction from the current working directory.
            this.colorIconPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "icon.ico" : "icon.png");
            this.greyIconPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "iconGrey.ico" : "iconGrey.png");
            this._appStateEventHelper = appStateEventHelper;
            this._appStateEventHelper.OnIsWorkTimeCountingChanged += _appStateEventHelper_OnIsWorkTimeCountingChanged;
            this._logger = logger;
        }

        private void _appStateEventHelper_OnIsWorkTimeCountingChanged()
        {
            // The current counting state is read from the helper at each event, so only the latest
            // state decides the icon.
            if (this._appStateEventHelper.IsWorkTimeCounting)
            {
                Electron.Tray.SetImage(colorIconPath);

                _logger.LogDebug("SET TRAY ICON ON ACTIVE");
            }
            else
            {
                Electron.Tray.SetImage(greyIconPath);
                // Stopping the count also restores the main window, as well as showing the grey
                // icon.
                Startup.Window.Restore();

                _logger.LogDebug("SET TRAY ICON ON INACTIVE");
            }
        }
    }
}
