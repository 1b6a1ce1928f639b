/*
 * Contract for subscribing to notification activation and for showing a Notification.
 */
using TimeTracking.Model;

namespace TimeTracking.Helpers
{
    public interface INotificationHelper
    {
        void SubscribeToNotificationActivation();
        public void ShowNotification(Notification notification);
    }
}
