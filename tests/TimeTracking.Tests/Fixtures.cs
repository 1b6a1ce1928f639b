using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PuppeteerSharp;
using TimeTracking.Model;
using TimeTracking.Services;
using Xunit;

// Each collection starts the program with its stand-ins (and Chromium); run one at a time, so their timings do not crowd each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TimeTracking.Tests;

/// <summary>
/// The program hosted in the test process, as Electron.NET starts it (Program, Startup), talking to the
/// Electron host stand-in and the Rennetia backend stand-in on loopback ports.
/// </summary>
public sealed class AppFixture : IDisposable
{
    public ChildProcess Backend { get; }
    public ChildProcess Host { get; }
    public string BackendUri { get; }
    public IWebHost WebHost { get; }
    public IServiceProvider Services => WebHost.Services;

    public AppFixture()
    {
        // The backend starts first because its address goes to both the host and the program.
        Backend = StandIns.StartBackend(out var backendUri);
        BackendUri = backendUri;
        // With launchApp false the host does not start the program. This process starts it at the
        // next steps, so the program's services can be resolved here through Get.
        Host = StandIns.StartHost(StandIns.NewUserDataDir(), launchApp: false, backendUri);
        // The program can only connect once it has the socket port that the host prints.
        // WaitForLine blocks until that line appears.
        var socketPort = Host.WaitForLine(@"listening on 127\.0\.0\.1:(\d+)").Groups[1].Value;
        // The web port is a free port chosen for each run, so it cannot clash with another program
        // still listening.
        WebHost = Program.CreateWebHostBuilder(new[]
        {
            $"/electronPort={socketPort}", $"/electronWebPort={StandIns.FreePort()}", $"--rennetiaApiUri={BackendUri}"
        }).Build();
        WebHost.Start();
        // Tests begin only after the program has connected to the host and its first window is
        // open.
        Host.WaitForLine("window 1 opened");
    }

    /// <summary>
    /// GetRequiredService throws on an unregistered service, so a missing registration fails the
    /// test at this call rather than later on a null.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>Signs in through the program's own AuthService and stops what a previous test left running, here and on the backend.</summary>
    public async Task LoginAsync(string user = "anna@rennetia.local", string password = "anna123")
    {
        // The program synchronises in the background after each start and stop; a reverse sync still under way from
        // the previous test would apply a snapshot taken before this test's entries.
        Thread.Sleep(1000);
        var result = await Get<IAuthService>().Login(new LoginModel { Email = user, Password = password });
        Assert.True(result.Successful, result.error_description);
        // Closes any entry left running locally, marked as synchronized, before the backend's open
        // entries are closed below.
        Get<WorkingTimeService>().StopTask(0, FinishStatus.FinishByUser, synchronized: true);
        // Only the last five days are fetched, so an entry still open from earlier than that stays
        // open.
        var saved = await BackendAsync(HttpMethod.Get, $"api/working_time/fetch?dateFrom={DateTime.Today.AddDays(-5):yyyy-MM-dd}&own=1", null, user, password);
        // An entry with finished 0 is still running. Each one is saved as finished, with its stop
        // time equal to its start and the revision the backend returned.
        foreach (var entry in saved!.AsArray().Where(e => (int)e!["finished"]! == 0))
        {
            await BackendAsync(HttpMethod.Post, "api/working_time/save", new
            {
                working_time = new { id = (int)entry!["id"]!, revision = (int)entry["revisionId"]!, timeAmount = 1, startDateTime = (string)entry["startDateTime"], stopDateTime = (string)entry["startDateTime"], finished = 1, status = 1 }
            }, user, password);
        }
    }

