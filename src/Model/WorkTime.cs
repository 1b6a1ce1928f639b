/*
 * Stores one timed work record for a task and revision, with its counters, sync flags and the
 * user's login. Start and stop times are cut to whole seconds whenever they are set. The status
 * setters are internal.
 */
using System;

namespace TimeTracking.Model
{
    public class WorkTime
    {
        private DateTime startDate;
        private DateTime stopDate;

        /// <summary>
        /// The importer passes an empty login here and then sets UserLogin in its object
        /// initializer.
        /// </summary>
        public WorkTime(string userLogin)
        {
            UserLogin = userLogin;
        }
        public int Id { get; set; }
        public int RevId { get; set; }
        public int TaskId { get; set; }

        public int? ServerId { get; set; }

        public DateTime StartDate
        {
            get
            {
                return startDate;
            }
            set
            {
                // Rebuilding from its parts drops fractions of a second, so 10:15:42.678 becomes
                // 10:15:42. The result's Kind is always Unspecified.
                startDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }
        public DateTime StopDate
        {
            get
            {
                return stopDate;
            }
            set
            {
                // Same truncation as StartDate, so both ends of a record sit on whole seconds.
                stopDate = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second);
            }
        }


        public int TimeAmount { get; set; }
        public int CountedSeconds { get; set; }
        public bool IsStoppedAndSync { get; set; }
        public bool IsStartedAndSync { get; set; }
        /// <summary>
        /// Internal setters let only this assembly change completion and sync state.
        /// </summary>
        public bool IsStopped { get; internal set; }
        public DateTime LastSyncDateTime { get; internal set; }
        /// <summary>
        /// Kept as an int; the importer stores (int)FinishStatus.NotFinished here.
        /// </summary>
        public int FinishStatus { get; internal set; }
        public bool HasErrorDuringSync { get; set; }
        public string ErrorMsgOnSync { get; set; }
        public string UserLogin { get; set; }

        public bool IsDelegation { get; internal set; }

        /// <summary>
        /// Lists every field on one line, including ServerId last.
        /// </summary>
        public override string ToString()
        {
            return $"ID {Id}, RevId:{RevId}, TaskId:{TaskId}, StartDate:{StartDate}, StopDate:{StopDate}, TimeAmount:{TimeAmount}, CountedSeconds:{CountedSeconds}, " +
                $"IsStoppedAndSync:{IsStoppedAndSync}, IsStartedAndSync:{IsStartedAndSync}, IsStopped:{IsStopped}, LastSyncDateTime:{LastSyncDateTime}," +
                $" FinishStatus:{FinishStatus}, HasErrorDuringSync:{HasErrorDuringSync}, ErrorMsgOnSync:{ErrorMsgOnSync}, UserLogin:{UserLogin}, ServerId:{ServerId}";
        }
    }
}
