/*
 * Picks the root content view model when Initialize runs. If the command line names a database, a
 * log type and a non-empty session id, only the log-entries view is shown. Otherwise the root is a
 * horizontal split with the database view on one side. On the other side is a vertical split
 * holding the session list and the log entries.
 */
using System;
using Garrodex.MVVM;
using Garrodex.MVVM.Accessors;

namespace Garrodex.Maxdb.Vss.LogViewer.ViewModel
{
    public class ContentViewSelector : ViewModelAccessorBase<IContentView>, IInitializable
    {
        private readonly IViewModelFactory _factory;
        private readonly CommandLineArguments _arguments;

        public ContentViewSelector(IViewModelFactory factory, CommandLineArguments arguments)
        {
            _factory = factory;
            _arguments = arguments;
        }

        public void Initialize()
        {
            // All three arguments must be set; if any one is missing, the full browsing layout is
            // used instead.
            if (!string.IsNullOrWhiteSpace(_arguments.DatabaseName) && !string.IsNullOrWhiteSpace(_arguments.LogType) && _arguments.SessionId != Guid.Empty)
            {
                Current = _factory.CreateViewModel<LogEntriesViewModel>(); 
            }
            else
            {
                var sessionsAndEntries = new VerticalSplitViewModel();
                
                sessionsAndEntries.SetViews(
                    new DefaultViewModelAccessor<IViewModel>(_factory.CreateViewModel<SessionListViewModel>()),
                    new DefaultViewModelAccessor<IViewModel>(_factory.CreateViewModel<LogEntriesViewModel>()));


                var mainView = new HorizontalSplitViewModel();
                
                mainView.SetViews(new DefaultViewModelAccessor<IViewModel>(_factory.CreateViewModel<DatabaseViewModel>()),
                    new DefaultViewModelAccessor<IViewModel>(sessionsAndEntries));

                Current = mainView;
            }
        }
    }
}
