using System;
using System.Threading.Tasks;
using ElectronNET.API;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TimeTracking.Model;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Service;

public static class HotKeyService
{
    private static System.IServiceProvider? _serviceProvider;

    public static void Initialize(System.IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public static void RegisterHotKey()
    {
        // Toggles the main window from anywhere: a minimized window is restored, and a window in
        // any other state is minimized. Startup.Window must already exist before the shortcut
        // fires.
        Electron.GlobalShortcut.Register("CommandOrControl+Alt+K", async () =>
        {
            if (await Startup.Window.IsMinimizedAsync())
            {
                Startup.Window.Restore();
            }
            else
            {
                Startup.Window.Minimize();
            }
        });

        // When the app quits, every global shortcut is released, not only the one registered
        // above.
        Electron.App.WillQuit += async arg => await Task.Run(() =>
        {
            System.Console.WriteLine("UnregisterAll");
            Electron.GlobalShortcut.UnregisterAll();
        });
    }

    /// <summary>
    /// Starts the action on the thread pool without awaiting it, so the caller returns at once. An
    /// exception is logged when a logger factory can be resolved; otherwise it is dropped silently.
    /// </summary>
    private static void RunShortcutAction(string actionName, Func<Task> action)
    {
        Task.Run(async () =>
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                var logger = _serviceProvider?.GetService<ILoggerFactory>()?.CreateLogger(typeof(HotKeyService));
                logger?.LogError(ex, "Failed to run shortcut action: {ActionName}", actionName);
            }
        });
    }

    /// <summary>
    /// Yields null when there is no service provider, no TaskService, or no running task.
    /// </summary>
    private static WorkingTask? GetRunningTaskOrNull()
    {
        return _serviceProvider?.GetService<TaskService>()?.GetAnyRunningTask();
    }

    /// <summary>
    /// Shows the guard's preview window for the current running task, which may be null. If the
    /// service is not registered, the method returns without doing anything.
    /// </summary>
    private static async Task ShowLongWorkingSessionGuardAsync()
    {
        var service = _serviceProvider?.GetService<LongWorkingSessionGuardService>();
        if (service == null) return;

        await service.ShowPreviewWindowAsync(GetRunningTaskOrNull());
    }

    private static async Task ShowMidnightContinuationGuardAsync()
    {
        var service = _serviceProvider?.GetService<MidnightContinuationGuardService>();
        if (service == null) return;

        await service.ShowPreviewWindowAsync(GetRunningTaskOrNull());
    }

    private static async Task ShowMissingTaskMessageAsync()
    {
        var service = _serviceProvider?.GetService<MissingTaskMessageService>();
        if (service == null) return;

        await service.ShowPreviewWindowAsync(GetRunningTaskOrNull());
    }

    /// <summary>
    /// Unlike the three methods above, this preview and the update preview take no running task.
    /// </summary>
    private static async Task ShowWorkWithoutTimeRegisterGuardAsync()
    {
        var service = _serviceProvider?.GetService<WorkWithoutTimeRegisterGuardService>();
        if (service == null) return;

        await service.ShowPreviewWindowAsync();
    }

    private static async Task ShowUpdateMessageAsync()
    {
        var service = _serviceProvider?.GetService<UpdateProvider>();
        if (service == null) return;

        await service.ShowPreviewWindowAsync();
    }
}
