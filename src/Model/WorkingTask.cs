/*
 * Represents one task in the task list together with its timer. The timer state is startDate,
 * which is null while stopped, plus the banked TotalTimeAmount, while CurrentTimeAmount is the
 * live time since start. Changing IsRunning goes through SetWorkingTimeCounting, which banks
 * elapsed time on stop and stamps a new start on start. SetStartDateAndIsRunning restores a
 * running timer from a known start without banking, and StopTimeCounting banks and stops directly.
 * Display strings switch to the parent fields when the task is a subtask or ticket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TimeTracking.Model
{
   public class WorkingTask
    {
        bool isRunning = false;
        /// <summary>
        /// Null means the timer is not counting; writing this public field directly bypasses
        /// isRunning and the banking in IsRunning.
        /// </summary>
        public DateTime? startDate = null;
        /// <summary>
        /// Тут мы прописываем Id задачи тасК(Жёлтая)
        /// </summary>
        public int TaskId { get; set; }
        /// <summary>
        /// Код проекта(personalOrProject/@MANAGERTASK)
        /// </summary>
        public string ProjectCode { get; set; }


        /// <summary>
        /// Номер ревизии(personalOrProject/WORKGRAPH/@rev)
        /// </summary>
        public string RevisionNumber { get; set; }
        /// <summary>
        /// Ид ревизии(personalOrProject/WORKGRAPH/@ID)
        /// </summary>
        public int RevisionId { get; set; }
        /// <summary>
        ///  Название задачи(personalOrProject/WORKGRAPH/TASKNAME)
        /// </summary>
        public string TaskName { get; set; }

        /// <summary>
        /// Номер задачи(personalOrProject/PERFORMANCE/DRAWNUM)
        /// </summary>
        public string TaskNumber { get; set; }

        /// <summary>
        ///Номер рабочего времени в системе (personalOrProject/@ID)
        /// </summary>
        public int WorkingTimeId { get; set; }


        /// <summary>
        /// Поручили задачу мне/Я поручил мне
        /// </summary>
        public bool IsDelegation { get; set; }

        /// <summary>
        /// Категория задачи Обозначение ---> 01, 02, ... или К - подзадача
        /// </summary>
        public string Category { get; set;  }

        public string PriorityName { get; set; }
        public string PriorityColor { get; set; }
        public bool IsPinned { get; set; }

        /// <summary>
        /// Example: TaskId 12, RevisionId 3 and TaskType "Subtask" give
        /// "dashboard?task=12&amp;revision=3&amp;subtask=true"; a ticket gets no extra flag.
        /// </summary>
        public string Url { get => $"dashboard?task={TaskId}&revision={RevisionId}{ (IsSubtask ? "&subtask=true" : "") }"; }
        /// <summary>
        /// Both ids must be positive.
        /// </summary>
        public bool HasUrl { get => RevisionId > 0 && TaskId > 0; }
        public bool HasPriority => !string.IsNullOrEmpty(PriorityName);

        public string RevisionNumberWithSuffix
        {
            // Example: RevisionNumber "4" gives "rev.4"; null or empty gives an empty string.
            get => $"{(string.IsNullOrEmpty(RevisionNumber) ? "" : "rev.")}" + RevisionNumber;
        }

        public string TaskNumberWithName
        {

            // Subtasks and tickets show the parent's number and name, followed by a trailing
            // space.
            get => !IsSubtaskOrTicket ? $"{TaskNumber} {RevisionNumberWithSuffix} | {TaskName}":  $"{ParentDrawNumber} {RevisionNumberWithSuffix} | {ParentDrawName} ";
        }
        public string TaskNumberWithProjectCode 
        { 
            get => !IsSubtaskOrTicket ? $"{TaskNumber} {RevisionNumberWithSuffix} |  ({ProjectCode})" : $"{ParentDrawNumber} {RevisionNumberWithSuffix} | ({ParentProjectName}) "; 
        }
        public string ProjectOrParentProjectName { 
            get {  
                return IsSubtaskOrTicket ? ParentProjectName?? "" : ProjectCode?? "";
            } 
        }
        public string TaskNumberWithRevision => !IsSubtaskOrTicket ? TaskNumber + " " + RevisionNumberWithSuffix + " " : ParentDrawNumber + " " + RevisionNumberWithSuffix + " ";

        public string TotalTimeAmountString {
            // Hours come from truncated TotalHours, so they can exceed 24, and seconds are
            // dropped. Example: 25 h 7 min 40 s shows "25:07".
            get => $"{((int)(TotalTimeAmount+ CurrentTimeAmount).TotalHours):d2}" + ":" + $"{(TotalTimeAmount + CurrentTimeAmount).Minutes:d2}";
        } 
        public string CurrentTimeAmountString {
            get => $"{((int)CurrentTimeAmount.TotalHours):d2}" + ":" + $"{CurrentTimeAmount.Minutes:d2}";
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        TimeSpan totalTimeAmount = TimeSpan.Zero;
        public TimeSpan TotalTimeAmount { 
            
            get => totalTimeAmount;
            set => this.totalTimeAmount = value;
        }

        /// <summary>
        /// Смотрим, сколько секунд посчитано в таймере на данный момент. Если таймер не запущен, постоянно равняемся 0
        /// </summary>
        public TimeSpan CurrentTimeAmount {
            // Computed from DateTime.Now on every read, so two reads of a running timer differ.
            get => this.startDate == null ?  TimeSpan.Zero : DateTime.Now  - (DateTime) this.startDate;
        }      

        /// <summary>
        /// Состояние таймера для задачи
        /// </summary>
        public bool IsRunning { 
            get => isRunning;
            set {
                // Acts only on a real change, so setting true twice does not restart the count or
                // lose time.
                if (value != isRunning) {
                    isRunning = value;
                    SetWorkingTimeCounting(value);
                };
            } 
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "subtask" is not a subtask.
        /// </summary>
        private readonly List<string> SubTaskTypes = new List<string>() { "Subtask", "Ticket"};

        public string ParentDrawName { get; set; }
        public string ParentDrawNumber { get; set; }
        public string ParentProjectName {  get; set; }
        public string ParentRevNumber { get; set; }
        public string TaskType { get; set; }   
        public bool IsSubtaskOrTicket => SubTaskTypes.Contains(TaskType ?? string.Empty);
        public bool IsSubtask => TaskType?.Equals("Subtask") ?? false;
        public bool IsTicket => TaskType?.Equals("Ticket") ?? false;
        public bool HasUnreadItems { get; set; }        

        public int PriorityArrangement { get; set; } = 99;



        private void SetWorkingTimeCounting(bool isRunning)
        {
            if (isRunning == false && startDate != null)
            {
                //когда останавливаем таймер, увеличиваем состояние тотал анмаунт на количество секунд, которое посчитали в таймере с последнего запуска
                TotalTimeAmount += CurrentTimeAmount;
            }            
            // Time is banked before startDate is cleared because CurrentTimeAmount reads
            // startDate; a new start is truncated to whole seconds.
            this.startDate = isRunning == false ? null : new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
        }

        public void SetStartDateAndIsRunning(DateTime? _startDate) {
            // A null start leaves the state unchanged.
            if (!_startDate.HasValue)
                return;

            // Writes the fields directly, skipping the IsRunning setter, so nothing is banked and
            // the given start keeps its own precision.
            this.startDate = _startDate;
            this.isRunning = true;
        }
        public DateTime? GetStartDateForTimeCounting() {
            return this.startDate;
        }
        public void StopTimeCounting() {
            // When stopped, CurrentTimeAmount is zero, so calling this again adds nothing.
            TotalTimeAmount += CurrentTimeAmount;
            isRunning = false;
            startDate = null;            
        }
    }
}
