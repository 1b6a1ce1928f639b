/*
 * Keeps the six most recent activity timestamps in a queue under a lock. It reports whether any
 * two consecutive entries lie farther apart than a given threshold. When a gap is found, the
 * method returns the timestamp before the gap and clears the window, so the same gap is reported
 * once.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System;

namespace TimeTracking.Helpers
{
    public class InactivityGapDetector
    {
        /// <summary>
        /// Window size: older entries are dropped once six are held.
        /// </summary>
        private const int MaxCount = 6;
        private readonly ILogger<InactivityGapDetector> _logger;
        private readonly Queue<DateTime> _timestamps = new();
        private readonly object _lock = new();

        public InactivityGapDetector(ILogger<InactivityGapDetector> logger)
        {
            _logger = logger;
            _logger.LogInformation("InactivityGapDetector initialized");
        }


        public void AddTimestamp(DateTime timestamp)
        {
            _logger.LogInformation($"AddTimestamp: {timestamp:yyyy-MM-dd HH:mm:ss}");

            lock (_lock)
            {
                // Dropping the oldest entry first keeps the queue at most MaxCount long.
                if (_timestamps.Count >= MaxCount)
                {
                    _timestamps.Dequeue();
                }

                _timestamps.Enqueue(timestamp);

                // Logs the whole window at Information level on every add.
                _logger.LogInformation("Timestamps:");
                foreach (var t in _timestamps)
                {
                    _logger.LogInformation($" - {t:yyyy-MM-dd HH:mm:ss}");
                }
            }
        }
        public bool HasBreakLongerThan(TimeSpan threshold, out DateTime? previousActivityTime)
        {
            lock (_lock)
            {
                previousActivityTime = null;

                // A gap needs at least two timestamps.
                if (_timestamps.Count < 2)
                    return false;

                DateTime? previous = null;

                // Walks in insertion order, not sorted order. Example: 10:00, 10:02 and 10:30 with
                // a 15-minute threshold find the 28-minute gap and report 10:02.
                foreach (var current in _timestamps)
                {
                    if (previous != null && (current - previous) > threshold)
                    {
                        previousActivityTime = previous;

                        // Clearing prevents the same gap being reported again on the next check.
                        _timestamps.Clear();
                        return true;
                    }
                    previous = current;
                }

                return false;
            }
        }

        public IReadOnlyCollection<DateTime> GetTimestamps()
        {
            lock (_lock)
            {
                // Returns a copy so callers can enumerate it outside the lock.
                return _timestamps.ToArray();
            }
        }
    }
}
