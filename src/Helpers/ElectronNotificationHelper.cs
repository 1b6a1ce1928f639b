/*
 * Shows an Electron.NET desktop notification for a Model.Notification and logs any failure instead
 * of throwing. The title carries a REMINDER or ACTIVITY prefix. The body is the description, plus
 * an optional second line. Clicking the notification opens the configured API base URI joined to
 * the notification's relative URL in the external browser.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using TimeTracking.Services;

namespace TimeTracking.Helpers
{
    public class ElectronNotificationHelper : INotificationHelper
    {
        readonly ILogger<NotificationService> _logger;
        readonly IConfiguration _config;

        public ElectronNotificationHelper(ILogger<NotificationService> logger, IConfiguration config)
        {
            _logger = logger;
            _config = config;
        }

        /// <summary>
        /// Only logs: click handling is attached per notification through the OnClick callback in
        /// ShowNotification.
        /// </summary>
        public void SubscribeToNotificationActivation()
        {
            _logger.LogInformation("ElectronNotificationHelper: Notification activation handled via OnClick callback");
        }

        public void ShowNotification(Model.Notification noti)
        {
            try
            {
                // Read once at show time and captured by the click callback below.
                string baseUrl = _config.GetValue<string>("rennetiaApiUri") ?? string.Empty;
                var title = (noti.IsReminder ? "REMINDER | " : "ACTIVITY | ") + noti.Name;
                var body = noti.Description ?? string.Empty;

                if (!string.IsNullOrEmpty(noti.DateTimeWithProject))
                {
                    body += "\n" + noti.DateTimeWithProject;
                }

                var options = new NotificationOptions(title, body)
                {
                    OnClick = async () =>
                    {
                        // A click does nothing if either part is missing; the parts are joined by
                        // plain concatenation, so any separator must come from the configured
                        // value or from noti.Url.
                        if (!string.IsNullOrEmpty(baseUrl) && !string.IsNullOrEmpty(noti.Url))
                        {
                            string fullUrl = baseUrl + noti.Url;
                            await Electron.Shell.OpenExternalAsync(fullUrl);
                            _logger.LogInformation("Opening URL: " + fullUrl);
                        }
                    }
                };

                Electron.Notification.Show(options);
                _logger.LogDebug("Electron notification shown: " + title);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error showing Electron notification");
            }
        }
    }
}
