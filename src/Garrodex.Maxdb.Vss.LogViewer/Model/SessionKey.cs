using System;
using Garrodex.MaxDb.Vss.Session.Logging;

namespace Garrodex.Maxdb.Vss.LogViewer.Model
{
    /// <summary>
    /// Names one session file: database, log type and session id.
    /// </summary>
    public record SessionKey(string DatabaseName, SessionLogType SessionLogType, Guid SessionId)
    {
        // Database names compare ignoring case, as Windows paths do: the watcher's keys come from lower-cased paths.
        public virtual bool Equals(SessionKey other) =>
            other != null && SessionId == other.SessionId && SessionLogType == other.SessionLogType
            && string.Equals(DatabaseName, other.DatabaseName, StringComparison.OrdinalIgnoreCase);

        public override int GetHashCode() => HashCode.Combine(DatabaseName?.ToLowerInvariant(), SessionLogType, SessionId);
    }
}
