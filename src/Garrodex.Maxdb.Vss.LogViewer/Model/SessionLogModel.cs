/*
 * Holds one session's row in the session list: SessionListViewModel gets an array of these per
 * database, and LogEntriesViewModel builds a SessionKey from DbName, SessionLogType and SessionId.
 */
using System;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

namespace Garrodex.Maxdb.Vss.LogViewer.Model
{
    /// <summary>
    /// One session as the session list shows it.
    /// </summary>
    public class SessionLogModel
    {
        public string DbName { get; set; }
        public SessionLogType SessionLogType { get; set; }
        public string SubType { get; set; }
        public Guid SessionId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration { get; set; }
        public SessionResult Result { get; set; }
    }
}
