/*
 * Shapes a WorkTime record into the nested working_time object sent to the backend. Dates are
 * formatted as "yyyy-MM-dd HH:mm:ss" and the stopped flag becomes 0 or 1. An unset stop date and
 * zero counted seconds become null. WorkTimeReportRouteRootDTO holds a report response: an array
 * of strings plus the server time.
 */
using System;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class WorkTimeDTO
    {
        /// <summary>
        /// Parameterless form for deserialization.
        /// </summary>
        public WorkTimeDTO() { }
        public WorkTimeDTO(WorkTime workTime)
        {
            
            // delegation and manual are not set here and stay null.
            working_time = new Working_Time()
            {
                id = workTime.ServerId,
                revision = workTime.RevId,
                startDateTime = workTime.StartDate.ToString("yyyy-MM-dd HH:mm:ss"),
                stopDateTime = workTime.StopDate > DateTime.MinValue? workTime.StopDate.ToString("yyyy-MM-dd HH:mm:ss") : null,
                timeAmount = workTime.TimeAmount,
                countedSeconds = workTime.CountedSeconds > 0 ? workTime.CountedSeconds : null,
                finished = workTime.IsStopped ? 1:0,
                status = workTime.FinishStatus

            };
        }

        public Working_Time working_time { get; set; }


        public class Working_Time
        {
            public int? id { get; set; }
            public int revision { get; set; }

            public int timeAmount { get; set; }

            public string startDateTime { get; set; }

            public string stopDateTime { get; set; }

            public int? countedSeconds { get; set; }

            public int? delegation { get; set; }

            public int? manual { get; set; }

            public int finished { get; set; }

            public int status { get; set; }

        }

    }

    public class WorkTimeReportRouteRootDTO
    {
        public string [] workingTimeArray { get; set; }
        
        public ServerDateTime ServerDateTime { get; set; }
    }
}
