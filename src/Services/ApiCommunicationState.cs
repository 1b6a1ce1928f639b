/*
 * Tracks whether the backend was last reachable and how many synchronization requests are in
 * flight, all behind one lock, and raises Changed when either visible state moves. Each
 * BeginRequest must be paired with a CompleteRequest that carries the same id and sync flag. Ids
 * only grow, so an availability result from an older request cannot overwrite one from a newer
 * request.
 */
using System;

namespace TimeTracking.Services
{
    /// <summary>
    /// Latest backend availability and synchronization status.
    /// </summary>
    public class ApiCommunicationState
    {
        private readonly object gate = new object();
        /// <summary>
        /// Incremented with Interlocked rather than under the lock; the first id handed out is 1.
        /// </summary>
        private long nextRequestId;
        /// <summary>
        /// Id of the newest request whose online result was applied; starts at 0, so the first
        /// result is always taken.
        /// </summary>
        private long lastAvailabilityRequestId;
        private int activeSynchronizations;
        /// <summary>
        /// Null until some request reports availability.
        /// </summary>
        private bool? isOnline;

        /// <summary>
        /// Raised after availability or synchronization state changes.
        /// </summary>
        public event Action Changed;

        public bool? IsOnline
        {
            get
            {
                lock (gate) return isOnline;
            }
        }

        public bool IsSynchronizing
        {
            get
            {
                lock (gate) return activeSynchronizations > 0;
            }
        }

        public long BeginRequest(bool isSynchronization)
        {
            // Sync begins raise Changed every time; plain requests raise nothing until they
            // complete.
            long requestId = System.Threading.Interlocked.Increment(ref nextRequestId);

            if (isSynchronization)
            {
                lock (gate) activeSynchronizations++;
                Changed?.Invoke();
            }

            return requestId;
        }

        public void CompleteRequest(long requestId, bool isSynchronization, bool? online)
        {
            bool notify = false;

            lock (gate)
            {
                if (isSynchronization)
                {
                    activeSynchronizations--;
                    // Changed fires only when the last sync ends, for example when the count goes
                    // from 1 to 0, not from 2 to 1.
                    notify = activeSynchronizations == 0;
                }

                // Stale results are ignored: if request 7 reported first, a late result from
                // request 5 fails this test. A null online means the request had no availability
                // answer.
                if (online.HasValue && requestId >= lastAvailabilityRequestId)
                {
                    lastAvailabilityRequestId = requestId;
                    if (isOnline != online)
                    {
                        isOnline = online;
                        notify = true;
                    }
                }
            }

            // Raised after the lock is released, so handlers do not run while it is held.
            if (notify) Changed?.Invoke();
        }
    }
}
