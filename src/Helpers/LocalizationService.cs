/*
 * Serves translated UI text in two languages, Polish and English, from an in-memory table looked
 * up first by language code and then by dotted resource key. Callers choose a language through
 * SetLanguage. It normalizes loose codes through ResolveLanguageCode and raises OnLanguageChanged
 * only when the resolved code really changes, so subscribers can re-render. Lookups through Get or
 * the indexer try the current language, then Polish, then return the key itself.
 * CurrentCultureInfo maps the same current language to a formatting culture, so text and number or
 * date formatting switch together.
 */
using System.Globalization;

namespace TimeTracking.Services
{
    public class LocalizationService
    {
        /// <summary>
        /// Polish is the startup language, the result for unknown codes in ResolveLanguageCode, the
        /// fallback table in Get and the check in CurrentCultureInfo, so changing this constant
        /// changes all four behaviours at once.
        /// </summary>
        private const string DefaultLanguage = "pl";

        /// <summary>
        /// Both the outer and the inner dictionaries ignore case, so "EN" finds the English table
        /// and "common.ok" finds "Common.Ok". A key missing from the English table still shows
        /// Polish text through the fallback in Get. A key missing from the Polish table shows as
        /// the raw key while Polish is selected. Embedded newline characters split the stats labels
        /// into two lines where they are displayed.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _resources =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["en"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Common.Ok"] = "OK",
                    ["Common.Yes"] = "YES",
                    ["Common.No"] = "NO",
                    ["Common.Task"] = "Task",
                    ["Common.Project"] = "Project",
                    ["Common.Revision"] = "Revision",
                    ["Common.Category"] = "Category",
                    ["Common.Loading"] = "Loading...",

                    ["Login.Username"] = "Username",
                    ["Login.Password"] = "Password",
                    ["Login.Button"] = "LOGIN",
                    ["Login.Language"] = "Language",
                    ["Header.Logout"] = "Logout",
                    ["Header.CheckUpdate"] = "Check update",

                    ["Tasks.SearchPlaceholder"] = "search task",
                    ["Tasks.SubtaskBadge"] = "SUBT",
                    ["Tasks.TicketBadge"] = "TICK",

                    ["Tooltip.Project"] = "Project",
                    ["Tooltip.Revision"] = "Revision",
                    ["Tooltip.Task"] = "Task",
                    ["Tooltip.Category"] = "Category",

                    ["Notifications.More"] = "See more notifications",
                    ["Notifications.Less"] = "See less notifications",
                    ["Notifications.Activity"] = "ACTIVITY",
                    ["Notifications.Reminder"] = "REMINDER",

                    ["Stats.HoursToday"] = "Hours\ntoday",
                    ["Stats.ThisWeek"] = "This\nweek",
                    ["Stats.WeekAgo"] = "1 week\nago",
                    ["Stats.ThisMonth"] = "This\nmonth",
                    ["Stats.HoursLeft"] = "Hours\nleft",

                    ["Guard.WorkWithoutRegister"] = "You are not registering working time",
                    ["Guard.SystemClockChanged"] = "A system clock change was detected.\nWork time tracking will be stopped.\nPlease verify the correct date and time in your system settings.",
                    ["Guard.HibernationDetected"] = "System sleep detected.\nTime tracking was stopped at the shown time to ensure accurate logging.",
                    ["Guard.StartedAt"] = "started at",
                    ["Guard.StoppedAt"] = "was stopped at",
                    ["Guard.StoppedDueToClock"] = "was stopped due to detected system clock inconsistencies",
                    ["Guard.StoppedDueToHibernation"] = "was stopped because the system was likely in sleep/hibernation mode",
                    ["Guard.TaskUnavailable"] = "The task is no longer available",
                    ["Guard.StillWorking"] = "Are you still working on it?",
                    ["Guard.TimeLeft"] = "Time left to react:",
                    ["Guard.StoppedDueToInactivity"] = "due to lack of user activity",
                    ["Guard.EndNow"] = "End now",
                    ["Guard.EndAt"] = "End at",
                    ["Guard.MidnightApproachingStillWorkingOnTask"] = "Midnight is approaching. Are you still working on this task?",
                    ["Guard.MidnightPassed"] = "Midnight has passed.",
                    ["Guard.WorkedTime"] = "Worked time:",

