using PuppeteerSharp;
using Xunit;
using static TimeTracking.Tests.ProgramFixture;

namespace TimeTracking.Tests;

/// <summary>The jobs a person does in the program's windows, in headless Chromium.</summary>
[Collection("program")]
public class ProgramTests
{
    private readonly ProgramFixture program;

    public ProgramTests(ProgramFixture program) => this.program = program;

    /// <summary>
    /// Clicks the first element matching the selector whose innerText contains the text. With the
    /// default empty text, the first match is clicked. With no match, find yields undefined and the
    /// page script throws.
    /// </summary>
    private static Task ClickAsync(IPage page, string selector, string text = "") => page.EvaluateFunctionAsync(
        "(s, t) => [...document.querySelectorAll(s)].find(e => e.innerText.includes(t)).click()", selector, text);

    /// <summary>
    /// Sets the value in the page and raises the event itself, so Blazor's binding sees the change.
    /// Bound fields default to change, and the search box needs input.
    /// </summary>
    private static Task SetValueAsync(IPage page, string selector, string value, string eventName = "change") => page.EvaluateFunctionAsync(
        "(s, v, n) => { const e = document.querySelector(s); e.value = v; e.dispatchEvent(new Event(n, { bubbles: true })); }", selector, value, eventName);

    /// <summary>
    /// The selector waits for whichever page renders first, the Login form or the task list,
    /// because a previous test may have left the program signed in.
    /// </summary>
    private async Task<IPage> SignedOutAsync()
    {
        var page = await program.OpenAsync(program.Url, "#username, .task-item");
        if (await page.QuerySelectorAsync("#username") == null)
        {
            await ClickAsync(page, ".dropdown-menu button", "Wyloguj");
            await page.WaitForSelectorAsync("#username");
            // The header then navigates to the main page, which redirects to Login once more: start from a fresh load.
            await page.GoToAsync(program.Url);
            await page.WaitForSelectorAsync("#username");
        }
        return page;
    }

    [Fact]
    public async Task StartShowsLoginAndRegistersTrayHotKeyLoginItemAndHandlers()
    {
        var host = program.Host;
        // These lines are logged while the program starts up, so all of them are searched from the
        // first line rather than from a count.
        host.WaitForLine("tray created: Open/Minimize/Exit");
        host.WaitForLine(@"shortcut registered: CommandOrControl\+Alt\+K");
        host.WaitForLine(@"login item set: \{""openAtLogin"":true");
        host.WaitForLine("ipc channel registered: process-hang");
        host.WaitForLine(@"event register-webContents-crashed \[1\]");
        Assert.True(File.Exists(Path.Combine(program.UserData, "SqLite1.db")));

        var page = await SignedOutAsync();
        Assert.Equal(new[] { "Polski", "English" }, await page.EvaluateExpressionAsync<string[]>("[...document.querySelectorAll('#language option')].map(o => o.text)"));
        await page.SelectAsync("#language", "en");
        await WaitForTextAsync(page, "Username");
        Assert.Contains("Password LOGIN", await TextAsync(page));
        await page.SelectAsync("#language", "pl");
        await WaitForTextAsync(page, "Nazwa użytkownika");

        // Both presses search from the same count: restored can only be logged after minimized, so
        // the second wait still needs the second press.
        var from = host.Lines.Length;
        host.Send("press CommandOrControl+Alt+K");
        host.WaitForLine("window 1 minimized", from);
        host.Send("press CommandOrControl+Alt+K");
        host.WaitForLine("window 1 restored", from);
    }

    [Fact]
    public async Task LoginShowsTheServersErrorsSignsInAndLogsOut()
    {
        var page = await SignedOutAsync();
        // Submitting the empty form must show the required-fields message before any server error
        // appears.
        await page.ClickAsync("button[type=submit]");
        await WaitForTextAsync(page, "Username and password are required");

        // Values are set through the script rather than typed, so each step replaces the field
        // instead of adding to what is already there.
        await SetValueAsync(page, "#username", "piotr@rennetia.local");
        await SetValueAsync(page, "#password", "wrong");
        await page.ClickAsync("button[type=submit]");
        await WaitForTextAsync(page, "Invalid username and password combination");

        await SetValueAsync(page, "#password", "piotr123");
        await page.ClickAsync("button[type=submit]");
        await page.WaitForSelectorAsync(".task-item");

        await ClickAsync(page, ".dropdown-menu button", "Wyloguj");
        await page.WaitForSelectorAsync("#username");
    }

