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

            var restore = Directory.Exists(Path.Combine(basePath, "restore"))
                ? Directory.GetFiles(Path.Combine(basePath, "restore")).Select(x => new FileInfo(x))
                : new FileInfo[0];

            var backup = Directory.Exists(Path.Combine(basePath, "backup"))
                ? Directory.GetFiles(Path.Combine(basePath, "backup")).Select(x => new FileInfo(x))
                : new FileInfo[0];

            // The LastWriteTime ordering is overridden by the final sort; results end up grouped
            // by log type, newest end time first within each group.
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
                // Any unreadable, malformed or missing file makes this method return null, and
                // GetSessions drops those entries.
                var badSessionLogData = JsonConvert.DeserializeObject<SessionLogData>(File.ReadAllText(path), new JsonSerializerSettings());

                var version = new Version(badSessionLogData.Version);

                return new SessionLogModel()
                {
                    DbName = badSessionLogData.DbName,
                    EndTime = badSessionLogData.EndTime,
                    StartTime = badSessionLogData.StartTime,
                    SessionId = badSessionLogData.SessionId,
                    SessionLogType = badSessionLogData.LogType,
                    SubType = badSessionLogData.SubType,
                    Result = version < new Version(2, 0) ? badSessionLogData.EndTime == DateTime.MinValue ? 0 : SessionResult.Completed
                                                         : (SessionResult)badSessionLogData.Result,
                    Duration = badSessionLogData.EndTime == DateTime.MinValue ? this.SaveCalcStart(badSessionLogData.StartTime) : badSessionLogData.EndTime - badSessionLogData.StartTime,
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Clamps to zero when the start time lies in the future, for example after a clock change.
        /// </summary>
        private TimeSpan SaveCalcStart(DateTime started)
        {
            var now = DateTime.Now;

            return now < started ? TimeSpan.Zero : now - started;
        }

        public string[] GetDatabases()
        {

            var diWatchedDir = new DirectoryInfo(SessionPathHelper.GetDataPath());

            // Only folders holding a service.crt file are listed as databases.
            return diWatchedDir.GetDirectories()
                .Where(databaseDirCandidate => databaseDirCandidate.EnumerateFiles().Any(f => f.Name == "service.crt"))
                .Select(databaseDirCandidate => databaseDirCandidate.Name).ToArray();
        }
    }
}