    /// <summary>Calls the backend stand-in directly, as another client of the same user would.</summary>
    public async Task<JsonNode> BackendAsync(HttpMethod method, string route, object body = null, string user = "anna@rennetia.local", string password = "anna123")
    {
        // Routes are relative, so BackendUri must end with '/'. Without it, Uri drops the last
        // path segment when it combines the two.
        using var http = new HttpClient { BaseAddress = new Uri(BackendUri) };
        // A new password-grant token is fetched on every call, so the helper keeps no state and
        // works for any user.
        var token = await http.PostAsync("oauth/v2/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "password", ["username"] = user, ["password"] = password,
            ["client_id"] = "timetracking-desktop", ["client_secret"] = "local-stand-in-secret"
        }));
        var accessToken = (string)JsonNode.Parse(await token.Content.ReadAsStringAsync())!["access_token"];
        // The token travels in the query string. A route that already has a query gets '&', e.g.
        // "a?x=1" becomes "a?x=1&access_token=…".
        var request = new HttpRequestMessage(method, $"{route}{(route.Contains('?') ? '&' : '?')}access_token={accessToken}");
        if (body != null) request.Content = JsonContent.Create(body);
        var response = await http.SendAsync(request);
        // The body is parsed whatever the status code, so error responses reach the caller as
        // JSON.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The condition is checked before the deadline, so one that is already true returns at once,
    /// even with timeoutSeconds 0. Otherwise it polls every 200 ms.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int timeoutSeconds = 30, string because = "condition")
    {
        var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.Now > deadline) throw new TimeoutException("Timed out waiting for " + because);
            Thread.Sleep(200);
        }
    }

    public static List<WorkTime> WorkTimes()
    {
        // Opens the program's own Context, so it reads the database the program writes. Rows come
        // back in Id order so tests can index them.
        using var db = new Context();
        return db.WorkTime.AsNoTracking().OrderBy(w => w.Id).ToList();
    }

    public void Dispose()
    {
        Host.Dispose();
        Backend.Dispose();
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }

/// <summary>
/// The program started by the Electron host stand-in in a process of its own, as a user starts it,
/// and headless Chromium on the window URLs the host logs.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
    public ChildProcess Backend { get; }
    public ChildProcess Host { get; }
    /// <summary>
    /// Each fixture gets its own user-data directory, so the program creates its database there
    /// rather than reusing one from another run.
    /// </summary>
    public string UserData { get; } = StandIns.NewUserDataDir();
    public string Url { get; }
    public IBrowser Browser { get; }

    public ProgramFixture()
    {
        Backend = StandIns.StartBackend(out var backendUri);
        Host = StandIns.StartHost(UserData, launchApp: true, backendUri);
        // The URL of the first window comes from the host's log, because the program runs as a
        // separate process.
        Url = Host.WaitForLine(@"window 1 opened: (\S+)").Groups[1].Value;
        // The constructor blocks on the launch because fixture constructors cannot be async. The
        // flags turn off Chromium's own background traffic.
        Browser = Puppeteer.LaunchAsync(new LaunchOptions
        {
            ExecutablePath = "/usr/bin/chromium",
            Headless = true,
            Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync" }
        }).GetAwaiter().GetResult();
    }

    /// <summary>Opens a window URL in the browser once Blazor has rendered the selector.</summary>
    public async Task<IPage> OpenAsync(string url, string selector)
    {
        var page = await Browser.NewPageAsync();
        await page.GoToAsync(url);
        await page.WaitForSelectorAsync(selector, new WaitForSelectorOptions { Timeout = 30000 });
        return page;
    }

    /// <summary>The main window, signed in as the given user (Login page filled in as a person does).</summary>
    public async Task<IPage> SignedInAsync(string user = "piotr@rennetia.local", string password = "piotr123")
    {
        // Matches either the login form or a task. The program keeps its sign-in between pages, so
        // a new page may already be signed in.
        var page = await OpenAsync(Url, "#username, .task-item");
        if (await page.QuerySelectorAsync("#username") != null)
        {
            await page.TypeAsync("#username", user);
            await page.TypeAsync("#password", password);
            await page.ClickAsync("button[type=submit]");
        }
        await page.WaitForSelectorAsync(".task-item", new WaitForSelectorOptions { Timeout = 30000 });
        return page;
    }

    public static async Task<string> TextAsync(IPage page, string selector = "body") =>
        System.Text.RegularExpressions.Regex.Replace(await page.EvaluateFunctionAsync<string>("s => document.querySelector(s)?.innerText ?? ''", selector), @"\s+", " ");

    public static async Task<int> CountAsync(IPage page, string selector) =>
        await page.EvaluateFunctionAsync<int>("s => document.querySelectorAll(s).length", selector);

    public static async Task WaitForTextAsync(IPage page, string text) =>
        await page.WaitForFunctionAsync("t => document.body.innerText.includes(t)", new WaitForFunctionOptions { Timeout = 30000 }, text);

    public void Dispose()
    {
        Browser.CloseAsync().GetAwaiter().GetResult();
        Host.Dispose();
        Backend.Dispose();
    }
}

[CollectionDefinition("program")]
public class ProgramCollection : ICollectionFixture<ProgramFixture> { }
