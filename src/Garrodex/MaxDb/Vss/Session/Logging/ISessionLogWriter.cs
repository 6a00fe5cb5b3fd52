using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Vss.Session.Logging
{
    /// <summary>
    /// Sink that persists session log entries; call Initialize before writing entries and Close
    /// when done.
    /// </summary>
    public interface ISessionLogWriter
    {
        void WriteEntry(SessionLogEntry logEntry);

        void Initialize(ISessionLog sessionLog, SessionLogType type, System.Guid sessionId);

        void Close();

        /// <summary>
        /// Deletes old logs after backup is completed.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        ValueTask CleanupSessions(CancellationToken cancellationToken);

        /// <summary>
        /// Marks the snapshot stage boundaries in the written log.
        /// </summary>
        void SetReadyForSnapshot();

        void SetPostSnapshot();
    }
}
