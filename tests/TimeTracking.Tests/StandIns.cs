/*
 * Helpers that start the external processes the end-to-end tests drive, and that collect their
 * output. StartBackend launches the built backend under stubs on a port found by FreePort and
 * waits until it accepts TCP connections. StartHost runs the Node host script and uses environment
 * variables to point it at a user data directory, the program's build output and the backend URI.
 * Both return a ChildProcess, which gathers stdout and stderr lines from event threads into one
 * locked list that WaitForLine polls, and which kills the whole process tree on Dispose.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace TimeTracking.Tests;

/// <summary>A process the tests start (a stand-in, or the program through the Electron host stand-in); its output lines are kept.</summary>
public sealed class ChildProcess : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Stdout and stderr lines in arrival order. The output events fire on other threads, so every
    /// access locks this list.
    /// </summary>
    private readonly List<string> lines = new();

    public ChildProcess(string fileName, string arguments, string workingDirectory, IDictionary<string, string> environment = null)
    {
        // UseShellExecute must be false for stream redirection and the Environment entries to take
        // effect. Stdin is redirected so Send can write commands.
        var info = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        // Given variables are added to the inherited environment or replace entries in it.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) info.Environment[key] = value;
        process = Process.Start(info)!;
        // Handlers are attached before the asynchronous reads begin, so no early line is lost.
        process.OutputDataReceived += Keep;
        process.ErrorDataReceived += Keep;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    private void Keep(object sender, DataReceivedEventArgs e)
    {
        // A null Data marks the end of a stream and is not stored.
        if (e.Data != null) lock (lines) lines.Add(e.Data);
    }

    public string[] Lines
    {
        // Returns a copy, so callers can enumerate it while lines keep arriving.
        get { lock (lines) return lines.ToArray(); }
    }

    public bool HasExited => process.HasExited;

    /// <summary>Waits for the first line (from line <paramref name="from"/> on) that matches the pattern.</summary>
    public Match WaitForLine(string pattern, int from = 0, int timeoutSeconds = 60)
    {
        // Rescans from index from every 100 ms. Passing the current Lines length before an action
        // limits the match to output produced after that action. On timeout the last 30 lines go
        // into the exception message.
        var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
        while (DateTime.Now < deadline)
        {
            var match = Lines.Skip(from).Select(l => Regex.Match(l, pattern)).FirstOrDefault(m => m.Success);
            if (match != null) return match;
            Thread.Sleep(100);
        }
        throw new TimeoutException($"No line matching '{pattern}'. Last lines:\n" + string.Join("\n", Lines.TakeLast(30)));
    }

    public void Send(string command) => process.StandardInput.WriteLine(command);

    public void Dispose()
    {
        // Kills the process together with its children, then waits up to ten seconds for it to
        // exit.
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.WaitForExit(10000);
    }
}

public static class StandIns
{
    public static readonly string RepoRoot = FindRepoRoot();
    /// <summary>
    /// The program's Debug build output, so the program must be built before tests that launch it.
    /// </summary>
    public static readonly string AppDir = Path.Combine(RepoRoot, "src", "bin", "Debug", "net10.0-windows10.0.17763.0");

    private static string FindRepoRoot()
    {
        // Walks up from the test binary directory to the first directory that holds
        // src/TimeTracking.csproj.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "src", "TimeTracking.csproj"))) dir = dir.Parent;
        return dir.FullName;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port. The listener is then stopped so the port
        // can be handed to another process.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string NewUserDataDir() => Directory.CreateTempSubdirectory("timetracking-userdata-").FullName;

    /// <summary>Starts the Rennetia backend stand-in on a free loopback port; returns it with its base URI.</summary>
    public static ChildProcess StartBackend(out string uri)
    {
        var port = FreePort();
        var dir = Path.Combine(RepoRoot, "stubs", "rennetia-api");
        // Runs the built backend with dotnet, listening on the chosen port with the stubs
        // directory as content root.
        var backend = new ChildProcess("dotnet", $"bin/Debug/net10.0/RennetiaApi.dll --urls http://127.0.0.1:{port} --contentRoot {dir}", dir);
        uri = $"http://127.0.0.1:{port}/";
        // Polls with a TCP connect every 200 ms for up to 60 seconds. The exception filter lets
        // the SocketException escape once the deadline passes or the backend has exited.
        var deadline = DateTime.Now.AddSeconds(60);
        while (true)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return backend;
            }
            catch (SocketException) when (DateTime.Now < deadline && !backend.HasExited)
            {
                Thread.Sleep(200);
            }
        }
    }

    /// <summary>Starts the Electron host stand-in; with <paramref name="launchApp"/> it launches the program as Electron does.</summary>
    public static ChildProcess StartHost(string userDataDir, bool launchApp, string backendUri)
    {
        // The launch flag is passed as 1 or 0, and the backend URI goes in its own variable.
        return new ChildProcess("node", "stubs/electron-host/main.js", RepoRoot, new Dictionary<string, string>
        {
            ["ELECTRON_HOST_USER_DATA_DIR"] = userDataDir,
            ["ELECTRON_HOST_LAUNCH_APP"] = launchApp ? "1" : "0",
            ["ELECTRON_HOST_APP_DIR"] = AppDir,
            ["rennetiaApiUri"] = backendUri
        });
    }
}
