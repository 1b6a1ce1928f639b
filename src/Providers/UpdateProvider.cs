/*
 * Drives the Electron auto-updater for the desktop app. The constructor wires the updater events
 * and a one-shot hourly timer, and the event handlers record availability, download progress and
 * the new version in shared fields that the other methods read. Checks come from the timer, from
 * CheckIfUpdateIsAvailable or CheckUpdates, or from the app-state event that demands an update. A
 * single guard window shows either the update message or the obsolete-version message. Installing
 * starts only after the app-state helper reports that all work is stopped and synced, which
 * PrepareAndUpdate requests; RunUpdateProcess then quits and installs. On Linux the constructor
 * skips all of this wiring.
 */
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using TimeTracking.Helpers;
using TimeTracking.Services;

namespace TimeTracking.Providers
{
    public class UpdateProvider
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly MessageWindowFactory _messageWindowFactory;
        private readonly Microsoft.Extensions.Logging.ILogger<UpdateProvider> _logger;
        private readonly WorkingTimeService _workingTimeService;
        private readonly IAuthService authService;
        private readonly IConfiguration _config;
        /// <summary>
        /// Filled asynchronously from Electron by the constructor, so it stays null until that read
        /// completes.
        /// </summary>
        public string CurrentAppVersion { get; set; }
        public string NewAppVersion { get; set; }
        /// <summary>
        /// Set true by OnUpdateAvailable and cleared by OnUpdateNotAvailable, by failed checks and
        /// by the Linux check path; AppHaveToBeUpdated uses it to decide whether to show the
        /// obsolete-version window.
        /// </summary>
        public bool IsUpdateAvailable { get; internal set; } = false;

        /// <summary>
        /// Set true only by OnUpdateDownloaded; RunUpdateProcess calls QuitAndInstall only when
        /// this is true.
        /// </summary>
        public bool IsUpdateDownloaded { get; internal set; } = false;
        /// <summary>
        /// Keeps RunUpdateProcess from starting QuitAndInstall twice; it is cleared again only on
        /// the not-downloaded and failure paths.
        /// </summary>
        private bool _isUpdateProcessRunning = false;

        /// <summary>
        /// One-shot timer: it is restarted after each not-available result or failed check and
        /// stopped once an update is found, so each check schedules the next one.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer() { AutoReset = false };
        /// <summary>
        /// Per-instance id written into the console and log lines so output from separate updater
        /// instances can be told apart.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        /// <summary>
        /// Last reported download percent as text; it stays empty until OnDownloadProgress fires,
        /// and AppHaveToBeUpdated reads empty as no download under way.
        /// </summary>
        private string percent = string.Empty;
        /// <summary>
        /// Set from CheckIfUpdateIsAvailable and reset by the first available or not-available
        /// handler that sees it; that handler then opens the message window, so a user-started
        /// check always gets a visible answer.
        /// </summary>
        private bool checkByUser = false;

        public static string packagePath;

        public UpdateProvider(IConfiguration config, ILogger<UpdateProvider> logger, WorkingTimeService workingTimeService, AppStateEventHelper appStateService, MessageWindowFactory messageWindowFactory, IAuthService authService)
        {
            _config = config;
            _logger = logger;
            _workingTimeService = workingTimeService;
            _appStateService = appStateService;
            _messageWindowFactory = messageWindowFactory;
            this.authService = authService;
            Console.WriteLine($" updater guid {guid}");
            if (ElectronNET.API.HybridSupport.IsElectronActive)
            {
                // Reads the version on a pool thread so the constructor does not wait on Electron;
                // GetCurrentAppVersionToLog later sets the same property again and logs it.
                _ = Task.Run(() => CurrentAppVersion = ElectronNET.API.Electron.App.GetVersionAsync().Result);

            }

            // Returning here skips the event subscriptions and the timer setup, so on Linux no
            // periodic check runs and the app-state update events are not handled by this class.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                logger.LogInformation("Update feature is available only for Windows and MacOS platform");
                return;
            }

          
            _appStateService.OnAllStoppedAndSyncToAppUpdate += _appStateService_OnAllStoppedAndSyncToAppUpdate;
            _appStateService.OnAppHaveToBeUpdated += AppHaveToBeUpdated;


