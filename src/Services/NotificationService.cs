using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TimeTracking.Model;
using TimeTracking.Helpers;
using ElectronNET.API.Entities;
using ElectronNET.API;
using TimeTracking.API;
using Notification = TimeTracking.Model.Notification;

namespace TimeTracking.Services
{
    public class NotificationService: IDisposable
    {
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<NotificationService> _logger;
        private readonly INotificationHelper _notificationHelper;
        /// <summary>
        /// Static: shared by all instances and kept for the process lifetime. It is null until the
        /// first successful fetch.
        /// </summary>
        private static NotificationRoot _notificationRoot;

        private readonly UserProfileService _userProfileService;
        private readonly IConfiguration _config;

        public NotificationService(RennetiaApiWrapper rennetiaApiWrapper, AppStateEventHelper appStateService,
                                   ILogger<NotificationService> logger, UserProfileService userProfileService, IConfiguration config,
                                   INotificationHelper notificationHelper)
        {
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _appStateService = appStateService;
            _logger = logger;
            _userProfileService = userProfileService;
            _config = config;
            _notificationHelper = notificationHelper;
        }

        public void ShowNotification(string title, string message, string? subTitle = null, Action? onClick = null)
        {
        }

        public async Task<List<Notification>> GetNotificationsAsync()
        {
            Console.WriteLine($"[NotificationService] GetNotificationsAsync started...");
            // Started before the API call so both run concurrently. It is waited on further down.
            var lastNotificationDateTask = _userProfileService.GetUserLastNotificationDateAsync();

            var newRoot = await _rennetiaApiWrapper.GetNotificationsAsync().ConfigureAwait(false);
            Console.WriteLine($"[NotificationService] API returned: {(newRoot != null ? $"{newRoot.Items?.Count ?? 0} items, Total={newRoot.Total}" : "null")}");
            // On a null response, the notification flag is cleared, while the cached root and the
            // stored date stay unchanged.
            if (newRoot == null)
            {
                _logger.LogError("Failed to fetch notifications from API.");
                Console.WriteLine($"[NotificationService] newRoot is null, returning empty list");
                _appStateService.SetIsAnyNotificationState(false);
                return new List<Notification>();
            }
            bool show = false;
            _logger.LogDebug("Checking for new notifications..." + (_notificationRoot?.Items?.Count ?? -1));

            try
            {
                var notToShow = new List<Notification>();
                
                // Counts rose against the cached root. An unread item is skipped only when the
                // previous root held the same Id with Checked equal to 0.
                if (_notificationRoot != null && (_notificationRoot.NewReminders < newRoot.NewReminders || _notificationRoot.NewNotifications < newRoot.NewNotifications))
                {
                    // There are new reminders or notifications, show them if they are unread and not in the previous root list
                    foreach (var noti in newRoot.Items)
                    {
                        if(!noti.IsRead && !_notificationRoot.Items.Any(i => i.Id == noti.Id && i.Checked == 0))
                        {
                            notToShow.Add(noti);
                        }
                    }
                    
                    show = true;
                    _logger.LogInformation("Showing notification because there are new reminders or notifications.");
                }

                // First fetch in this process with reminders present: only unread reminders are
                // queued.
                if (_notificationRoot == null && newRoot.NewReminders > 0)
                {
                    // This is the first time we receive notifications, show them if they are unread
                    foreach (var noti in newRoot.Items)
                    {
                        if(!noti.IsRead && noti.IsReminder && !notToShow.Any(i => i.Id == noti.Id))
                        {
                            notToShow.Add(noti);
                        }
                    }
                    show = true;
                    _logger.LogInformation("First notification received, showing reminder notification.");
                }

                // Check whether should show notification based on notification date which is the last unread notification date
                var lastUnreadNotificationDate = newRoot?.GetLastUnreadNotificationDate();


                // Blocks until the profile read finishes. A failure there surfaces as an
                // AggregateException and is handled by the catch below.
                Task.WaitAll([lastNotificationDateTask]);
                // The date check runs only when neither count-based branch queued anything. For
                // example, stored 10:00 and last unread 11:00 shows unread items after 10:00, and
                // with no stored date all unread items are shown.
                if (!show)
                {
                    // On app launch we should show corresponding notification
                    // read stored last notification date check against the notification date
                    var lastNotificationDate = lastNotificationDateTask.Result;
                    if((!lastNotificationDate.HasValue && lastUnreadNotificationDate.HasValue) ||
                       (lastNotificationDate.HasValue && lastUnreadNotificationDate.HasValue 
                        && lastNotificationDate.Value < lastUnreadNotificationDate.Value) 
                    )
                    {
                        // If there are unread notifications and the last unread notification date is newer than the last read notification date, show notifications
                        foreach (var noti in newRoot.Items)
                        {
                            if(!noti.IsRead && (!lastNotificationDate.HasValue || noti.NotificationDateWithTime  > lastNotificationDate)
                                && !notToShow.Any(i => i.Id == noti.Id))
                            {
                                notToShow.Add(noti);
                            }
                        }
                        show = true;
                        _logger.LogInformation("Showing notification because last unread notification date is newer than last read notification date.");
                    }
                }

                foreach (var noti in notToShow)
                {
                    _logger.LogInformation($"New notification: {noti.Name} - {noti.Description} at {noti.NotificationDateWithTime}");
                    _notificationHelper.ShowNotification(noti);
                }
                // The stored date becomes this fetch's latest unread date, which may be null.
                await _userProfileService.SetUserLastNotificationDateAsync(lastUnreadNotificationDate).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while processing notifications.");
                // On error the cache is not replaced, so the next call compares against the older
                // root again.
                return new List<Notification>();
            }

            // Update the notification state
            _notificationRoot = newRoot;
            // The cache is replaced only after successful processing. The flag follows Total, not
            // the unread count.
            _appStateService.SetIsAnyNotificationState(_notificationRoot.Total > 0);

            // Returns every item, read ones included.
            return _notificationRoot.Items; // all notifications
        }