    [Fact]
    public async Task MainScreenShowsHeaderStatisticsTasksNotificationsAndFooter()
    {
        var page = await program.SignedInAsync();
        await WaitForTextAsync(page, "Nowy komentarz");
        await page.WaitForSelectorAsync(".avatar-container img[src='images/userAvatar.png']");

        var header = await TextAsync(page, ".app-main-top-header");
        Assert.Contains("Online", header);
        Assert.Contains(DateTime.Today.ToString("D", new System.Globalization.CultureInfo("pl-PL")), header);
        Assert.Contains("v 2.0.0", header);
        Assert.Contains("Wyloguj Sprawdź aktualizacje", header);
        var statistics = await TextAsync(page, ".app-main-top-container");
        foreach (var label in new[] { "Godziny dzisiaj", "W tym tygodniu", "W zeszłym tygodniu", "W tym miesiącu" }) Assert.Contains(label, statistics);
        // A started task leaves the list for the current-task panel, so the list and the panel are
        // counted together. With a task running, for example, that is 4 + 1 = 5.
        Assert.Equal(5, await CountAsync(page, ".task-item") + await CountAsync(page, ".app-main-current-task-container"));
        Assert.Contains("Termin", await TextAsync(page, ".notifications-list-container"));
        Assert.NotNull(await page.QuerySelectorAsync(".app-main-footer-container"));
    }

    [Fact]
    public async Task TaskListSearchFiltersPinsTooltipRefreshAndOpensTheTask()
    {
        var page = await program.SignedInAsync();
        // The input event filters while typing. One of the five tasks contains "wspornik", and
        // clearing the box brings all five back.
        await SetValueAsync(page, "input[name=search]", "wspornik", "input");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 1");
        Assert.Contains("Pilny wspornik", await TextAsync(page, ".task-item"));
        await SetValueAsync(page, "input[name=search]", "", "input");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 5");

        // The tooltip opens on mouseover, which the test raises directly because no real pointer
        // moves in headless mode.
        await page.EvaluateExpressionAsync("document.querySelector('.task-item').dispatchEvent(new MouseEvent('mouseover', { bubbles: true }))");
        await page.WaitForSelectorAsync(".tooltip-absolute.active");
        Assert.Contains("Projekt: ZETA", await TextAsync(page, ".tooltip-text"));

        await page.EvaluateExpressionAsync("[...document.querySelectorAll('.task-item')].find(e => e.innerText.includes('Przegląd dla Anny')).querySelector('.pin-btn').click()");
        await ClickAsync(page, ".app-main-filters-container button", "Przypięte");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 1");
        Assert.Contains("Przegląd dla Anny", await TextAsync(page, ".task-item"));
        // Unpinning while the pinned filter is still on must take the task off the list at once,
        // leaving zero items.
        await page.ClickAsync(".task-item .pin-btn");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 0");

        await ClickAsync(page, ".app-main-filters-container button", "Wszystkie");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 5");
        // Starting a task moves it into the current-task panel. Clicking the panel's middle opens
        // the task's dashboard link through the host, and the button stops the task again.
        await page.EvaluateExpressionAsync("[...document.querySelectorAll('.task-item')].find(e => e.innerText.includes('Rama maszyny')).querySelector('.start-btn').click()");
        await page.WaitForSelectorAsync(".app-main-current-task-container");
        var from = program.Host.Lines.Length;
        await page.ClickAsync(".app-main-current-task-container .middle-container");
        program.Host.WaitForLine(@"open external: http://127\.0\.0\.1:\d+/dashboard\?task=201&revision=2011$", from);
        await page.ClickAsync(".app-main-current-task-container .btn");
        await page.WaitForFunctionAsync("() => !document.querySelector('.app-main-current-task-container')");

        // The task stopped just above is the only one logged today, so this filter must show
        // exactly that one.
        await ClickAsync(page, ".app-main-filters-container button", "Dzisiaj rejestrowane");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.task-item').length == 1");
        Assert.Contains("Rama maszyny", await TextAsync(page, ".task-item"));
        await ClickAsync(page, ".app-main-filters-container button", "Wszystkie");
        // The loading state may come and go between two polls, so an observer records whether the
        // button's loading class or the footer's loading text ever appeared. The wait below needs
        // both, and also needs the loading to be over.
        await page.EvaluateExpressionAsync("""
            window.seen = [];
            new MutationObserver(() => {
                if (document.querySelector('.refresh-btn.loading')) window.seen.push('button');
                if (document.querySelector('.app-main-footer-container').innerText.includes('Ładowanie...')) window.seen.push('footer');
            }).observe(document.body, { subtree: true, attributes: true, childList: true, characterData: true })
            """);
        await page.ClickAsync(".refresh-btn");
        await page.WaitForFunctionAsync("() => window.seen.includes('button') && window.seen.includes('footer') && !document.querySelector('.refresh-btn.loading')");
        Assert.Equal(5, await CountAsync(page, ".task-item"));
        // Once loading has finished the footer is empty again and all five tasks are still listed.
        Assert.Equal("", await TextAsync(page, ".app-main-footer-container"));
    }

