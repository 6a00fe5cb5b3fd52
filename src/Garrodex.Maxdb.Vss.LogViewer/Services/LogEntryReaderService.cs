/*
 * Turns a session's JSON log file into a flat LogEntry list for display, and maps between session
 * keys and file paths. GetLogEntries reads the file found by GetSessionPath and orders the entries
 * by sequence. It then derives the parent, child, duration and result values. It also caches the
 * last good list, which is reused when a later read of the same session fails. SessionPathHelper
 * builds paths under the common application data folder and parses such paths back into keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using Garrodex.MaxDb.Vss.Session;
using Newtonsoft.Json;
using Garrodex.MaxDb.Vss.Session.Logging;

namespace Garrodex.Maxdb.Vss.LogViewer.Services
{
    class LogEntryReaderService : ILogEntriesReader
    {
        public LogEntry[] GetLogEntries(SessionKey sessionKey)
        {
            var sessionPath = sessionKey.GetSessionPath();
            // A session without a log file yields an empty array, not an error.
            if (!File.Exists(sessionPath))
                return new LogEntry[0];

            try
            {
                var data = JsonConvert.DeserializeObject<SessionLogData>(File.ReadAllText(sessionPath), new JsonSerializerSettings());

                // A malformed version string throws here and is handled by the catch below.
                var currentVersion = new Version(data.Version);
                var vsslogentries = new List<LogEntry>();
                foreach (var entry in data.Entries.OrderBy(x => x.Sequence))
                {
                    var logEntryModel = new LogEntry()
                    {
                        Message = entry.Message,
                        Level = entry.Level,
                        IsOperation = entry.IsOperation
                    };

                    // HasParent means the parent id refers to an entry present in this file; a
                    // parent that is not in the file leaves it false.
                    if (data.Entries.FirstOrDefault(x => x.Id == entry.ParentId) != null)
                    {
                        logEntryModel.HasParent = true;
                    }

                    switch (entry)
                    {
                        case SessionEventLogEntry e:
                            logEntryModel.EntryType = e.Type;
                            break;
                        case SessionLogOperationEntry e:
                            // Once the session has an end time, an operation that is still
                            // unfinished can no longer finish, so it is shown as aborted at the
                            // session end.
                            if (data.EndTime != DateTime.MinValue && e.Finisched == DateTime.MinValue)
                            {
                                e.Finisched = data.EndTime;
                                e.Result = SessionOperationResult.Aborted;
                                e.Running = false;
                            }

                            // Example: started 10:00 and finished 10:05 gives 5 minutes; a running
                            // operation shows the time from its start up to now.
                            logEntryModel.Duration = e.Running ? SafeElapsedSince(e.Started) : (e.Finisched - e.Started);
                            logEntryModel.Running = e.Running;
                            logEntryModel.StartTime = e.Started;
                            // Results are only taken from files of version 2.0 or later; for
                            // example, version 1.5 gives SessionOperationResult.Null.
                            if (currentVersion >= new Version(2, 0))
                            {
                                logEntryModel.OperationResult = e.Result;
                            }
                            else
                            {
                                logEntryModel.OperationResult = SessionOperationResult.Null; // fallback as there is no way to detect
                            }
                            break;
                    }

                    vsslogentries.Add(logEntryModel);
                }

                // An entry has children when the next entry is deeper. Example: levels 1, 2, 2, 1
                // mark only the first entry; the last entry is never checked because it has no
                // successor.
                for (int i = 0; i < vsslogentries.Count - 1; i++)
                {
                    var logEntryModel = vsslogentries[i];
                    if (vsslogentries[i + 1].Level > logEntryModel.Level)
                    {
                        logEntryModel.HasChild = true;
                    }
                }

                _lastResult = vsslogentries;
                _lastKey = sessionKey;
                return vsslogentries.ToArray();
            }
            catch (Exception)
            {
                // On a read or parse failure, the last successful list of the same session is
                // returned so the display does not go empty.
                return sessionKey == _lastKey ? _lastResult.ToArray() : new LogEntry[0];
            }

        }

        private TimeSpan SafeElapsedSince(DateTime started)
        {
            // A start time later than the local clock gives zero instead of a negative duration.
            var now = DateTime.Now;
            if (now < started)
                return TimeSpan.Zero;

            return now - started;

        }

        private List<LogEntry> _lastResult = new List<LogEntry>();
        private SessionKey _lastKey;
    }

    public static class SessionPathHelper
    {
        /// <summary>
        /// Builds the path data\db\sessions\backup-or-restore\id.json, lowercased on Windows.
        /// </summary>
        public static string GetSessionPath(this SessionKey sessionKey)
        {
            // Any type other than Backup maps to the restore folder.
            var sessionType = sessionKey.SessionLogType == SessionLogType.Backup
                ? "backup"
                : "restore";

            return Path.Combine(GetDatabasePath(sessionKey.DatabaseName),
                sessionType, $"{sessionKey.SessionId}.json").ToLowerPath();
        }

        public static string GetDatabasePath(string databaseName)
        {
            return Path.Combine(GetDataPath(), databaseName, "sessions");
        }


        public static string GetDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "garrodex", "MaxBack", "VSSWriter");
        }

        /// <summary>
        /// Reverses GetSessionPath. It removes the data folder and then expects exactly four parts:
        /// database, sessions folder, type and file. Example:
        /// mydb/sessions/restore/&lt;guid&gt;.json gives mydb, sessions, restore and the file name.
        /// A wrong part count, an unknown type or a file name that is not a Guid returns null.
        /// </summary>
        public static SessionKey GetSessionKey(string path)
        {
            path = path.ToLowerPath().Replace(GetDataPath().ToLowerPath(), "")
                .TrimStart(Path.DirectorySeparatorChar);
            var parts = path.Split(Path.DirectorySeparatorChar);
            if (parts.Length!= 4)
                return null;

            SessionLogType sessionType;
            // The comparison uses lowercase because the path was lowercased on Windows.
            switch (parts[2])
            {
                case "backup":
                    sessionType = SessionLogType.Backup;
                    break;
                case "restore":
                    sessionType = SessionLogType.Restore;
                    break;
                default:
                    return null;
            }

            Guid sessionId;
            try
            {
                sessionId = Guid.Parse(Path.GetFileNameWithoutExtension(parts[3]));
            }
            catch (Exception)
            {
                return null;
            }

            // On Windows the database name comes back lowercased.
            return new SessionKey(parts[0], sessionType, sessionId);
        }

        /// <summary>
        /// Lower-cased on Windows, whose paths ignore case; other systems keep the case.
        /// </summary>
        public static string ToLowerPath(this string path) =>
            OperatingSystem.IsWindows() ? path.ToLowerInvariant() : path;

    }
}
