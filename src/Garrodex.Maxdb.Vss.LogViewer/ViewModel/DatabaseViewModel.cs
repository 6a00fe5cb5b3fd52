/*
 * Lists the databases that have writer data and broadcasts the user's pick. Initialize fills
 * Databases once from the session reader, and nothing here refreshes the list later.
 * SessionListViewModel listens for the message and switches the database it watches.
 */
using Garrodex.Maxdb.Vss.LogViewer.Services;
using Garrodex.MVVM;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    /// <summary>
    /// The databases that have writer data; choosing one announces it as "CurrentDatabaseChanged".
    /// </summary>
    public class DatabaseViewModel : ViewModelBase, IViewModel, IInitializable
    {
        private readonly ISessionReader _sessionReader;
        private string[] _databases;
        private string _selectedDatabase;

        public DatabaseViewModel(ISessionReader sessionReader, IMessenger messenger) : base(messenger)
        {
            _sessionReader = sessionReader;
        }

        public void Initialize()
        {
            Databases = _sessionReader.GetDatabases();
        }

        public string[] Databases
        {
            get => _databases;
            private set => Set(ref _databases, value);
        }

        public string SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                // Set returns false when the value is unchanged, so picking the same database
                // again sends nothing. Clearing the selection sends null, and the session list
                // then shows no sessions.
                if (Set(ref _selectedDatabase, value))
                    MessengerInstance.Send(new NotificationMessage<string>(value, "CurrentDatabaseChanged"));
            }
        }
    }
}