            _timer.Elapsed += _timer_Elapsed;
            // 3,600,000 ms is one hour; with AutoReset false the timer fires once per Start.
            _timer.Interval = 3_600_000; // interval of leasting 1 hour
            _timer.AutoReset = false;
            if (ElectronNET.API.HybridSupport.IsElectronActive)
            {
                _ = Task.Run(() => GetCurrentAppVersionToLog());
                // With AutoDownload on, a found update downloads without a further call and ends
                // in OnUpdateDownloaded; AutoInstallOnAppQuit installs it when the app quits.
                ElectronNET.API.Electron.AutoUpdater.AutoInstallOnAppQuit = true;
                ElectronNET.API.Electron.AutoUpdater.AutoDownload = true;

                ElectronNET.API.Electron.AutoUpdater.OnError += message =>
                    {
                        Console.WriteLine("OnError Error, message");

                        logger.LogError("On AutoUpdate Error, " + message);

                    };
                ElectronNET.API.Electron.AutoUpdater.OnDownloadProgress += info =>
                 {

                     // Stored so AppHaveToBeUpdated can tell that a download has begun.
                     percent = info.Percent;
                    logger.LogInformation($"information {info.Percent},BytesPerSecond {info.BytesPerSecond} , Progress {info.Progress} , Transferred {info.Transferred}, Total {info.Total} ");
                 };
               
                ElectronNET.API.Electron.AutoUpdater.OnUpdateNotAvailable += async info =>
                {
                    try
                    {
                        IsUpdateAvailable = false;
                        // Schedules the next check one hour from now.
                        _timer.Start();
                        Console.WriteLine($"Update chacker timer start" + info.Version);
                        logger.LogInformation("Update chacker OnUpdateNotAvailable " + info.Version);
                        
                        if (checkByUser)
                        {
                            checkByUser = false;
                            await OpenUpdateMessageWindow().ConfigureAwait(false);
                        }

                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Error in OnUpdateNotAvailable handler: " + ex.Message, ex);
                    }

                };
                ElectronNET.API.Electron.AutoUpdater.OnUpdateAvailable += async info =>
                    {
                        try
                        {
                            IsUpdateAvailable = true;
                            // Stops periodic checks once an update is known; the download
                            // continues on its own because AutoDownload is on.
                            _timer.Enabled = false;
                            NewAppVersion = info.Version;
                            logger.LogInformation("Update available" + info.Version);
                            if (checkByUser)
                            {
                                checkByUser = false;
                                await OpenUpdateMessageWindow().ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError("Error in OnUpdateAvailable handler: " + ex.Message, ex);
                        }
                    };
                ElectronNET.API.Electron.AutoUpdater.OnUpdateDownloaded +=  async info =>
                  {
                      try
                      {
                          IsUpdateDownloaded = true;

                          logger.LogInformation("Update complete!" + info.Version);
                          // Opens the window whether or not the check was started by the user, so
                          // a finished download is always announced.
                          await OpenUpdateMessageWindow().ConfigureAwait(false);
                      }
                      catch (Exception ex)
                      {
                          logger.LogError("Error in OnUpdateDownloaded handler: " + ex.Message, ex);
                      }
                  };
            }
        }

        /// <summary>
        /// Blocks the caller until logout finishes, and only then notifies app state and destroys
        /// the guard window, so listeners see the logged-out state before the window goes away.
        /// </summary>
        public void LogOutAndCloseWindow()
        {
            _logger.LogInformation("LogOutAndCloseWindow");
            var logoutTask = authService.Logout();
            _logger.LogInformation("Logout");
            Task.WaitAll(logoutTask);
            _appStateService.NotifyIsUserLoggedOut();
            _logger.LogInformation("Logout after white");
            CloseWindow();
            _logger.LogInformation("Logout after close");
        }
        /// <summary>
        /// When a new version is known and download progress has been seen, it only logs. Otherwise
        /// it runs a check and blocks until that returns. If there is then still no update or no
        /// progress, it restores the main window and shows the obsolete-version window, unless a
        /// guard window already exists.
        /// </summary>
        private void AppHaveToBeUpdated()
        {
            _logger.LogInformation("AppHaveToBeUpdated");
            if (!string.IsNullOrEmpty(NewAppVersion)  && !string.IsNullOrEmpty(percent))
            {
                _logger.LogInformation("AppHaveToBeUpdated 1");
               
            }
            else
            {
                _logger.LogInformation($"AppHaveToBeUpdated NewAppVersion {NewAppVersion ?? "null"} , percent {percent ?? "00"}, IsUpdateAvailable {IsUpdateAvailable}");
                _ = CheckIfUpdateIsAvailable().Result;
                _logger.LogInformation("AppHaveToBeUpdated 1.2");
                _logger.LogInformation($"AppHaveToBeUpdated NewAppVersion {NewAppVersion ?? "null"} , percent {percent ?? "00"}, IsUpdateAvailable {IsUpdateAvailable}");
                // Example: IsUpdateAvailable true but percent still empty still shows the
                // obsolete-version window; the window is skipped only when an update is known and
                // progress was reported.
                if (!IsUpdateAvailable||string.IsNullOrEmpty(percent))
                {
                    _logger.LogInformation("AppHaveToBeUpdated 2");
                    if (_guardWindow == null)
                    {
                        if (Startup.Window != null)
                        {
                            Startup.Window.Restore();
                        }

                        _logger.LogInformation("SHOW ObsoleteAppVersionMessage");

                        // Blocks on window creation and stores the window as the guard, so later
                        // calls to OpenUpdateMessageWindow do nothing until CloseWindow clears it.
                        _guardWindow = _messageWindowFactory.CreateUpdateWindowAsync("ObsoleteAppVersionMessage", false).Result;
                    }
                }
                _logger.LogInformation("AppHaveToBeUpdated 3");
            }

            


        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs the check off the timer thread and ignores its result; the next timer start
            // comes from the not-available handler or from the check's catch block.
            _ = Task.Run(() => CheckIfUpdateIsAvailable());
        }

