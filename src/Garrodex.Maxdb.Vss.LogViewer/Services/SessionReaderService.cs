/*
 * Reads a database's session log JSON files from its backup and restore folders and turns them
 * into SessionLogModel records. GetSessions gathers the files from both folders and parses each
 * one through GetSession(path). It drops any file that fails to parse, then sorts the result by
 * log type and then by newest end time. For logs older than version 2.0, GetSession(path) infers
 * the result, and it measures a running duration for sessions that have no end time. GetDatabases
 * lists the data-path subfolders that contain a service.crt file.
 */
using System;
using System.IO;
using System.Linq;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Newtonsoft.Json;

namespace Garrodex.Maxdb.Vss.LogViewer.Services
{
    class SessionReaderService : ISessionReader
    {
        public SessionLogModel[] GetSessions(string databaseName)
        {
            var basePath = SessionPathHelper.GetDatabasePath(databaseName);

            // A missing folder gives an empty sequence instead of a directory-not-found exception.
            var restore = Directory.Exists(Path.Combine(basePath, "restore"))
                ? Directory.GetFiles(Path.Combine(basePath, "restore")).Select(x => new FileInfo(x))
                : new FileInfo[0];

            var backup = Directory.Exists(Path.Combine(basePath, "backup"))
                ? Directory.GetFiles(Path.Combine(basePath, "backup")).Select(x => new FileInfo(x))
                : new FileInfo[0];

            // The final order comes from the second sort. LINQ ordering is stable, so sessions
            // with the same log type and end time keep their newest-written-first order.
            return backup.Concat(restore)
                .OrderByDescending(x => x.LastWriteTime)
                .Select(file => GetSession(file.FullName))
                .Where(logModel => logModel != null)
                .ToList()
                .OrderBy(x => x.SessionLogType)
                .ThenByDescending(x=>x.EndTime)
                .ToArray();
        }

        public SessionLogModel GetSession(SessionKey sessionKey)
        {
            return GetSession(SessionPathHelper.GetSessionPath(sessionKey));
        }

        public SessionLogModel GetSession(string path)
        {
            try
            {
                var sessionLogData = JsonConvert.DeserializeObject<SessionLogData>(File.ReadAllText(path), new JsonSerializerSettings());

                // The Version constructor throws on a null or malformed string, and the catch
                // below turns that into null.
                var version = new Version(sessionLogData.Version);

                // Logs before version 2.0 carry no usable Result, so an EndTime of
                // DateTime.MinValue counts as Incomplete and any other value as Completed. For an
                // unfinished session, Duration runs up to now: a session started at 10:00 and read
                // at 10:05 shows 5 minutes.
                return new SessionLogModel()
                {
                    DbName = sessionLogData.DbName,
                    EndTime = sessionLogData.EndTime,
                    StartTime = sessionLogData.StartTime,
                    SessionId = sessionLogData.SessionId,
                    SessionLogType = sessionLogData.LogType,
                    SubType = sessionLogData.SubType,
                    Result = version < new Version(2, 0) ? sessionLogData.EndTime == DateTime.MinValue ? SessionResult.Incomplete : SessionResult.Completed
                                                         : sessionLogData.Result,
                    Duration = sessionLogData.EndTime == DateTime.MinValue ? this.SafeElapsedSince(sessionLogData.StartTime) : sessionLogData.EndTime - sessionLogData.StartTime,
                };
            }
            catch (Exception)
            {
                // Any failure gives null: a missing file, bad JSON or a bad version string.
                return null;
            }
        }

        private TimeSpan SafeElapsedSince(DateTime started)
        {
            var now = DateTime.Now;

            // If the start lies after the current local time, the result is clamped to zero
            // instead of a negative span.
            return now < started ? TimeSpan.Zero : now - started;
        }

        public string[] GetDatabases()
        {

            // A folder counts as a database only if it directly holds a file whose name is exactly
            // service.crt, compared case-sensitively.
            return new DirectoryInfo(SessionPathHelper.GetDataPath()).GetDirectories()
                .Where(databaseDirCandidate => databaseDirCandidate.EnumerateFiles().Any(f => f.Name == "service.crt"))
                .Select(databaseDirCandidate => databaseDirCandidate.Name).ToArray();
        }
    }
}
