/*
 * Carries one working time record that may arrive in two shapes: newer string startDateTime,
 * stopDateTime and revisionId fields, or older startDate and stopDate of any JSON kind plus
 * revision. The accessor methods prefer the newer fields and fall back to the older ones.
 */
using System;
using System.Text.Json;

namespace TimeTracking.Model.DTO
{
    public class WorkingTimeDTO
    {
        public int id { get; set; }
        public int revisionId { get; set; }
        public int revision { get; set; }
        public int taskId { get; set; }
        public int timeAmount { get; set; }
        public string startDateTime { get; set; }
        public string stopDateTime { get; set; }
        public JsonElement startDate { get; set; }
        public JsonElement stopDate { get; set; }
        public int finished { get; set; }
        public int status { get; set; }
        public int userId { get; set; }
        /// <summary>
        /// Only a positive revisionId wins. Example: revisionId 0 and revision 7 give 7.
        /// </summary>
        public int GetRevisionId() => revisionId > 0 ? revisionId : revision;
        public string GetStartDateTimeRaw()
        {
            if (!string.IsNullOrWhiteSpace(startDateTime))
            {
                return startDateTime;
            }

            // The older field is used only when the string field is null, empty or whitespace.
            return TryGetDateTimeFromElement(startDate, out var legacyStart) ? legacyStart : null;
        }

        public string GetStopDateTimeRaw()
        {
            if (!string.IsNullOrWhiteSpace(stopDateTime))
            {
                return stopDateTime;
            }

            return TryGetDateTimeFromElement(stopDate, out var legacyStop) ? legacyStop : null;
        }

        /// <summary>
        /// Accepts a non-blank string, an object whose dateTime property is a non-blank string, or
        /// an array searched recursively in order; numbers and booleans yield false. Example:
        /// [null, {"dateTime":"x"}] gives "x".
        /// </summary>
        private static bool TryGetDateTimeFromElement(JsonElement element, out string dateTime)
        {
            dateTime = null;

            // Undefined is what a default JsonElement holds when the property was absent from the
            // payload.
            if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                dateTime = element.GetString();
                return !string.IsNullOrWhiteSpace(dateTime);
            }

            if (element.ValueKind == JsonValueKind.Object)
            {
                if (element.TryGetProperty("dateTime", out var dateTimeElement) && dateTimeElement.ValueKind == JsonValueKind.String)
                {
                    dateTime = dateTimeElement.GetString();
                    return !string.IsNullOrWhiteSpace(dateTime);
                }

                return false;
            }

            if (element.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (TryGetDateTimeFromElement(item, out dateTime))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
