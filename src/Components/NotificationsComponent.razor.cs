using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Data;
using System.Linq.Expressions;
using System.Text.Json;
using TimeTracking.Components.Subcomponents;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components
{
    /// <summary>
    /// Notification panel. fullNotificationList holds everything loaded, and notificationList is
    /// the filtered, sorted view that gets rendered.
    /// </summary>
    public class NotificationsComponent : ComponentBase, IDisposable
    {
        private const string BellIconMarkup =
            "<svg viewBox=\"0 0 48 45\" version=\"1.1\"><g id=\"Icon-Bell\" transform=\"matrix(1,0,0,1,170,468.5)\"><path id=\"Fill-114\" d=\"M-122,-429.1C-131.1,-429.1 -132.3,-437.6 -133.5,-445.8C-134.8,-454.7 -136,-463 -146,-463C-156,-463 -157.2,-454.6 -158.5,-445.8C-159.7,-437.6 -160.9,-429.1 -170,-429.1L-170,-431.7C-163.6,-431.7 -162.4,-437.1 -161.1,-446.1C-159.9,-454.8 -158.3,-465.6 -146,-465.6C-133.7,-465.6 -132.1,-454.8 -130.9,-446.1C-129.6,-437.1 -128.4,-431.7 -122,-431.7L-122,-429.1\"></path>\r\n                        <path id=\"Fill-115\" d=\"M-146,-423.5C-149.8,-423.5 -153,-426.6 -153,-430.5L-150.4,-430.5C-150.4,-428.1 -148.5,-426.2 -146.1,-426.2C-143.7,-426.2 -141.8,-428.1 -141.8,-430.5L-139.2,-430.5C-139,-426.6 -142.2,-423.5 -146,-423.5\"></path>\r\n                        <rect id=\"Fill-116\" x=\"-170\" y=\"-431.8\" width=\"48\" height=\"2.8\"></rect>\r\n                        <path id=\"Fill-117\" d=\"M-143.2,-465.7C-143.2,-464.1 -144.5,-463.6 -146,-463.6C-147.5,-463.6 -148.8,-464.2 -148.8,-465.7C-148.8,-467.2 -147.5,-468.5 -146,-468.5C-144.5,-468.5 -143.2,-467.3 -143.2,-465.7\"></path></g></svg>\r\n                \r\n                ";

        private List<Model.Notification> notificationList = new List<Model.Notification>();
        private List<Model.Notification> fullNotificationList = new List<Model.Notification>();

        private bool IsNotificationListOpened = false;

        private string activityActiveClass = "active";
        private string reminderActiveClass = "active";

        [Inject] NotificationService notificationService { get; set; } = null!;
        [Inject] AppStateEventHelper appStateEventHelper { get; set; } = null!;
        [Inject] LocalizationService localizationService { get; set; } = null!;

        /// <summary>
        /// Type 100 is an activity and 200 a reminder, and Checked == 0 means unread. Other types
        /// are never counted.
        /// </summary>
        private int unreadActivityCount => fullNotificationList
            .Count(n => n.NotificationType == 100 && n.Checked == 0);

        private int unreadReminderCount => fullNotificationList
            .Count(n => n.NotificationType == 200 && n.Checked == 0);

        private int unreadCount => unreadActivityCount + unreadReminderCount;

        /// <summary>
        /// The count is appended only when above zero, e.g. "(3)" after the localized label.
        /// </summary>
        private string unreadActivity
            => fullNotificationList?.Count(n => n.NotificationType == 100 && n.Checked == 0) > 0
                ? localizationService["Notifications.Activity"] + " (" + fullNotificationList.Count(n => n.NotificationType == 100 && n.Checked == 0).ToString() + ")"
                : localizationService["Notifications.Activity"];

        private string unreadReminder => fullNotificationList?.Count(n => n.NotificationType == 200 && n.Checked == 0) > 0
            ? localizationService["Notifications.Reminder"] + " (" + fullNotificationList.Count(n => n.NotificationType == 200 && n.Checked == 0).ToString() + ")"
            : localizationService["Notifications.Reminder"];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-main-notification-container " + (IsNotificationListOpened ? "opened" : ""));

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "notification-main-container");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "filters-container");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "buttons-container");

            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "class", "btn " + (activityActiveClass == "active" && reminderActiveClass == "active" ? "active" : ""));
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllNotifications));
            builder.AddContent(11, "Wszystkie");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\r\n                ");

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn " + (activityActiveClass == "active" && string.IsNullOrEmpty(reminderActiveClass) ? "active" : ""));
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowActivities));
            builder.AddContent(16, localizationService["Notifications.Activity"]);
            builder.CloseElement();
            builder.AddMarkupContent(17, "\r\n                ");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn " + (reminderActiveClass == "active" && string.IsNullOrEmpty(activityActiveClass) ? "active" : ""));
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReminders));
            builder.AddContent(21, localizationService["Notifications.Reminder"]);
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "mark-all");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, MarkAllAsReadAsync));
            builder.AddContent(26, "Oznacz wszystkie jako przeczytane");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n\r\n        ");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "notifications-list-container");
            // Grouped by calendar day, newest first. Notifications without a date fall under
            // DateTime.MinValue, come last and show a formatted date. GroupBy keeps the filtered
            // order inside each group.
            foreach (var group in notificationList.GroupBy(n => GetNotificationDate(n)).OrderByDescending(g => g.Key))
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "notification-group");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "group-title");
                builder.AddContent(34, GetDateLabel(group.Key));
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                    ");

                builder.OpenElement(36, "ul");
                builder.AddAttribute(37, "class", "list");
                foreach (var item in group)
                {
                    // Every item uses sequence 38 without a key, so items are diffed by position.
                    builder.OpenComponent<NotificationComponent>(38);
                    builder.AddComponentParameter(39, "notification", item);
                    builder.AddComponentParameter(40, "SetAsReaded", EventCallback.Factory.Create<int>(this, SetAsReadedProcedure));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n\r\n    ");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "notification-top-bar-container");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ChangeNotificationListClass));

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "title-container");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "icon-container");
            builder.AddMarkupContent(49, BellIconMarkup);
            builder.OpenElement(50, "span");
            // "large" starts at 11. A count of exactly 10 keeps the normal badge.
            builder.AddAttribute(51, "class", "count-badge " + (unreadCount > 10 ? "large" : ""));
            builder.AddContent(52, unreadCount);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n            ");
            builder.AddMarkupContent(54, "<div class=\"title\"><span class=\"start\">Powiadomienia</span>\r\n                <span class=\"opened-label\">Ukryj powiadomienia</span></div>");

            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n\r\n        ");

            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "right-column");
            builder.AddContent(58, unreadCount);
            builder.AddMarkupContent(59, " nieprzeczytanych\r\n            ");
            builder.AddMarkupContent(60, "<span class=\"chevron\">⌄</span>");
            builder.CloseElement();

            builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            appStateEventHelper.OnNotificationRefreshNeeded += RefreshNotifications;
            // The handler is attached before the one-second wait, so a refresh event during the
            // wait can load earlier.
            await Task.Delay(1000);
            await LoadNotificationsAsync().ConfigureAwait(false);
            await base.OnInitializedAsync();
            await InvokeAsync(StateHasChanged);
        }

        public async Task LoadNotificationsAsync()
        {
            Console.WriteLine("[NotificationsComponent] LoadNotificationsAsync started...");
            try
            {
                // Zakładamy, że notificationService.GetNotificationsAsync() zwraca List<Notification>
                var notifications = await notificationService.GetNotificationsAsync();
                // Null becomes an empty list so counts and filters never see null.
                fullNotificationList = notifications ?? new List<Notification>();

                Console.WriteLine($"[NotificationsComponent] Loaded {fullNotificationList?.Count ?? 0} notifications");
                FilterNotificationList();
                // Reports whether anything was loaded at all, read or unread, regardless of the
                // active filter.
                appStateEventHelper.SetIsAnyNotificationState(fullNotificationList.Any());
                await InvokeAsync(() => StateHasChanged());
            }
            catch (Exception ex)
            {
                Console.WriteLine("[NotificationsComponent] ERROR: " + ex.Message);
            }
        }


        private void RefreshNotifications()
        {
            // Fire-and-forget. LoadNotificationsAsync catches its own exceptions.
            _ = InvokeAsync(async () =>
            {
                await LoadNotificationsAsync();
                StateHasChanged();
            });
        }

        public void Dispose()
        {
            appStateEventHelper.OnNotificationRefreshNeeded -= RefreshNotifications;
        }

        protected async Task SetAsReadedProcedure(int id)
        {
            // First throws if the id is no longer in the full list, e.g. after a reload dropped
            // it.
            var notification = fullNotificationList.First(t => t.Id == id);
            bool isRead = notification.Checked != 0;
            // Toggles the state: a read notification is marked unread and vice versa. Local state
            // changes only when the server call succeeds.
            bool success = isRead
                ? await notificationService.SetNotificationAsUnread(id)
                : await notificationService.SetNotificationAsRead(id);

            if (success)
            {
                notification.Checked = isRead ? 0 : 1;
                FilterNotificationList();
                StateHasChanged();
            }
        }


        /// <summary>
        /// Toggles independently, so both filters can be off at once. Then no filter button is
        /// highlighted.
        /// </summary>
        protected void ChangeActivityFilter()
        {
            activityActiveClass = string.IsNullOrEmpty(activityActiveClass) ? "active" : String.Empty;
            FilterNotificationList();
            StateHasChanged();
        }
        protected void ChangeReminderFilter()
        {
            reminderActiveClass = string.IsNullOrEmpty(reminderActiveClass) ? "active" : String.Empty;
            FilterNotificationList();
            StateHasChanged();
        }

        private void ShowAllNotifications()
        {
            activityActiveClass = "active";
            reminderActiveClass = "active";
            FilterNotificationList();
            StateHasChanged();
        }
        private void ShowActivities()
        {
            activityActiveClass = "active";
            reminderActiveClass = string.Empty;
            FilterNotificationList();
            StateHasChanged();
        }
        private void ShowReminders()
        {
            activityActiveClass = string.Empty;
            reminderActiveClass = "active";
            FilterNotificationList();
            StateHasChanged();
        }
        /// <summary>
        /// One request per unread notification, in sequence. Items whose call fails stay unread,
        /// and an exception stops the loop with earlier items already marked.
        /// </summary>
        private async Task MarkAllAsReadAsync()
        {
            // Pobieramy wszystkie nieprzeczytane powiadomienia (reminder lub aktywność)
            var unreadNotifications = fullNotificationList
                .Where(n => n.Checked == 0)
                .Select(n => n.Id)
                .ToList();

            // Ids are taken up front because a refresh during the awaits can replace
            // fullNotificationList. Each one is looked up again in the current list, and missing
            // ones are skipped.
            foreach (var id in unreadNotifications)
            {
                // Wywołanie serwisu ustawiającego dane powiadomienie jako przeczytane
                if (await notificationService.SetNotificationAsRead(id))
                {
                    var current = fullNotificationList.FirstOrDefault(n => n.Id == id);
                    if (current != null)
                    {
                        current.Checked = 1;
                    }
                }
            }

            FilterNotificationList();
            StateHasChanged();
        }
        private DateTime GetNotificationDate(Notification notification)
        {
            return notification.NotificationDateWithTime?.Date ?? DateTime.MinValue;
        }

        private string GetDateLabel(DateTime date)
        {
            if (date == DateTime.Today)
                return "Dzisiaj";
            if (date == DateTime.Today.AddDays(-1))
                return "Wczoraj";
            return date.ToString("dd.MM.yyyy");
        }

        /// <summary>
        /// An empty class string turns a type off and hides it. Types other than 100 and 200 are
        /// always shown. Order: unread first, then newest day, then highest id.
        /// </summary>
        private void FilterNotificationList()
        {
            // Filtr dla szybkiego przełączania filtrów Aktywność/Reminder:
            Func<Notification, bool> filterActivity = n => true;
            if (string.IsNullOrEmpty(activityActiveClass))
            {
                filterActivity = n => n.NotificationType != 100;
            }
            Func<Notification, bool> filterReminder = n => true;
            if (string.IsNullOrEmpty(reminderActiveClass))
            {
                filterReminder = n => n.NotificationType != 200;
            }
            notificationList = fullNotificationList
                .Where(n => filterActivity(n) && filterReminder(n))
                .OrderBy(n => n.Checked)
                .ThenByDescending(n => GetNotificationDate(n))
                .ThenByDescending(n => n.Id)
                .ToList();
        }


        private void ChangeNotificationListClass()
        {
            IsNotificationListOpened = !IsNotificationListOpened;
            // The helper is told the new open state so other listeners can react.
            appStateEventHelper.ToggleNotificationList(IsNotificationListOpened);
        }
    }
}
