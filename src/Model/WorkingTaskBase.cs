/*
 * Caches a task revision locally, with its server ids, display text, priority, pin and unread
 * flags, and timer state. Context keys it on the local Id and indexes the server ids as unique.
 * String lengths are declared with MaxLength.
 */
using System;
using System.ComponentModel.DataAnnotations;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Model
{
    public class WorkingTaskBase
    {
        /// <summary>
        /// A local key, separate from the server's ids.
        /// </summary>
        [Key]
        public int Id { get; set; }
        public int ServerTaskId { get; set; }
        /// <summary>
        /// Context makes this unique by itself and also unique together with ServerTaskId.
        /// </summary>
        public int ServerRevisionId { get; set; }

        [MaxLength(64)]
        public string TaskNumber { get; set; }

        [MaxLength(256)]
        public string TaskName { get; set; }

        [MaxLength(128)]
        public string RevisionNumber { get; set; }

        [MaxLength(256)]
        public string ProjectCode { get; set; }

        [MaxLength(256)]
        public string ParentDrawName { get; set; }

        [MaxLength(64)]
        public string ParentDrawNumber { get; set; }

        [MaxLength(256)]
        public string ParentProjectName { get; set; }

        [MaxLength(128)]
        public string ParentRevNumber { get; set; }

        [MaxLength(64)]
        public string TaskType { get; set; }

        [MaxLength(64)]
        public string Category { get; set; }

        [MaxLength(64)]
        public string PriorityName { get; set; }
        
        [MaxLength(64)]
        public string PriorityColor { get; set; }

        /// <summary>
        /// New rows start with arrangement 99 and IsActive true until they are set otherwise.
        /// </summary>
        public int PriorityArrangement { get; set; } = 99;

        public bool IsActive { get; set; } = true;

        public bool IsDelegation { get; set; }

        public bool HasUnreadItems { get; set; }

        public bool IsPinned { get; set; }

        public int WorkingTimeSeconds { get; set; }
        
        public bool IsRunning { get; set; }

        /// <summary>
        /// Null when no running start has been recorded.
        /// </summary>
        public DateTime? RunningStartDateTime { get; set; }

        public DateTime LastSyncDateTime { get; set; }
    }
}
