/*
 * Legacy row for one timed work interval, with its seconds counted, sync flags and any sync error
 * text. IsStopped, LastSyncDateTime and FinishStatus can be set only from within the assembly.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model.Legacy
{
    public class WorkTime
    {
        /// <summary>
        /// Primary key, also set explicitly in LegacyContext.
        /// </summary>
        public int Id { get; set; }
        public int RevId { get; set; }
        public int TaskId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime StopDate { get; set; }
        public int TimeAmount { get; set; }
        public int CountedSeconds { get; set; }
        public bool IsStoppedAndSync { get; set; }
        public bool IsStartedAndSync { get; set; }
        public bool IsStopped { get; internal set; }
        public DateTime LastSyncDateTime { get; internal set; }
        public int FinishStatus { get; internal set; }
        public bool HasErrorDuringSync { get; set; }
        public string ErrorMsgOnSync { get; set; }
        public string UserLogin { get; set; }
    }
}