        /// <summary>
        /// The body is Name, or Description when Name is empty, and "Name: Description" when both
        /// are set and differ. A click opens the configured base URL plus the item's Url, and does
        /// nothing if the key is empty.
        /// </summary>
        private string ShowElectronNotification(Notification noti)
        {
            string baseUrl = _config.GetValue<string>("rennetiaApiUri");
            var type = noti.IsReminder ? "Reminder" : "Notification";
            string notificationBody = !String.IsNullOrEmpty(noti.Name) ? noti.Name : noti.Description;
            if(!String.IsNullOrEmpty(noti.Description) && noti.Description != noti.Name)
            {
                notificationBody = noti.Name + ": " + noti.Description;
            }
            var options = new NotificationOptions(type, notificationBody)
            {
                OnClick = async () =>
                {
                    if(String.IsNullOrEmpty(baseUrl))
                        return;
                    var url = baseUrl + noti.Url;
                    await Electron.Shell.OpenExternalAsync(url);
                    _logger.LogInformation("Opening URL: " + url);
                }
            };
            Electron.Notification.Show(options);
            return baseUrl;
        }


        /// <summary>
        /// Returns true whatever counts are fetched.
        /// </summary>
        public async Task<bool> CheckNewNotificationsAsync()
        {
            var fetchedRoot = await _rennetiaApiWrapper.GetNewNotificationsCountAsync().ConfigureAwait(false);
            if (fetchedRoot != null && _notificationRoot != null && (fetchedRoot.NewNotifications > _notificationRoot.NewNotifications || fetchedRoot.NewReminders > _notificationRoot.NewReminders))
            {
            }
            return true;
        }

        public async Task<bool> SetNotificationAsRead(int id)
        {
           return await _rennetiaApiWrapper.SetNotificationCheckAsync(id).ConfigureAwait(false);
        }

        public async Task<bool> SetNotificationAsUnread(int id)
        {
            return await _rennetiaApiWrapper.SetNotificationUnCheckAsync(id).ConfigureAwait(false);
        }

        public void Dispose()
        {
        }
    }
}
