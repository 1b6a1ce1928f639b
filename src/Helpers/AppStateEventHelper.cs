/*
 * Holds shared UI state and raises a parameterless Action event after each change, so subscribers
 * re-read the properties they need. The login, notification, task-list-loading and
 * work-time-counting flags have private setters and change only through the Set and Notify
 * methods. The constructor hooks the class's own handlers to the login and logout events, so
 * IsUserLogin follows NotifyIsUserLogIn and NotifyIsUserLoggedOut. Activity timestamps are passed
 * on to the injected InactivityGapDetector, which answers the break queries.
 */
using System;
using TimeTracking.Model;

namespace TimeTracking.Helpers
{
    /// <summary>
    /// Status of app in current moment
    /// </summary>
    public class AppStateEventHelper
    {
        private InactivityGapDetector _inactivityGapDetector;

        public AppStateEventHelper(InactivityGapDetector inactivityGapDetector)
        {
            // Subscribed here, these handlers are invoked before any handler added later, so
            // outside subscribers already see IsUserLogin updated when the event reaches them.
            OnUserLogIn += AppStateEventHelper_OnUserLogIn;
            OnUserLogOut += AppStateEventHelper_OnUserLogOut;
            _inactivityGapDetector = inactivityGapDetector;
        }

        public void AddTimestamp()
        {
            // Stamps local DateTime.Now, so gaps are measured in local wall-clock time.
            _inactivityGapDetector.AddTimestamp(DateTime.Now);
        }

        public bool HasBreakLongerThan(TimeSpan threshold, out DateTime? previousActivityTime)
        {
            // When this returns true the detector has cleared its history, so an immediate second
            // call returns false until new timestamps are added.
            return _inactivityGapDetector.HasBreakLongerThan(threshold, out previousActivityTime);

        }


        private void AppStateEventHelper_OnUserLogOut()
        {
            IsUserLogin = false;
        }

        private void AppStateEventHelper_OnUserLogIn()
        {
            IsUserLogin = true;
        }

        public event Action OnAppHaveToBeUpdated;
        /// <summary>
        /// Need it when we disable loading and stay on initial modal
        /// </summary>
        internal void NotifyAppHaveToBeUpdated()
        {
            OnAppHaveToBeUpdated?.Invoke();
        }

        public bool IsAnyNotification { get; private set; }
        public event Action OnNotificationCountChanged;
        /// <summary>
        /// Raises OnNotificationCountChanged even when the value is unchanged.
        /// </summary>
        public void SetIsAnyNotificationState(bool isAnyNotificationExist)
        {
            IsAnyNotification = isAnyNotificationExist;
            NotifyIsAnyNotificationStateChanged();
        }
        void NotifyIsAnyNotificationStateChanged()
        {
            OnNotificationCountChanged?.Invoke();
        }
        public bool IsNotificationListOpen { get; private set; }
        /// <summary>
        /// Shares OnNotificationCountChanged with SetIsAnyNotificationState, so handlers of that
        /// event should re-read both IsAnyNotification and IsNotificationListOpen.
        /// </summary>
        public void ToggleNotificationList(bool isNotificationListOpen)
        {
            IsNotificationListOpen = isNotificationListOpen;
            NotifyIsNotificationListOpenStateChanged();
        }
        void NotifyIsNotificationListOpenStateChanged()
        {
            OnNotificationCountChanged?.Invoke();
        }

        /// <summary>
        /// When tasks are loading, it influence to left panel behaviour
        /// </summary>
        public bool IsTaskListLoading { get; private set; }
        public event Action OnTaskListLoadingChanged;
        public void SetTaskListLoading(bool isLoading)
        {
            IsTaskListLoading = isLoading;
            OnTaskListLoadingChanged?.Invoke();
        }

        public event Action OnNotificationRefreshNeeded;
        public void SetRefreshNotification()
        {
            OnNotificationRefreshNeeded?.Invoke();
        }

        /// <summary>
        /// If lifted up, app works in normal mode else we return to signin page
        /// </summary>
        public bool IsUserLogin { get; private set; } = false;

        /// <summary>
        /// User login name
        /// </summary>
        public string UserLogin { get; set; }

        public event Action OnUserLogOut;
        public void NotifyIsUserLoggedOut()
        {
            // Cleared before the event fires, so logout handlers already see a null login.
            this.UserLogin = null;
            OnUserLogOut?.Invoke();
        }


        public event Action OnUserLogIn;
        public void NotifyIsUserLogIn(string login)
        {
            // Assigned before the event, so login handlers can read the new name.
            this.UserLogin = login;
            OnUserLogIn?.Invoke();
        }



        public bool IsWorkTimeCounting { get; private set; } = false;

        public event Action OnIsWorkTimeCountingChanged;
        /// <summary>
        /// Notifies only on a real change unless forced. Example: with the state false, (false)
        /// raises nothing, (false, true) raises the event, and (true) sets the state and raises it.
        /// </summary>
        public void SetIsWorkTimeCountingState(bool isWorkTimeCounting, bool ForceToNotify = false)
        {
            if (this.IsWorkTimeCounting != isWorkTimeCounting)
            {
                this.IsWorkTimeCounting = isWorkTimeCounting;
                NotifyIsWorkTimeCountingStateChanged();
            } else if (ForceToNotify)
            { NotifyIsWorkTimeCountingStateChanged(); }
        }
        void NotifyIsWorkTimeCountingStateChanged()
        {
            OnIsWorkTimeCountingChanged?.Invoke();
        }

        public event Action OnWorkTimeChanged;
        public void NotifyOnWorkTimeChanged()
        {
            OnWorkTimeChanged?.Invoke();
        }

        public event Action OnWorkTimeCountingChangedOnBackend;
        public void NotifyOnWorkTimeCountingChangedOnBackend()
        {
            OnWorkTimeCountingChangedOnBackend?.Invoke();
        }

        public event Action OnIsUserAvatarDownloaded;
        public void NotifyIsUserAvatarDownloaded()
        {
            OnIsUserAvatarDownloaded?.Invoke();
        }


        public event Action OnAllStoppedAndSyncToAppUpdate;
        public void NotifyAllStoppedAndSync() => OnAllStoppedAndSyncToAppUpdate?.Invoke();

        public event Action OnDayChanged;
        public void NotifyDayChanged()
        {
            OnDayChanged?.Invoke();
        }

        public ServerDateTime ServerTime { get; set; }

        public void UpdateServerTime(ServerDateTime _serverTime) {
        }
    }
}
