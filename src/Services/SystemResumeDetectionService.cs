/*
 * Detects when the machine wakes from sleep and raises OnSystemResumed with the UTC time and
 * Environment.TickCount64 taken at that moment. The constructor picks a backend by OS. On Windows
 * it subscribes to SystemEvents.PowerModeChanged. On Linux it starts a dbus-monitor child process
 * watching logind's PrepareForSleep signal and reads its stdout and stderr on background tasks.
 * Elsewhere it only logs. IsNativeDetectionSupported is cleared when setup fails, the child exits
 * or the read loop throws, so callers can fall back to a heuristic. Dispose unsubscribes, cancels
 * the token and kills the child.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TimeTracking.Services;

public class SystemResumeDetectionService : IDisposable
{
    private readonly ILogger<SystemResumeDetectionService> _logger;
    /// <summary>
    /// Set only after a successful subscription, so Dispose removes the handler only if it was
    /// added.
    /// </summary>
    private bool _subscribed;
    private Process? _linuxDbusMonitorProcess;
    private CancellationTokenSource? _linuxDbusMonitorCts;
    private Task? _linuxDbusMonitorReadTask;

    /// <summary>
    /// Subscribers receive the UTC wall-clock time and the millisecond tick count, both captured
    /// together at resume; exceptions they throw are logged and swallowed.
    /// </summary>
    public event Action<DateTime, long>? OnSystemResumed;
    /// <summary>
    /// Besides the constructor, it can be set to false later from background threads: the Exited
    /// handler and the read loop.
    /// </summary>
    public bool IsNativeDetectionSupported { get; private set; }

    public SystemResumeDetectionService(ILogger<SystemResumeDetectionService> logger)
    {
        _logger = logger;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            TrySubscribeWindowsPowerEvents();
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            TryStartLinuxDbusMonitor();
        }
        else
        {
            IsNativeDetectionSupported = false;
            _logger.LogInformation(
                "SystemResumeDetectionService: no native resume detection backend for current OS ({OSDescription}). Heuristic fallback (ClockSkewAnalyzer) will be used.",
                RuntimeInformation.OSDescription);
        }
    }

    private void TrySubscribeWindowsPowerEvents()
    {
        try
        {
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            _subscribed = true;
            IsNativeDetectionSupported = true;
            _logger.LogInformation("SystemResumeDetectionService: subscribed to SystemEvents.PowerModeChanged (Windows native backend)");
        }
        catch (Exception ex)
        {
            IsNativeDetectionSupported = false;
            _logger.LogError(ex, "SystemResumeDetectionService: failed to subscribe to SystemEvents.PowerModeChanged. Native resume detection disabled, heuristic fallback will be used.");
        }
    }

    private void TryStartLinuxDbusMonitor()
    {
        try
        {
            // Created before the process so both read tasks get a token that Dispose can cancel.
            _linuxDbusMonitorCts = new CancellationTokenSource();

            // The match rule limits output to PrepareForSleep signals from login1.Manager on the
            // system bus, so the reader mostly sees signal header lines and their single boolean
            // argument.
            _linuxDbusMonitorProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "dbus-monitor",
                    Arguments = "--system \"type='signal',interface='org.freedesktop.login1.Manager',member='PrepareForSleep'\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            _linuxDbusMonitorProcess.Exited += (_, _) =>
            {
				// No restart is attempted, so the flag stays false for the life of this instance.
				_logger.LogWarning("SystemResumeDetectionService: Linux D-Bus monitor process exited. Native detection disabled until app restart.");
				IsNativeDetectionSupported = false;
			};

            if (!_linuxDbusMonitorProcess.Start())
            {
                IsNativeDetectionSupported = false;
                _logger.LogWarning("SystemResumeDetectionService: failed to start Linux D-Bus monitor process. Heuristic fallback will be used.");
                return;
            }

            IsNativeDetectionSupported = true;
            _linuxDbusMonitorReadTask = Task.Run(() => ReadLinuxDbusSignalsAsync(_linuxDbusMonitorCts.Token));
            // Stderr is drained so its messages reach the log; the task is not kept, unlike the
            // stdout reader.
            _ = Task.Run(() => DrainLinuxDbusErrorAsync(_linuxDbusMonitorCts.Token));
            _logger.LogInformation("SystemResumeDetectionService: Linux native backend enabled via dbus-monitor (logind PrepareForSleep). Current OS: {OSDescription}", RuntimeInformation.OSDescription);
        }
        catch (Exception ex)
        {
            IsNativeDetectionSupported = false;
            _logger.LogError(ex, "SystemResumeDetectionService: failed to initialize Linux D-Bus monitor. Heuristic fallback will be used.");
        }
    }

    private async Task ReadLinuxDbusSignalsAsync(CancellationToken cancellationToken)
    {
        // A "boolean false" counts as a resume only after this loop has seen "boolean true". So
        // "true, false" emits once, and a second "false" emits nothing.
        bool preparingForSleep = false;

        try
        {
            // The loop ends on cancellation, on process exit, when the process field is null after
            // Dispose, or at end of stream when ReadLineAsync returns null; the token is checked
            // only between lines.
            while (!cancellationToken.IsCancellationRequested
                   && _linuxDbusMonitorProcess is { HasExited: false }
                   && await _linuxDbusMonitorProcess.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // Trimming removes the indentation dbus-monitor puts before argument lines, so the
                // exact comparisons below can match.
                var trimmed = line.Trim();

                // dbus-monitor prints signal arguments in separate lines:
                // boolean true   -> entering sleep
                // boolean false  -> resumed
                if (trimmed.Equals("boolean true", StringComparison.OrdinalIgnoreCase))
                {
                    preparingForSleep = true;
                    _logger.LogDebug("SystemResumeDetectionService: Linux logind signal PrepareForSleep=true detected.");
                    continue;
                }

                if (trimmed.Equals("boolean false", StringComparison.OrdinalIgnoreCase) && preparingForSleep)
                {
                    preparingForSleep = false;
                    EmitSystemResumed("linux-logind-dbus");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // app shutdown
        }
        catch (Exception ex)
        {
            IsNativeDetectionSupported = false;
            _logger.LogError(ex, "SystemResumeDetectionService: Linux D-Bus monitor read loop failed. Heuristic fallback will be used.");
        }
    }

    private async Task DrainLinuxDbusErrorAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested
                   && _linuxDbusMonitorProcess is { HasExited: false }
                   && await _linuxDbusMonitorProcess.StandardError.ReadLineAsync().ConfigureAwait(false) is { } errorLine)
            {
                // Blank stderr lines are skipped so they do not produce empty warnings.
                if (!string.IsNullOrWhiteSpace(errorLine))
                {
                    _logger.LogWarning("SystemResumeDetectionService Linux D-Bus monitor stderr: {ErrorLine}", errorLine);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // app shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SystemResumeDetectionService: Linux D-Bus stderr drain loop failed.");
        }
    }

    private void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Suspend and status-change notifications are only logged; only Resume reaches
        // EmitSystemResumed.
        if (e.Mode != PowerModes.Resume)
        {
            _logger.LogDebug("SystemResumeDetectionService: PowerModeChanged ignored, mode: {Mode}", e.Mode);
            return;
        }

        EmitSystemResumed("windows-systemevents");
    }

    private void EmitSystemResumed(string backend)
    {
        // The UTC time follows wall-clock changes, while TickCount64 counts milliseconds since
        // system start and does not.
        var resumeUtc = DateTime.UtcNow;
        var tickCount64 = Environment.TickCount64;
        _logger.LogInformation(
            "SystemResumeDetectionService: native resume detected. Backend:{Backend}, ResumeUtc:{ResumeUtc:yyyy-MM-dd HH:mm:ss.fff}, TickCount64:{TickCount64}",
            backend,
            resumeUtc,
            tickCount64);

        try
        {
            // The catch keeps a throwing subscriber from ending the Linux read loop or escaping
            // into the SystemEvents callback.
            OnSystemResumed?.Invoke(resumeUtc, tickCount64);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SystemResumeDetectionService: error in OnSystemResumed handler(s).");
        }
    }

    /// <summary>
    /// Unsubscribing first stops new Windows resume events; cancelling before the kill lets the
    /// loops stop at their next check.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed)
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            _subscribed = false;
        }

        if (_linuxDbusMonitorCts != null)
        {
            _linuxDbusMonitorCts.Cancel();
            _linuxDbusMonitorCts.Dispose();
            _linuxDbusMonitorCts = null;
        }

        if (_linuxDbusMonitorProcess != null)
        {
            try
            {
                if (!_linuxDbusMonitorProcess.HasExited)
                {
                    // The process can exit between the HasExited check and Kill, which then
                    // throws; that case is only logged at debug level.
                    _linuxDbusMonitorProcess.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "SystemResumeDetectionService: failed to stop Linux D-Bus monitor process cleanly.");
            }
            finally
            {
                // Runs even when Kill threw, so the handle is always released and the field
                // nulled; the read loops then see null and stop.
                _linuxDbusMonitorProcess.Dispose();
                _linuxDbusMonitorProcess = null;
            }
        }

        // The reader task is not awaited; its loop ends on its own once the stream closes or the
        // field is null.
        _linuxDbusMonitorReadTask = null;
    }
}
