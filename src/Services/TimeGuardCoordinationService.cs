/*
 * Holds state shared across threads behind a single lock. One part is a flag for whether the
 * midnight guard is pending or visible. The other is the start time of a continuous work session,
 * tied to a task revision. ResolveContinuousSessionStart keeps returning the remembered start
 * while it sees the same revision, and otherwise adopts the task's own start date.
 * PreserveContinuousSessionStart overwrites the remembered pair, and ClearContinuousSession
 * forgets it.
 */
namespace TimeTracking.Services
{
    public class TimeGuardCoordinationService
    {
        private readonly object _lock = new object();
        private bool _midnightGuardPendingOrVisible;
        private int? _continuousSessionRevisionId;
        private DateTime? _continuousSessionStart;

        public bool IsMidnightGuardPendingOrVisible
        {
            get
            {
                lock (_lock)
                {
                    return _midnightGuardPendingOrVisible;
                }
            }
        }

        public void SetMidnightGuardPendingOrVisible(bool active)
        {
            lock (_lock)
            {
                _midnightGuardPendingOrVisible = active;
            }
        }

        public DateTime ResolveContinuousSessionStart(Model.WorkingTask? task)
        {
            // Without a task or a start date, nothing is remembered or changed, and the current
            // time is returned.
            if (task == null || task.startDate == null)
            {
                return DateTime.Now;
            }

            lock (_lock)
            {
                // Example: the first call for revision 5 with startDate 08:00 stores 08:00. A
                // later call for revision 5 returns 08:00 even if startDate has changed, while
                // revision 6 replaces the pair with its own startDate.
                if (_continuousSessionRevisionId.HasValue &&
                    _continuousSessionRevisionId.Value == task.RevisionId &&
                    _continuousSessionStart.HasValue)
                {
                    return _continuousSessionStart.Value;
                }

                _continuousSessionRevisionId = task.RevisionId;
                _continuousSessionStart = task.startDate.Value;
                return _continuousSessionStart.Value;
            }
        }

        public void PreserveContinuousSessionStart(Model.WorkingTask? task, DateTime continuousStart)
        {
            if (task == null)
            {
                return;
            }

            lock (_lock)
            {
                // Overwrites unconditionally, so the next resolve for this revision returns
                // continuousStart instead of the task's startDate.
                _continuousSessionRevisionId = task.RevisionId;
                _continuousSessionStart = continuousStart;
            }
        }

        public void ClearContinuousSession()
        {
            lock (_lock)
            {
                _continuousSessionRevisionId = null;
                _continuousSessionStart = null;
            }
        }
    }
}