                    ["Obsolete.Title"] = "Your application version is obsolete.",
                    ["Obsolete.Line1"] = "To continue, the application must be updated.",
                    ["Obsolete.Line2"] = "Please contact your administrator.",

                    ["Update.UpToDate"] = "Your application is up to date.",
                    ["Update.CurrentVersion"] = "Current app version:",
                    ["Update.NewVersion"] = "New app version:",
                    ["Update.DownloadingTitle"] = "Update download in progress...",
                    ["Update.DownloadingLine1"] = "The update will be installed after download.",
                    ["Update.DownloadingLine2"] = "During the update your work tracking will be stopped and saved.",
                    ["Update.InstallingTitle"] = "Installation in progress...",
                    ["Update.InstallingLine1"] = "The application will restart automatically once the update is complete.",

                    ["Error.Title"] = "Error.",
                    ["Error.Message"] = "An error occurred while processing your request.",
                    ["Error.DevMode"] = "Development Mode",
                    ["Error.DevLine1"] = "Swapping to Development environment will display more detailed information about the error that occurred.",
                    ["Error.DevLine2"] = "The Development environment should not be enabled for deployed applications.",
                    ["Error.DevLine3"] = "It can result in displaying sensitive information from exceptions to end users.",
                    ["Error.DevLine4"] = "For local debugging, enable the Development environment by setting the ASPNETCORE_ENVIRONMENT environment variable to Development and restarting the app.",

                    ["Fetch.Title"] = "Working Tasks",
                    ["Fetch.Description"] = "This component demonstrates fetching data from a service.",
                    ["Fetch.ProjectCode"] = "Project code",
                    ["Fetch.TaskName"] = "Task Name",
                    ["Fetch.FirstName"] = "firstname",
                    ["Fetch.LastName"] = "lastname",

                    ["App.NotFound"] = "Sorry, there is nothing at this address."
                },