        /// <summary>
        /// The single message window; null means none is open. CloseWindow clears it, and both
        /// window-opening paths check it first.
        /// </summary>
        private ElectronNET.API.BrowserWindow _guardWindow = null;
        /// <summary>
        /// Restores the main window before creating the message window so the app is visible behind
        /// it. When a guard window already exists it only logs. fromShortcutPreview is passed
        /// through to the window factory.
        /// </summary>
        private async Task OpenUpdateMessageWindow(bool fromShortcutPreview = false)
        {
           
            if (_guardWindow == null)
            {
                if (Startup.Window != null)
                {
                    Startup.Window.Restore();
                }

                _logger.LogInformation("SHOW UpdateMessage window");
                _guardWindow = await _messageWindowFactory.CreateUpdateWindowAsync("UpdateMessage", fromShortcutPreview);
                _logger.LogInformation("UpdateMessage window created successfully");
            }
            else
            {
                _logger.LogInformation("UpdateMessage window already exists, skipping creation");
            }
            
        }

        private async Task GetCurrentAppVersionToLog()
        {
            CurrentAppVersion = await ElectronNET.API.Electron.App.GetVersionAsync().ConfigureAwait(false);
            _logger.LogInformation($" updater guid {guid}, current version {CurrentAppVersion}");
        }

        /// <summary>
        /// Raised by the app-state helper once all work has been stopped and synced after
        /// PrepareAndUpdate; only then does the install start.
        /// </summary>
        private void _appStateService_OnAllStoppedAndSyncToAppUpdate()
        {
            Console.WriteLine("_appStateService_OnAllStoppedAndSyncToAppUpdate");
            _logger.LogInformation("_appStateService_OnAllStoppedAndSyncToAppUpdate");
            RunUpdateProcess();
        }

        /// <summary>
        /// The outcome arrives through the updater event handlers rather than the return value. It
        /// returns false only on Linux and true otherwise, including after an exception, so callers
        /// read IsUpdateAvailable or rely on the handlers.
        /// </summary>
        public async Task<bool> CheckIfUpdateIsAvailable(bool byUser = false)
        {
            try
            {
                _logger.LogInformation($" RUN CheckIfUpdateIsAvailable , is by user? {byUser}");
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    IsUpdateAvailable = false;
                    // Linux has no updater events wired, so the message window is opened here
                    // directly with IsUpdateAvailable false.
                    await OpenUpdateMessageWindow().ConfigureAwait(false);

                    return false;
                }
            

                // Must be set before CheckForUpdatesAsync so the handler raised by this check sees
                // whether a user asked for it.
                checkByUser = byUser;
                Console.WriteLine($" CheckForUpdatesAsync {DateTime.Now.TimeOfDay.ToString()}, updater guid {guid}");
                var res = await ElectronNET.API.Electron.AutoUpdater.CheckForUpdatesAsync().ConfigureAwait(false);
                Console.WriteLine($" CheckForUpdatesAsync Result {res?.UpdateInfo?.Version ?? "error"}, updater guid {guid}");
                _logger.LogInformation($" CheckForUpdatesAsync Result {res?.UpdateInfo?.Version ?? "error or empty"}, updater guid {guid}");
            }
            catch (Exception e)
            {
                _logger.LogError("error durring the update: " + e.Message, e);
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;
                _timer.Start(); // the not-available handler that restarts the periodic check does not run
            }

