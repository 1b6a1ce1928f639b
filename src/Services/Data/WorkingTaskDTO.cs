/*
 * Carries one task as received from the backend: drawing, revision and project identifiers and
 * names, parent fields, type, category, priority and read state. WorkingTaskDTORoot wraps the task
 * list together with the server's time.
 */
using System;
using System.Collections.Generic;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class WorkingTaskDTO  
    {
        
		public int id { get; set; }

		public string drawNumber { get; set; }
        public string drawName { get; set; }
        public int revId { get; set; }
        public string revNumber { get; set; }
        public int projectId { get; set; }
        public string projectName { get; set; }
        public int workingTime { get; set; }
        /// <summary>
        /// Nullable, so a missing value stays distinct from 0.
        /// </summary>
        public int? finished { get; set; }
        public DateTime? startDateTime { get; set; }

        public string parentDrawName { get; set; }

        public string parentDrawNumber { get; set; }

        public string parentProjectName { get; set; }

        public string parentRevNumber { get; set; }
        public string  taskType { get; set; }
        public string category { get; set; }

        public string PriorityName { get; set; }

        public string PriorityColor { get; set; }

        /// <summary>
        /// Keeps 99 when the payload leaves the field out; a null sent explicitly replaces it.
        /// </summary>
        public int? PriorityArrangement { get; set; } = 99;

        /// <summary>
        /// Starts at 0 when absent from the payload, as PriorityArrangement starts at 99.
        /// </summary>
        public int? delegation { get; set; } = 0;

        /// <summary>
        /// Null when the payload does not report read state.
        /// </summary>
        public bool? unread { get; set; }


    }

    public class WorkingTaskDTORoot
    {
        public List<WorkingTaskDTO> tasks { get; set; }

        public ServerDateTime ServerDateTime { get; set; }
    }
}