                ["pl"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    ["Common.Ok"] = "OK",
                    ["Common.Yes"] = "TAK",
                    ["Common.No"] = "NIE",
                    ["Common.Task"] = "Zadanie",
                    ["Common.Project"] = "Projekt",
                    ["Common.Revision"] = "Rewizja",
                    ["Common.Category"] = "Kategoria",
                    ["Common.Loading"] = "Ładowanie...",

                    ["Login.Username"] = "Nazwa użytkownika",
                    ["Login.Password"] = "Hasło",
                    ["Login.Button"] = "ZALOGUJ",
                    ["Login.Language"] = "Język",
                    ["Header.Logout"] = "Wyloguj",
                    ["Header.CheckUpdate"] = "Sprawdź aktualizacje",

                    ["Tasks.SearchPlaceholder"] = "szukaj zadania",
                    ["Tasks.SubtaskBadge"] = "SUBT",
                    ["Tasks.TicketBadge"] = "TICK",

                    ["Tooltip.Project"] = "Projekt",
                    ["Tooltip.Revision"] = "Rewizja",
                    ["Tooltip.Task"] = "Zadanie",
                    ["Tooltip.Category"] = "Kategoria",

                    ["Notifications.More"] = "Pokaż więcej powiadomień",
                    ["Notifications.Less"] = "Pokaż mniej powiadomień",


                    ["Notifications.Activity"] = "AKTYWNOŚĆ",
                    ["Notifications.Reminder"] = "PRZYPOMNIENIE",

                    ["Stats.HoursToday"] = "Godziny\ndzisiaj",
                    ["Stats.ThisWeek"] = "W tym\ntygodniu",
                    ["Stats.WeekAgo"] = "W zeszłym\ntygodniu",
                    ["Stats.ThisMonth"] = "W tym\nmiesiącu",
                    ["Stats.HoursLeft"] = "Godzin\npozostało",

                    ["Guard.WorkWithoutRegister"] = "Nie rejestrujesz czasu pracy",
                    ["Guard.SystemClockChanged"] = "Wykryto zmianę godziny w systemie.\nCzas pracy zostanie zatrzymany.\nSprawdź, czy w systemie jest ustawiona prawidłowa data i godzina.",
                    ["Guard.HibernationDetected"] = "Wykryto uśpienie systemu.\nNaliczanie czasu zostało zatrzymane, aby zapewnić poprawność ewidencji.",
                    ["Guard.StartedAt"] = "Zadanie uruchomione o",
                    ["Guard.StoppedAt"] = "Zadanie zostało zatrzymane o",
                    ["Guard.StoppedDueToClock"] = "Zadanie zostało zatrzymane w wyniku stwierdzonych nieprawidłowości z czasem systemowym",
                    ["Guard.StoppedDueToHibernation"] = "zostało zatrzymane, ponieważ system był prawdopodobnie uśpiony lub w hibernacji",
                    ["Guard.TaskUnavailable"] = "Zadanie nie jest już dostępne lub zmienił się status",
                    ["Guard.StillWorking"] = "Czy nadal nad nim pracujesz?",
                    ["Guard.TimeLeft"] = "Pozostało na reakcję:",
                    ["Guard.StoppedDueToInactivity"] = "z powodu braku aktywności użytkownika",
                    ["Guard.EndNow"] = "Zakończ teraz",
                    ["Guard.EndAt"] = "Zakończ o",
                    ["Guard.MidnightApproachingStillWorkingOnTask"] = "Zbliża się północ. Czy nadal pracujesz nad tym zadaniem?",
                    ["Guard.MidnightPassed"] = "Północ minęła.",
                    ["Guard.WorkedTime"] = "Przepracowany czas:",

                    ["Obsolete.Title"] = "Wersja aplikacji jest nieaktualna.",
                    ["Obsolete.Line1"] = "Aby kontynuować, aplikacja musi zostać zaktualizowana.",
                    ["Obsolete.Line2"] = "Skontaktuj się z administratorem.",

                    ["Update.UpToDate"] = "Aplikacja jest aktualna.",
                    ["Update.CurrentVersion"] = "Aktualna wersja aplikacji:",
                    ["Update.NewVersion"] = "Nowa wersja aplikacji:",
                    ["Update.DownloadingTitle"] = "Trwa pobieranie aktualizacji...",
                    ["Update.DownloadingLine1"] = "Aktualizacja zostanie zainstalowana po pobraniu.",
                    ["Update.DownloadingLine2"] = "Podczas aktualizacji rejestracja czasu pracy zostanie zatrzymana i zapisana.",
                    ["Update.InstallingTitle"] = "Trwa instalacja...",
                    ["Update.InstallingLine1"] = "Aplikacja uruchomi się ponownie po zakończeniu aktualizacji.",

                    ["Error.Title"] = "Błąd.",
                    ["Error.Message"] = "Wystąpił błąd podczas przetwarzania zadania.",
                    ["Error.DevMode"] = "Tryb deweloperski",
                    ["Error.DevLine1"] = "Przełączenie na środowisko Development pokaże bardziej szczegółowe informacje o błędzie.",
                    ["Error.DevLine2"] = "Środowisko Development nie powinno być włączone na wdrożonej aplikacji.",
                    ["Error.DevLine3"] = "Może to spowodować pokazanie użytkownikom wrażliwych informacji z wyjątków.",
                    ["Error.DevLine4"] = "Do lokalnego debugowania ustaw zmienną ASPNETCORE_ENVIRONMENT na Development i uruchom aplikację ponownie.",

                    ["Fetch.Title"] = "Zadania robocze",
                    ["Fetch.Description"] = "Ten komponent pokazuje pobieranie danych z serwisu.",
                    ["Fetch.ProjectCode"] = "Kod projektu",
                    ["Fetch.TaskName"] = "Nazwa zadania",
                    ["Fetch.FirstName"] = "imie",
                    ["Fetch.LastName"] = "nazwisko",

                    ["App.NotFound"] = "Nie znaleziono strony pod tym adresem."
                }
            };

        /// <summary>
        /// Only SetLanguage assigns this, always with the output of ResolveLanguageCode, so the
        /// value is "pl" or "en".
        /// </summary>
        public string CurrentLanguage { get; private set; } = DefaultLanguage;

        /// <summary>
        /// Raised synchronously after CurrentLanguage has been updated, so handlers already see the
        /// new language through Get and CurrentCultureInfo.
        /// </summary>
        public event Action? OnLanguageChanged;

        /// <summary>
        /// Only the default language maps to pl-PL, and every other value, which can only be "en"
        /// here, maps to en-US. A new culture object is created on each read, so callers that
        /// format many values can keep the result in a local.
        /// </summary>
        public CultureInfo CurrentCultureInfo =>
            CurrentLanguage.Equals(DefaultLanguage, StringComparison.OrdinalIgnoreCase)
                ? CultureInfo.CreateSpecificCulture("pl-PL")
                : CultureInfo.CreateSpecificCulture("en-US");

        /// <summary>
        /// Builds a new list on each call, with Polish first. Each Code resolves to itself in
        /// ResolveLanguageCode, so passing a selected option to SetLanguage selects exactly that
        /// language.
        /// </summary>
        public IReadOnlyList<LanguageOption> GetLanguageOptions()
        {
            return new List<LanguageOption>
            {
                new() { Code = DefaultLanguage, DisplayName = "Polski" },
                new() { Code = "en", DisplayName = "English" }
            };
        }

        /// <summary>
        /// Reduces any input to one of the two supported codes by prefix, after trimming and
        /// lower-casing. For example, " EN-us " becomes "en-us" and resolves to "en", "pl-PL"
        /// resolves to "pl", and null, blanks or an unsupported code such as "de" all resolve to
        /// the default "pl".
        /// </summary>
        public string ResolveLanguageCode(string? languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
                return DefaultLanguage;

            var normalized = languageCode.Trim().ToLowerInvariant();

            // Prefix matching lets full culture names such as "pl-PL" or "en-GB" resolve to their
            // base language. It matches any string that begins with these letters.
            if (normalized.StartsWith(DefaultLanguage))
                return DefaultLanguage;

            if (normalized.StartsWith("en"))
                return "en";

            return DefaultLanguage;
        }

        /// <summary>
        /// The input is resolved before the comparison, so calling this with "EN-GB" while English
        /// is already active does nothing and raises no event.
        /// </summary>
        public void SetLanguage(string? languageCode)
        {
            var resolved = ResolveLanguageCode(languageCode);

            if (string.Equals(CurrentLanguage, resolved, StringComparison.OrdinalIgnoreCase))
                return;

            CurrentLanguage = resolved;
            OnLanguageChanged?.Invoke();
        }

        /// <summary>
        /// Looks in three places in turn: the current language table, then the Polish table, then
        /// the key itself. A missing translation therefore appears on screen as its key, for
        /// example "Guard.Unknown", rather than as an empty label or an exception. A null or blank
        /// key returns an empty string.
        /// </summary>
        public string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            if (_resources.TryGetValue(CurrentLanguage, out var currentDict) &&
                currentDict.TryGetValue(key, out var value))
                return value;

            // When Polish is already current, this repeats the same lookup and only matters when
            // the key is absent from both tables.
            if (_resources.TryGetValue(DefaultLanguage, out var defaultDict) &&
                defaultDict.TryGetValue(key, out var fallback))
                return fallback;

            return key;
        }

        /// <summary>
        /// Shorthand for Get, so callers can write service["Common.Ok"].
        /// </summary>
        public string this[string key] => Get(key);

        /// <summary>
        /// Entry for a language picker: Code is the value to pass to SetLanguage, and DisplayName
        /// is the label, written in that language itself.
        /// </summary>
        public class LanguageOption
        {
            public string Code { get; set; }
            public string DisplayName { get; set; }
        }
    }
}
