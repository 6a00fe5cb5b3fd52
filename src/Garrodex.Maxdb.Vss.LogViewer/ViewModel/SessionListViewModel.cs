/*
 * Keeps the session list for the database picked in DatabaseViewModel and reports which session
 * the user picks. A database change stops the old database watcher, starts one for the new name
 * and reloads. Watcher events for that database reload again on the UI thread.
 */
using System;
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
    /// The sessions of the chosen database, kept up to date while the database is watched; choosing one announces
    /// it as "CurrentSessionChanged".
    /// </summary>
    public class SessionListViewModel : ViewModelBase, IViewModel, IInitializable
    {
        private readonly ISessionReader _sessionReader;
        private readonly ISessionWatcher _sessionWatcher;
        private string _databaseName;
        private SessionLogModel[] _sessions;
        private SessionLogModel _selectedSession;

        public SessionListViewModel(ISessionReader sessionReader, ISessionWatcher sessionWatcher, IMessenger messenger)
            : base(messenger)
        {
            _sessionReader = sessionReader;
            _sessionWatcher = sessionWatcher;
        }

        public void Initialize()
        {
            MessengerInstance.Register<NotificationMessage<string>>(this, m =>
            {
                if (m.Notification != "CurrentDatabaseChanged") return;
                // The old name must be stopped before it is overwritten. A null name, from a
                // cleared selection, watches nothing, and Load then shows an empty list.
                if (_databaseName != null) _sessionWatcher.StopWatchingDatabase(_databaseName);
                _databaseName = m.Content;
                if (_databaseName != null) _sessionWatcher.WatchDatabase(_databaseName);
                Load();
            });

            // The watcher reports from its own threads.
            MessengerInstance.Register<NotificationMessage<SessionChangeEvent>>(this, m =>
            {
                // Events carry a database name that may differ in case, so the match ignores case.
                // Events for a database that is no longer selected are dropped.
                if (m.Notification == "DatabaseSessionsChanged"
                    && string.Equals(m.Content.SessionKey.DatabaseName, _databaseName, StringComparison.OrdinalIgnoreCase))
                    DispatcherHelper.CheckBeginInvokeOnUI(Load);
            });
        }

        public SessionLogModel[] Sessions
        {
            get => _sessions;
            private set => Set(ref _sessions, value);
        }

        public SessionLogModel SelectedSession
        {
            get => _selectedSession;
            set
            {
                var previous = _selectedSession;
                Set(ref _selectedSession, value);
                // This compares by SessionId, not by reference, so a different object for the same
                // session does not send again. Clearing the pick sends nothing, and the entries
                // view keeps the last session.
                if (value != null && value.SessionId != previous?.SessionId)
                    MessengerInstance.Send(new NotificationMessage<SessionLogModel>(value, "CurrentSessionChanged"));
            }
        }

        private void Load()
        {
            var selectedId = _selectedSession?.SessionId;
            Sessions = _databaseName == null ? new SessionLogModel[0] : _sessionReader.GetSessions(_databaseName);
            // The reloaded list keeps the chosen session chosen.
            _selectedSession = Sessions.FirstOrDefault(s => s.SessionId == selectedId);
            // The field is written directly so that the setter's message is skipped, and this call
            // only refreshes the view's selection. If the session is gone from the list, the pick
            // becomes null.
            RaisePropertyChanged(nameof(SelectedSession));
        }
    }
}