            return true;
        }
        /// <summary>
        /// Only asks the working time service to stop and sync; the install then follows through
        /// OnAllStoppedAndSyncToAppUpdate and RunUpdateProcess.
        /// </summary>
        public void PrepareAndUpdate()
        {
            try
            {
                _logger.LogInformation(" Start download " + DateTime.Now.TimeOfDay.ToString());
                Console.WriteLine(" Start download " + DateTime.Now.TimeOfDay.ToString());

                _workingTimeService.StopAllAndSync();

            }
            catch (Exception e)
            {
                _logger.LogError("error durring the update: " + e.Message, e);
            }
        }
        public void CloseWindow()
        {
            _logger.LogInformation("close update msg window");
            if (_guardWindow != null)
            {
                _guardWindow.Destroy();
                if (_guardWindow != null)
                    _guardWindow = null;
            }
        }

        public async Task ShowPreviewWindowAsync()
        {
            // Fixed version strings are filled in only when blank, so real versions already known
            // are kept for the preview.
            if (string.IsNullOrWhiteSpace(CurrentAppVersion)) CurrentAppVersion = "2.1.3";
            if (string.IsNullOrWhiteSpace(NewAppVersion)) NewAppVersion = "2.1.4";
            IsUpdateDownloaded = false;
            // Forces the "available, not yet downloaded" state before the window opens in preview
            // mode.
            IsUpdateAvailable = true;
            await OpenUpdateMessageWindow(true).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike CheckIfUpdateIsAvailable, it leaves checkByUser and the timer untouched and
        /// returns whether the result carried a version.
        /// </summary>
        public async Task<bool> CheckUpdates()
        {
            try
            {
                Console.WriteLine($" CheckForUpdatesAsync {DateTime.Now.TimeOfDay.ToString()}, updater guid {guid}");
                var res = await ElectronNET.API.Electron.AutoUpdater.CheckForUpdatesAsync();
                Console.WriteLine($" CheckForUpdatesAsync Result {res?.UpdateInfo?.Version ?? "error"}, updater guid {guid}");
                _logger.LogInformation($" CheckForUpdatesAsync Result {res?.UpdateInfo?.Version ?? "error or empty"}, updater guid {guid}");
                return res?.UpdateInfo.Version != null;
            }
            catch (Exception e)
            {
                _logger.LogError("error durring the update: " + e.Message, e);
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;
            }

            return false;
        }

        /// <summary>
        /// Unregisters all global shortcuts, then calls QuitAndInstall only when a download
        /// finished. Otherwise it clears the flags and the guard so a later call can try again. Any
        /// exception clears the same state and exits the app.
        /// </summary>
        private void RunUpdateProcess()
        {
            if (_isUpdateProcessRunning)
            {
                _logger.LogInformation("RunUpdateProcess already in progress, skipping");
                return;
            }

            _isUpdateProcessRunning = true;
            try
            {
                Console.WriteLine(" Start QuitAndInstall");
                _logger.LogInformation("Start QuitAndInstall");

                // Unregister shortcuts before update to ensure clean state
                ElectronNET.API.Electron.GlobalShortcut.UnregisterAll();

                if (IsUpdateDownloaded)
                {
                    _logger.LogInformation("Calling QuitAndInstall");
                    // Arguments are isSilent false and isForceRunAfter true, so the installer is
                    // not silent and the app is restarted after installing.
                    ElectronNET.API.Electron.AutoUpdater.QuitAndInstall(false, true);

                    // Fallback: after delay, force exit .NET process (in case Electron hangs)
                    _ = Task.Run(async () =>
                    {
                        // Waits 10,000 ms, that is 10 seconds, before forcing the exit.
                        await Task.Delay(10000);
                        _logger.LogInformation("Force exit .NET process");
                        Environment.Exit(0);
                    });
                }
                else
                {
                    _logger.LogInformation("Update not downloaded");
                    IsUpdateDownloaded = false;
                    IsUpdateAvailable = false;
                    _isUpdateProcessRunning = false;
                }
            }
            catch (Exception e)
            {
                _logger.LogInformation("error durring the update: " + e.Message);
                _logger.LogError("error durring the update: " + e.Message, e);
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;
                _isUpdateProcessRunning = false;
                // On failure the app exits instead of continuing with half-released shortcuts.
                ElectronNET.API.Electron.App.Exit(0);
            }
        }

    }
}
