/*
 * Watches session JSON files on disk and turns file changes into messenger notifications.
 * WatchDatabase creates one FileSystemWatcher per lower-cased database path, including subfolders.
 * WatchSession also marks a session key, so that changes to it send an extra WatchedSessionChanged
 * message. Each event whose path maps to a session key is sent twice as DatabaseSessionsChanged,
 * once typed and once plain, and a third time as WatchedSessionChanged if the session is marked.
 * StopWatchingSession removes the mark and disposes the database watcher once no marked session of
 * that database remains.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using GalaSoft.MvvmLight.Messaging;

namespace Garrodex.Maxdb.Vss.LogViewer.Services
{
    class SessionWatcher : ISessionWatcher
    {
        private readonly IMessenger _messenger;

        // Read by the watchers' events on pool threads while the UI thread adds and removes.
        private readonly ConcurrentDictionary<SessionKey, bool> _watchedSessions = new ConcurrentDictionary<SessionKey, bool>();
        /// <summary>
        /// Keyed by the lower-cased database path, so names that differ only in case share one
        /// watcher.
        /// </summary>
        private readonly Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>();

        public SessionWatcher(IMessenger messenger)
        {
            _messenger = messenger;
        }

        public void WatchSession(SessionKey sessionKey)
        {
            _watchedSessions.TryAdd(sessionKey, true);

            WatchDatabase(sessionKey.DatabaseName);
        }

        public void WatchDatabase(string databaseName)
        {
            string basePath = SessionPathHelper.GetDatabasePath(databaseName).ToLowerPath();

            // If the folder does not exist yet, nothing is watched, and a later call has to try
            // again.
            if (!_watchers.ContainsKey(basePath) && Directory.Exists(basePath))
            {
                var watcher = new FileSystemWatcher(basePath, "*.json")
                {
                    IncludeSubdirectories = true,
                };

                watcher.Changed += Watcher_Event;
                watcher.Created += Watcher_Event;
                watcher.Deleted += Watcher_Event;
                // Events are enabled only after all three handlers are attached, so no early
                // change is missed by a handler.
                watcher.EnableRaisingEvents = true;

                _watchers.Add(basePath, watcher);
            }
        }

        private void Watcher_Event(object sender, FileSystemEventArgs e)
        {
            // GetSessionKey returns null for paths that don't map to a session, and those events
            // are ignored.
            SessionKey sessionKey = SessionPathHelper.GetSessionKey(e.FullPath.ToLowerPath());

            if (sessionKey == null) return;

            // Created becomes Added, Deleted becomes Removed, and Changed becomes Updated.
            if (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Deleted)
            {
                var changeEvent = new SessionChangeEvent()
                {
                    ChangeType = e.ChangeType == WatcherChangeTypes.Created ? SessionChangeType.Added
                               : e.ChangeType == WatcherChangeTypes.Deleted ? SessionChangeType.Removed
                               : SessionChangeType.Updated,
                    SessionKey = sessionKey,
                };

                _messenger.Send(new NotificationMessage<SessionChangeEvent>(changeEvent, "DatabaseSessionsChanged"));
                // Listeners that only need to refresh can use this plain notification, which
                // carries no change details.
                _messenger.Send(new NotificationMessage(this, "DatabaseSessionsChanged"));

                if (_watchedSessions.ContainsKey(sessionKey))
                {
                    _messenger.Send(new NotificationMessage<SessionChangeEvent>(changeEvent, "WatchedSessionChanged"));
                }
            }
        }

        public void StopWatchingSession(SessionKey sessionKey)
        {
            _watchedSessions.TryRemove(sessionKey, out _);

            // The database watcher is kept while any other marked session of the same database is
            // still watched.
            if (_watchedSessions.Keys.All(x => x.DatabaseName != sessionKey.DatabaseName))
            {
                StopWatchingDatabase(sessionKey.DatabaseName);
            }
        }

        public void StopWatchingDatabase(string databaseName)
        {
            string basePath = SessionPathHelper.GetDatabasePath(databaseName).ToLowerPath();

            // Stopping an unwatched database does nothing.
            if (!_watchers.ContainsKey(basePath)) return;

            // Disposing the watcher stops its events before it is removed from the map.
            _watchers[basePath].Dispose();
            _watchers.Remove(basePath);
        }
    }
}