    [Fact]
    public async Task NotificationList_FiltersMarksReadAndUnreadMarksAllAndOpensInTheBrowser()
    {
        var page = await program.SignedInAsync();
        await WaitForTextAsync(page, "Nowy komentarz");
        // The notification list is filtered by type: PRZYPOMNIENIE leaves one item and AKTYWNOŚĆ
        // hides "Termin". Wszystkie shows both items again.
        await page.ClickAsync(".notification-top-bar-container");
        await ClickAsync(page, ".filters-container button", "PRZYPOMNIENIE");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.notification-item').length == 1");
        Assert.Contains("Termin", await TextAsync(page, ".notifications-list-container"));
        await ClickAsync(page, ".filters-container button", "AKTYWNOŚĆ");
        await WaitForTextAsync(page, "Nowy komentarz");
        Assert.DoesNotContain("Termin", await TextAsync(page, ".notifications-list-container"));
        await ClickAsync(page, ".filters-container button", "Wszystkie");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.notification-item').length == 2");

        // Clicking the icon of the one unread item marks it read. Clicking the first item's icon
        // afterwards marks it unread again, which brings the count back to 1.
        await page.ClickAsync(".notification-item.unread .icon-type");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.notification-item.unread').length == 0");
        await page.ClickAsync(".notification-item .icon-type");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.notification-item.unread').length == 1");
        // The mark-all control clears every unread item, and the top bar counter must say so.
        await page.ClickAsync(".mark-all");
        await page.WaitForFunctionAsync("() => document.querySelectorAll('.notification-item.unread').length == 0");
        Assert.Contains("0 nieprzeczytanych", await TextAsync(page, ".notification-top-bar-container"));

        var from = program.Host.Lines.Length;
        // Clicking a notification's name opens its dashboard link, this time carrying the item
        // number after the task and revision.
        await ClickAsync(page, ".notification-item .name-cnt", "Nowy komentarz");
        program.Host.WaitForLine(@"open external: http://127\.0\.0\.1:\d+/dashboard\?task=201&revision=2011&item=9101$", from);
    }

    [Fact]
    public async Task CheckUpdateOpensTheUpdateMessageThatSaysTheAppIsUpToDate()
    {
        var page = await program.SignedInAsync();
        var from = program.Host.Lines.Length;
        await ClickAsync(page, ".dropdown-menu button", "Sprawdź aktualizacje");

        // The update check opens a new window. Its number and URL are taken from the host's log so
        // the page can be opened in Chromium and the matching close line awaited.
        var window = program.Host.WaitForLine(@"window (\d+) opened: (\S+/UpdateMessage)$", from);
        var message = await program.OpenAsync(window.Groups[2].Value, ".btn");
        Assert.Contains("Aplikacja jest aktualna. Aktualna wersja aplikacji: 2.0.0", await TextAsync(message));
        await message.ClickAsync(".btn");
        // The message window's button must close that same window in the host, not merely the
        // Chromium page.
        program.Host.WaitForLine($"window {window.Groups[1].Value} closed", from);
    }
}
