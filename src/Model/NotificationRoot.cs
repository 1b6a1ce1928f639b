/*
 * Holds one batch of notifications with their unread and total counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TimeTracking.Model
{
    public class NotificationRoot
    {
        public int NewReminders { get; set; }
        public int NewNotifications { get; set; }
        public int? Total { get; set; }
        public List<Notification> Items { get; set; }
        /// <summary>
        /// Returns null for null or empty Items, or when no item has Checked == 0. Otherwise it
        /// returns the latest date among the unread items.
        /// </summary>
        public DateTime? GetLastUnreadNotificationDate() => Items?.Count == 0 ? null : Items?.Where(i => i.Checked == 0 ).OrderByDescending(o => o.NotificationDateWithTime).FirstOrDefault()?.NotificationDateWithTime;

        public NotificationRoot()
        {
            
        }
    }
}
