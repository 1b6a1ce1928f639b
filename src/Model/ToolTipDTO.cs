/*
 * Carries project code, revision, task, subtask and category text as plain strings, with no logic.
 */
namespace TimeTracking.Model
{
    public class ToolTipDTO
    {
        public string ProjectCode { get; set; }
        public string RevisionNumber { get; set; }
        public string TaskName { get; set; }
        public string SubTask { get; set; }
        public string Category { get; set; }
    }
}
