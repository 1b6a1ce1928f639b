/*
 * Configures the ASP.NET Core host behind an Electron.NET desktop window. ConfigureServices wires
 * NLog into Microsoft.Extensions.Logging and registers Blazor Server, a named HTTP client, a
 * notification helper chosen by operating system, the app's singleton services and two Quartz cron
 * jobs. Configure then builds the request pipeline and resolves key singletons. It waits for the
 * local SQLite store and creates a frameless always-on-top window in the work area's bottom-right
 * corner on a background task. It also sets up the tray, hotkeys, IPC handlers and login start.
 * The static Window field is shared by the window task, the tray menu and the blur, tray-click and
 * close handlers.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;

using System.Net.Http.Headers;
using System.Runtime.InteropServices;

using TimeTracking.API;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TimeTracking.Providers;
using System.Threading.Tasks;
using System.Linq;
using System.Configuration;
using NLog;
using NLog.Extensions.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using TimeTracking.Scheduler;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using TimeTracking.QuartzScheduler.Schedulers;
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Toolkit.Uwp.Notifications;
using TimeTracking.Helpers;
using System.Threading;
using TimeTracking.Service;
using TimeTracking.Services;

namespace TimeTracking
{
    /// <summary>
    /// The host creates this with the app configuration and calls ConfigureServices before
    /// Configure; fields set in Configure (updateProvider, _appStateEventHelper) are read later by
    /// the event handlers.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Static so that every handler below reaches the same window; it stays null until
        /// CreateWindowAsync completes on the background task, and the close handler sets it back
        /// to null.
        /// </summary>
        public static BrowserWindow Window;
        private AppStateEventHelper _appStateEventHelper;
        /// <summary>
        /// Fixed window size in pixels, also used as the maximum size and to anchor the window to
        /// the right and bottom edges of the work area.
        /// </summary>
        private int Width = 550;
        private int Height = 800;
		

        /// <summary>
        /// Set in Configure from the container and read by CheckUpdateAfterAppIsReady once Electron
        /// raises Ready.
        /// </summary>
        private UpdateProvider updateProvider = null;
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            // Quits the Electron app when its last window closes, so the process does not outlive
            // its windows.
            Electron.App.WindowAllClosed += () => {
                Electron.App.Quit();
            };
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
			// Loads nlog.config and gets a logger named after this class for the startup messages
			// below.
			var logger = LogManager.Setup()
							.LoadConfigurationFromFile("nlog.config")
							.GetCurrentClassLogger();
            // Register Microsoft.Extensions.Logging first
            services.AddSingleton<Microsoft.Extensions.Logging.ILoggerFactory, Microsoft.Extensions.Logging.LoggerFactory>();
            // Open generic registration, so any ILogger<T> resolves to a Logger<T> built from the
            // singleton factory.
            services.AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>));
            
            // Configure NLog to work with Microsoft.Extensions.Logging
            services.AddLogging(loggingBuilder =>
            {
                // Clearing the default providers leaves NLog as the only sink, and records below
                // Information are dropped before they reach it.
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
                loggingBuilder.AddNLog();
            });
			// Sets the NLog variable basedir to the user's Documents folder, blocking on
			// Electron's async path lookup with .Result, so targets in nlog.config that use the
			// variable resolve under that folder.
			NLog.LogManager.Configuration.Variables["basedir"] = Electron.App.GetPathAsync(PathName.Documents).Result;
            logger.Info("Electron AppData path: " + Electron.App.GetPathAsync(PathName.AppData).Result);
			logger.Info($"Logger basedir: {NLog.LogManager.Configuration.Variables["basedir"] }");
			logger.Info("Electron AppData path: " + Electron.App.GetPathAsync(PathName.AppData).Result);
            logger.Info("Electron Exe path: " + Electron.App.GetPathAsync(PathName.Exe).Result);
            services.AddElectron();
            services.AddRazorPages();
            // Disconnected Blazor circuits are kept for up to 12 hours, with at most 100 retained,
            // so a client that reconnects within that time can resume its circuit state.
            services.AddServerSideBlazor(options =>
            {
                // increase timeout
                options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromHours(12);
                options.DisconnectedCircuitMaxRetained = 100;
            })
    .AddHubOptions(options =>
    {
        // The server pings every 15 s, a client is treated as gone after 2 minutes with no
        // messages, and the handshake may take up to 30 s.
        options.KeepAliveInterval = TimeSpan.FromSeconds(15); // Reduce keep-alive interval
        options.ClientTimeoutInterval = TimeSpan.FromMinutes(2); // Increase client timeout
        options.HandshakeTimeout = TimeSpan.FromSeconds(30); // Increase handshake timeout
    });

            
            services.AddOptions();
            services.AddAuthorizationCore();

            // Named client whose base address comes from configuration; if the key is missing,
            // GetValue returns null and the Uri constructor throws when the client is built. Each
            // request carries the app-version header, times out after 15 s and passes through
            // ApiCommunicationHandler.
            services.AddHttpClient("rennetiaApi", c =>
            {
                c.BaseAddress = new Uri(Configuration.GetValue<string>("rennetiaApiUri"));
                c.DefaultRequestHeaders.Add("Accept", "*/*");
                c.Timeout = TimeSpan.FromSeconds(15);
                c.DefaultRequestHeaders.Add("app-version", "2.0.0");
            }).AddHttpMessageHandler<TimeTracking.API.ApiCommunicationHandler>();

            services.AddSingleton<TimeTracking.Services.ApiCommunicationState>();
            // The handler must be registered for AddHttpMessageHandler to resolve it; transient
            // lets the client factory create a new instance for each handler pipeline it builds.
            services.AddTransient<TimeTracking.API.ApiCommunicationHandler>();

            services.AddSingleton<MessageWindowFactory>();
            services.AddSingleton<MissingTaskMessageService>();

            // On Windows the concrete helper is a singleton and INotificationHelper forwards to
            // that same instance, so both types resolve to one object; other platforms use
            // ElectronNotificationHelper.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                services.AddSingleton<WindowsNotificationHelper>();
                services.AddSingleton<INotificationHelper>(sp => sp.GetRequiredService<WindowsNotificationHelper>());
            }
            else
            {
                services.AddSingleton<INotificationHelper, ElectronNotificationHelper>();
            }

            // Singletons
            services.AddSingleton<LocalStoreSQLiteProvider>(); //keep local persistence
            services.AddSingleton<InactivityGapDetector>();
            services.AddSingleton<ClockSkewAnalyzer>();
            services.AddSingleton<TimeTracking.Helpers.AppStateEventHelper>();
            services.AddSingleton<TrayService>();
            services.AddSingleton<IAuthService, AuthService>();
            // Blazor's AuthenticationStateProvider is replaced by one app-wide singleton, so every
            // circuit sees the same authentication state.
            services.AddSingleton<AuthenticationStateProvider, ApiAuthenticationStateProvider>();
            services.AddSingleton<UserProfileService>();
            services.AddSingleton<UserProfileSyncService>();
            services.AddSingleton<NotificationService>();
            services.AddSingleton<RennetiaApiWrapper>();
            services.AddSingleton<WorkingTimeService>();
            services.AddSingleton<LocalizationService>();
            services.AddSingleton<WorkingTimePeriodicReportService>();
            services.AddSingleton<TaskService>();

            services.AddSingleton<TimeGuardCoordinationService>();
            services.AddSingleton<SystemResumeDetectionService>();

            services.AddSingleton<HibernationGuardService>();
            services.AddSingleton<MidnightContinuationGuardService>();
            services.AddSingleton<ClocksDifferenceGuardService>();
            services.AddSingleton<LongWorkingSessionGuardService>();
            services.AddSingleton<WorkWithoutTimeRegisterGuardService>();

            services.AddSingleton<UpdateProvider>();




            // Register Jobs
            services.AddSingleton<MidnigthWorkTimeSchitchService>();
            services.AddSingleton<NotificationRefreshJob>();

            // Scheduled Jobs

            services.AddHostedService<QuartzHostedService>();

            // Quartz creates jobs through SingletonJobFactory; the two job types scheduled below
            // are registered as singletons above.
            services.AddSingleton<IJobFactory, SingletonJobFactory>();
            services.AddSingleton<ISchedulerFactory, StdSchedulerFactory>();

            // Scheduler
            services.AddSingleton<JobSchedule>(new JobSchedule(
                jobType: typeof(MidnigthWorkTimeSchitchService),
                cronExpression: "0 0 0 1/1 * ? *")); // run every day at midnight

            // Each JobSchedule is a separate singleton, so resolving IEnumerable<JobSchedule>
            // yields both. In Quartz's seven-field cron seconds come first, so "0 * * * * ? *"
            // fires at second 0 of every minute.
            services.AddSingleton<JobSchedule>(new JobSchedule(
                jobType: typeof(NotificationRefreshJob),
                cronExpression: "0 * * * * ? *")); // run every minute

            LogManager.Setup().LoadConfigurationFromFile("nlog.config");

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            var logger = NLog.LogManager.Setup()
                .LoadConfigurationFromFile("nlog.config")
                .GetCurrentClassLogger();
            // Development shows full exception details; otherwise unhandled errors are re-executed
            // against /Error and HSTS headers are added.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }

            app.UseHttpsRedirection();
            // Every static file response carries no-cache headers, so the window fetches scripts,
            // styles and images again instead of reusing cached copies.
            app.UseStaticFiles(new StaticFileOptions
            {
                OnPrepareResponse = ctx =>
                {
                    ctx.Context.Response.Headers.Append("Cache-Control", "no-cache, no-store, must-revalidate");
                    ctx.Context.Response.Headers.Append("Pragma", "no-cache");
                    ctx.Context.Response.Headers.Append("Expires", "0");
                }
            });

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                // Any path not matched by the hub or a page falls back to _Host, so Blazor routes
                // still load when a deep URL is requested directly.
                endpoints.MapBlazorHub();
                endpoints.MapRazorPages();
                endpoints.MapFallbackToPage("/_Host");

            });
           

            // Windows gets .ico files and other platforms .png, both under wwwroot of the current
            // working directory; the grey variant is used for the tray icon.
            string icoPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png");
            string icoPathGrey = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "iconGrey.ico" : "iconGrey.png");

            updateProvider = app.ApplicationServices.GetService<UpdateProvider>();            

            // Resolving these singletons here creates them at startup rather than on their first
            // use by a page or job.
            var longWorkingSessionGuardService = app.ApplicationServices.GetService<LongWorkingSessionGuardService>();
            var workWithoutTimeRegisterGuardService = app.ApplicationServices.GetService<WorkWithoutTimeRegisterGuardService>();
            var trayService = app.ApplicationServices.GetService<TrayService>();
            // Refresh the computation to track Hibernaion events
            var hibernationGuardService = app.ApplicationServices.GetService<HibernationGuardService>();
            _appStateEventHelper = app.ApplicationServices.GetService<TimeTracking.Helpers.AppStateEventHelper>();

            // Blocks until Electron returns the primary display's work area, which places the
            // window below.
            var sizes = Electron.Screen.GetPrimaryDisplayAsync().GetAwaiter().GetResult().WorkAreaSize;

            // Check for updates on Windows and macOS
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Update checks are wired only on Windows and macOS and start when Electron raises
                // Ready; the async lambda is effectively async void, so failures are caught inside
                // CheckUpdateAfterAppIsReady.
                Electron.App.Ready += async () =>
                {
                    logger.Info("Electron.App.Ready");
                    await CheckUpdateAfterAppIsReady().ConfigureAwait(false);
                };
            }

            // With a 1920×1040 work area, X = 1920 − 550 = 1370 and Y = 1040 − 800 − 5 = 235, so
            // the window sits flush right and 5 px above the work area's bottom edge.
            var browserWindow = new BrowserWindowOptions
            {
                Width = Width,
                Height = Height,
                MaxHeight = Height,
                MaxWidth = Width,
                SkipTaskbar = true,
                AlwaysOnTop = true,
                Movable=false,
                Fullscreenable = false,    
                Resizable = false,
                Frame = false,
                HasShadow = false,
                Title = "CyvoFen",
                X = sizes.Width - Width,
                Y = sizes.Height - Height - 5,
                TitleBarStyle = TitleBarStyle.hidden
            };

            browserWindow.Icon = icoPath;

            // Polls IsReady once per second for at most 130 tries, about 130 s, blocking startup;
            // if the store is still not ready, the loop simply ends and startup continues.
            var local = app.ApplicationServices.GetService<LocalStoreSQLiteProvider>();
            int controlNumber = 0;
            while (!local.IsReady && controlNumber < 130)
            {
                controlNumber += 1;
                logger.Info($"{controlNumber}, {local.IsReady}");
                Thread.Sleep(1000);
            }

            // We initialize the service to make the initial calculation of elapsed time since the last checkin
            WorkingTimeService workingTimeService = app.ApplicationServices.GetService<WorkingTimeService>();
            // Runs after the readiness wait, so the store has reported ready or the wait has timed
            // out before this first calculation.
            workingTimeService.LastConf();

            // Initialize user profile sync service after HTTP context is ready
            UserProfileSyncService? syncService = app.ApplicationServices.GetService<UserProfileSyncService>();
            // GetService returns null for an unregistered type, in which case initialization is
            // skipped.
            syncService?.Initialize();

            // Create the main window on a background thread
            Task.Run(async () =>
            {
                // Runs off the configuring thread so Configure can finish without awaiting the
                // window; until this assignment completes, the blur and tray-click handlers see a
                // null Window and do nothing.
                Window = await Electron.WindowManager.CreateWindowAsync(browserWindow, "http://localhost");
                var mainWindow = Electron.WindowManager.BrowserWindows.First();
                // Clears the cache and stored web data of the first tracked window's session on
                // every start, so nothing from an earlier run is reused.
                await mainWindow.WebContents.Session.ClearCacheAsync();
                await mainWindow.WebContents.Session.ClearStorageDataAsync();

                Window.OnBlur += Window_OnBlur;
                // Closing the main window ends the whole process, not only the Electron side.
                Window.OnClosed += () =>
                {
                    Electron.App.Exit(0);
                    Environment.Exit(0);
                    Electron.App.Quit();
                    Window = null;
                };
                Window.RemoveMenu();

                // A crashed renderer or a "process-hang" IPC message logs an error and reloads the
                // window rather than exiting.
                Window.WebContents.OnCrashed += (killed) =>
                {
                    logger.Error("Window.WebContents.OnCrashed " + killed.ToString());
                    Window.Reload();
                };
                Electron.IpcMain.On("process-hang", (args) =>
                {
                    logger.Error("Window.WebContents.process-hang " + args.ToString(), args);
                    Window.Reload();
                });

                // Applies the fixed size again after creation and setup.
                Window.SetSize(Width, Height);
            });

            // The tray menu is built only off macOS and only when the tray has no items yet, which
            // keeps it from being shown twice; on macOS the tray is destroyed.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
             && Electron.Tray.MenuItems.Count == 0) // Only if not Mac OS
            {
                MenuItem eOpen = new MenuItem { Label = "Open", Click = () => Window.Restore() };
                MenuItem eMinimize = new MenuItem { Label = "Minimize", Click = () => Window.Minimize() };
                MenuItem eClose = new MenuItem { Label = "Exit", Click = () => Window.Close() };
                Electron.Tray.Show(icoPathGrey, new MenuItem[] { eOpen, eMinimize, eClose });
                Electron.Tray.SetToolTip("Rennetia Time Tracker");
                Electron.Tray.OnClick += Tray_OnClick;
            }
            else
            {
                Electron.Tray.Destroy(); // If is Mac OS just destroy the tray.
            }

            // Initialize hands the static HotKeyService the root provider before RegisterHotKey is
            // called.
            TimeTracking.Service.HotKeyService.Initialize(app.ApplicationServices);
            TimeTracking.Service.HotKeyService.RegisterHotKey();

            // When the renderer sends "closeQuestion", all global shortcuts are released before
            // the app exits.
            Electron.IpcMain.On("closeQuestion", (args) =>
            {
                Electron.GlobalShortcut.UnregisterAll();
                Electron.App.Exit(0);
            });

            // Registers the app to open at user login on every launch.
            Electron.App.SetLoginItemSettings(new LoginSettings
            {
                OpenAtLogin = true
            });

            // Blocks on Electron's version lookup so it can be logged.
            var currentAppVersion = Electron.App.GetVersionAsync().Result;
            logger.Info("current app version " + currentAppVersion + ", db version: ");

            var notificator = app.ApplicationServices.GetService<INotificationHelper>();
            // If no notification helper resolves, Configure ends here; this is its last step, so
            // nothing else is skipped.
            if(notificator == null) return;
            notificator.SubscribeToNotificationActivation();
        }

        /// <summary>
        /// Catches and logs every exception, because this is awaited from the async Ready handler,
        /// where an escaping exception would not reach the caller.
        /// </summary>
        private async Task CheckUpdateAfterAppIsReady() {
            NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
            try
            {
                logger.Info("CheckIfUpdateIsAvailable");
                await updateProvider.CheckIfUpdateIsAvailable(false).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                logger.Error(e, "CheckUpdateAfterAppIsReady");
            }
        }

        /// <summary>
        /// Async void as an event handler, so the try/catch is what keeps exceptions from escaping.
        /// It minimizes only when the window exists, is not already minimized and work time is
        /// counting; otherwise the window stays visible after losing focus.
        /// </summary>
        private async void Window_OnBlur()
        {
            try
            {
                
                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger.Debug("Window_OnBlur");
                logger.Debug("is window null ? " + (Window != null ? "No" : "Yes"));

                if (Window != null)
                {
                    if (!await Window.IsMinimizedAsync())
                    {
                        if (_appStateEventHelper.IsWorkTimeCounting)
                        {
                            Window.Minimize();
                            logger.Debug("Window_OnBlur Minimize");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log or handle the exception appropriately
                Console.WriteLine("Error in Window_OnBlur: " + ex.Message);

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger.Error(ex, "Window_OnBlur");
            }
        }

        /// <summary>
        /// Toggles the window: a minimized window is restored and any other state minimizes it;
        /// nothing happens before the window exists or after closing sets it to null.
        /// </summary>
        private async void Tray_OnClick(TrayClickEventArgs arg1, Rectangle arg2)
        {
            if (Window != null)
            {
                if (await Window.IsMinimizedAsync())
                {
                    Window.Restore();
                }
                else
                {
                    Window.Minimize();
                }
            }
        }
    }
}
