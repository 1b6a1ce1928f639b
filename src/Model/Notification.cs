/*
 * Describes one notification read from JSON, with properties derived for display. They flag
 * reminders and read state, hide a description that repeats the name, and join date and project
 * into one line. They also build a dashboard link from AdditionalParams for comment and task
 * elements.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using TimeTracking.Model.Converter;

namespace TimeTracking.Model
{
    public class Notification
    {
        public int Id { get; set; }

        public int NotificationType { get; set; }

        /// <summary>
        /// Only type 200 counts as a reminder.
        /// </summary>
        public bool IsReminder => NotificationType == 200;
        public int Checked { get; set; }
        /// <summary>
        /// Only 1 means read. NotificationRoot treats Checked == 0 as unread, so any other value
        /// counts as neither.
        /// </summary>
        public bool IsRead => Checked == 1;
        public string Element { get; set; }
        public int? ElementId { get; set; }
        public string Parameter { get; set; }

        public string NotificationDate { get; set; }

        [JsonConverter(typeof(CustomDateTimeConverter))]
        public DateTime? NotificationDateWithTime { get; set; }
        public string Name { get; set; }

        private string description;

        public string Description
        {
            get
            {
                // Null counts as empty, and the comparison uses the current culture, ignoring
                // case. For example, Name "Meeting" with description "meeting" gives an empty
                // string. A null description with a non-empty Name still returns null.
                return (description ?? string.Empty).Equals(Name ?? string.Empty, StringComparison.CurrentCultureIgnoreCase) ? string.Empty : description;
            }
            set
            {
                description = value;
            }
        }


        /// <summary>
        /// Needs NotificationDateWithTime to have a value. With project "P1" this gives "yyyy-MM-dd
        /// HH:mm | P1"; without AdditionalParams the text ends with "| ".
        /// </summary>
        public string DateTimeWithProject => NotificationDateWithTime.Value.ToString("yyyy-MM-dd HH:mm") + " | " + this.AdditionalParams?.Project;
                                                                         
        public string Url
        {
            get
            {
                // Without parameters no link is built, whatever the element.
                if (this.AdditionalParams == null)
                    return string.Empty;

                // Example: TaskId 7, RevisionId 3 and Item "x" give
                // "dashboard?task=7&revision=3&item=x". Null ids print as empty values.
                if (Element == "comment")
                {
                    if (this.AdditionalParams?.Item == null)
                        return $"dashboard?task={this.AdditionalParams.TaskId}&revision={this.AdditionalParams.RevisionId}";
                    else
                        return $"dashboard?task={this.AdditionalParams.TaskId}&revision={this.AdditionalParams.RevisionId}&item={this.AdditionalParams.Item}";
                }
                else if (Element == "task")
                {
                    // Task links never carry an item; any element other than "comment" or "task"
                    // gets an empty string.
                    return $"dashboard?task={this.AdditionalParams.TaskId}&revision={this.AdditionalParams.RevisionId}";
                }
                else
                    return string.Empty;
            }
        }
        [JsonConverter(typeof(AdditionalParamsConverter))]
        public AdditionalParams AdditionalParams { get; set; } = null;
    }

    /// <summary>
    /// Extra notification data; Notification.Url and DateTimeWithProject read it.
    /// </summary>
    public class AdditionalParams
    {
        public string Item { get; set; }
        public int? RevisionId { get; set; }
        public int? TaskId { get; set; }
        public string Project { get; set; }
        public string ProjectFullName { get; set; }
        public bool? Subtask { get; set; }
    }
}
