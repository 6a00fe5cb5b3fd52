/*
 * Reads databases, sessions and log rows, and starts or stops file watching. The view models pair
 * each Watch call with a later Stop call when the selection moves.
 */
using Garrodex.Maxdb.Vss.LogViewer.Model;

namespace Garrodex.Maxdb.Vss.LogViewer.Services
{
    public interface ILogEntriesReader
    {
        /// <summary>
        /// Called again on each reload, and its result replaces all the shown rows.
        /// </summary>
        LogEntry[] GetLogEntries(SessionKey sessionKey);
    }

    public interface ISessionReader
    {
        string[] GetDatabases();

        SessionLogModel[] GetSessions(string databaseName);

        SessionLogModel GetSession(SessionKey sessionKey);
    }

    /// <summary>
    /// Watches session files and announces their changes through the messenger.
    /// </summary>
    public interface ISessionWatcher
    {
        void WatchDatabase(string databaseName);

        void StopWatchingDatabase(string databaseName);

        void WatchSession(SessionKey sessionKey);

        void StopWatchingSession(SessionKey sessionKey);
    }
}
