/*
 * Shows Windows toast notifications for Model.Notification items and opens the linked page when a
 * toast is clicked. ShowNotification stores the notification's url among the toast arguments. The
 * activation handler reads that argument string back with ParseToDictionary and opens the
 * configured base address followed by the url. Clicks are handled only after
 * SubscribeToNotificationActivation has attached the handler. Each failure is logged and swallowed
 * rather than thrown.
 */
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Toolkit.Uwp.Notifications;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Helpers;

public class WindowsNotificationHelper : INotificationHelper
{
    private readonly ILogger<NotificationService> _logger;
    private readonly IConfiguration _config;

    public WindowsNotificationHelper(ILogger<NotificationService> logger, IConfiguration config)
    {
        _logger = logger;
        _config = config;
    }

    public void SubscribeToNotificationActivation()
    {
        try
        {
            ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error subscribing to notification activation");
        }
    }

    /// <summary>
    /// Splits 'key=value' pairs on ';' and on the first '=' only, then unescapes each value. Pairs
    /// without '=' are skipped, and a repeated key keeps its last value, so
    /// 'action=viewNotification;url=%2Ftask' gives url '/task'.
    /// </summary>
    private Dictionary<string, string> ParseToDictionary(string input)
    {
        var result = new Dictionary<string, string>();

        // Rozdziel parametry po ';'
        var items = input.Split(';', StringSplitOptions.RemoveEmptyEntries);

        foreach (var item in items)
        {
            // Rozdziel klucz i wartość po '='
            var keyValue = item.Split('=', 2);
            if (keyValue.Length == 2)
            {
                result[keyValue[0]] = Uri.UnescapeDataString(keyValue[1]);
            }
        }

        return result;
    }

    private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat toastArgs)
    {
        try
        {
            var args = ToastArguments.Parse(toastArgs.Argument);
            
            var dict = ParseToDictionary(toastArgs.Argument);

            _logger.LogDebug($"url {(dict.ContainsKey("url") ? dict["url"] : "brak url")}");
            
            // Throws KeyNotFoundException when there is no url argument, and the catch below logs
            // it.
            var url = dict["url"];
            if (!string.IsNullOrEmpty(url))
            {
                // This is plain concatenation, so the slash between the base and the path must
                // come from one of them.
                OpenUrl(_config.GetValue<string>("rennetiaApiUri")+url);
            }

            _logger.LogDebug($"Toast activated with arguments: {{Arguments}}", toastArgs.Argument);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling toast activation");
        }
    }

    private static void OpenUrl(string url)
    {
        var psi = new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        };
        Process.Start(psi);
    }

    public void ShowWindowsNotification(Model.Notification noti)
    {
        ShowNotification(noti);
    }

    public void ShowNotification(Model.Notification noti)
    {
        try
        {
            // NotificationDateWithTime must be set, because a null value throws here, the error is
            // logged, and no toast appears.
            new ToastContentBuilder()
                .AddText(
                    $"{(noti.IsReminder ? "REMINDER | " : "ACTIVITY | ")}{noti.Name}",
                    AdaptiveTextStyle.Title, true)
                .AddText(noti.Description, AdaptiveTextStyle.Body, true)
                .AddText(noti.DateTimeWithProject, AdaptiveTextStyle.BaseSubtle)
                .AddCustomTimeStamp(noti.NotificationDateWithTime!.Value)
                .SetToastScenario(noti.IsReminder ? ToastScenario.Reminder : ToastScenario.Default)
                .AddArgument("action", "viewNotification")
                .AddArgument("notificationId", noti.Id)
                .AddArgument("url", noti.Url)
                .AddArgument("taskId", noti.AdditionalParams?.TaskId ?? 0)
                .Show();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error showing Windows notification");
        }
    }
}
