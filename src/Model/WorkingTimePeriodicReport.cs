using Humanizer;
using System;
using System.Diagnostics;

namespace TimeTracking.Model
{
    /// <summary>
    /// The period total is the MonthBaseTime offset plus the fixed TimeAmount plus the running
    /// interval.
    /// </summary>
    public class WorkingTimePeriodicReport
    {        
        bool isRunning = false;
        
        public string Header { get; set; }

        DateTime? startDate = null;
        /// <summary>
        /// Учитывает только зафиксированное время работы, т.е. тогда, когда останавливается таймер
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        TimeSpan timeAmount = TimeSpan.Zero;
        public TimeSpan TimeAmount { get => timeAmount; set => this.timeAmount = value; }

        public string TimeAmountString
        {
            get
            {
                TimeSpan totalAmount = MonthBaseTime + (TimeAmount + CurrentTimeAmount);
                string prefix = "";
                // A sign is shown only when MonthBaseTime is non-zero, e.g. a base of -8 h with 6
                // h 30 min worked gives "-01:30". Without a base the same work gives "06:30".
                if (MonthBaseTime.Ticks != 0)
                {
                    prefix = totalAmount.Ticks < 0 ? "-" : "+";
                }
                prefix += $"{Math.Abs((int)totalAmount.TotalHours):d2}";
                return prefix + ":" + $"{Math.Abs(totalAmount.Minutes):d2}";
            }
        }



        /// <summary>
        /// Если за месяц отработали не полную смену, то записываем недработанные часы
        /// </summary>
        public TimeSpan MonthBaseTime { get; set; }

        /// <summary>
        /// Смотрим, сколько секунд посчитано в таймере на данный момент. Если таймер не запущен, постоянно равняемся 0
        /// </summary>
        public TimeSpan CurrentTimeAmount
        {
            get => this.startDate == null ? TimeSpan.Zero : DateTime.Now - this.startDate.Value;
        }
        /// <summary>
        /// Состояние таймера для задачи
        /// </summary>
        public bool IsRunning
        {
            get
            {
                return isRunning;
            }
            set
            {
                if (value != isRunning)
                {
                    isRunning = value;                    
                };
            }
        }        

        public void SetStartDate(DateTime? _startDate)
        {
            // A null start adds the running interval before startDate is cleared. A non-null start
            // replaces startDate without adding the previous interval.
            IsRunning = _startDate != null;
            if (IsRunning==false) {
                TimeAmount += CurrentTimeAmount;
            } 
            this.startDate = IsRunning == false ? null : _startDate;
        }

        public void ResetStartDate()
        {
            // Restarts a running interval at the current time. A stopped timer keeps a null start.
            this.startDate = this.startDate == null ? null : DateTime.Now;
        }
    }
}
