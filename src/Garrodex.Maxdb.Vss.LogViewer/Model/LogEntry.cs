using System;
using Garrodex.MaxDb.Vss.Session;

namespace Garrodex.Maxdb.Vss.LogViewer.Model
{
    /// <summary>
    /// One row of a session's log as the viewer shows it; Level, HasParent and HasChild give its place in the tree.
    /// </summary>
    public class LogEntry
    {
        public string Message { get; set; }
        public int Level { get; set; }
        public bool IsOperation { get; set; }
        public bool HasParent { get; set; }
        public bool HasChild { get; set; }
        public SessionEventLogEntryType EntryType { get; set; }
        public DateTime StartTime { get; set; }
        public TimeSpan Duration { get; set; }
        public bool Running { get; set; }
        public SessionOperationResult OperationResult { get; set; }
    }
}
