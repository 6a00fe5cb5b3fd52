/*
 * Shows the log rows of the session picked in the session list. Three messenger handlers drive it.
 * A session pick calls ShowSession. A change to the watched session's file calls Load. The
 * periodic "Time has passed" notice calls Load only while some row is Running. Initialize must run
 * before any of these messages arrive, or they go unheard.
 */
using System.Linq;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using Garrodex.Maxdb.Vss.LogViewer.Services;
using Garrodex.MVVM;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    /// <summary>
    /// The entries of the current session: read again when its file changes, and on each timer tick while one of
    /// its operations runs.
    /// </summary>
    public class LogEntriesViewModel : ViewModelBase, IContentView, IInitializable
    {
        private readonly ILogEntriesReader _logEntriesReader;
        private readonly ISessionWatcher _sessionWatcher;
        private SessionKey _sessionKey;
        private SessionLogModel _session;
        private LogEntry[] _logEntries = new LogEntry[0];

        public LogEntriesViewModel(ILogEntriesReader logEntriesReader, ISessionWatcher sessionWatcher, IMessenger messenger)
            : base(messenger)
        {
            _logEntriesReader = logEntriesReader;
            _sessionWatcher = sessionWatcher;
        }

        public void Initialize()
        {
            // The senders may be on other threads than the UI: the watcher, the timer.
            MessengerInstance.Register<NotificationMessage<SessionLogModel>>(this, m =>
            {
                if (m.Notification == "CurrentSessionChanged")
                    DispatcherHelper.CheckBeginInvokeOnUI(() => ShowSession(m.Content));
            });
            MessengerInstance.Register<NotificationMessage<SessionChangeEvent>>(this, m =>
            {
                // Events for other sessions are dropped. SessionKey.Equals ignores case in the
                // database name, so a key built from a lower-cased path still matches.
                if (m.Notification == "WatchedSessionChanged" && m.Content.SessionKey.Equals(_sessionKey))
                    DispatcherHelper.CheckBeginInvokeOnUI(Load);
            });
            MessengerInstance.Register<NotificationMessage>(this, m =>
            {
                // Finished sessions are not reread on each tick. Once a reload shows no running
                // row, ticks stop causing reads.
                if (m.Notification == "Time has passed" && _logEntries.Any(e => e.Running))
                    DispatcherHelper.CheckBeginInvokeOnUI(Load);
            });
        }

        public SessionLogModel Session
        {
            get => _session;
            private set => Set(ref _session, value);
        }

        public LogEntry[] LogEntries
        {
            get => _logEntries;
            private set => Set(ref _logEntries, value);
        }

        /// <summary>
        /// Expects a non-null session, and the session list only sends non-null picks.
        /// </summary>
        private void ShowSession(SessionLogModel session)
        {
            var previous = _sessionKey;
            Session = session;
            _sessionKey = new SessionKey(session.DbName, session.SessionLogType, session.SessionId);
            // Watching the new session first keeps a database watcher the two sessions share.
            _sessionWatcher.WatchSession(_sessionKey);
            // Picking the same session again keeps its watcher and only reloads.
            if (previous != null && !previous.Equals(_sessionKey)) _sessionWatcher.StopWatchingSession(previous);
            Load();
        }

        private void Load()
        {
            // Before the first pick there is no key, so nothing is read.
            if (_sessionKey != null) LogEntries = _logEntriesReader.GetLogEntries(_sessionKey);
        }
    }
}
