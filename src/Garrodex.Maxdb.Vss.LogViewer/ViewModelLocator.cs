/*
 * Exposes view models to XAML bindings, each resolved from a container that the locator builds
 * itself through the bootstrapper.
 */
using Garrodex.Maxdb.Vss.LogViewer.ViewModel;
using GalaSoft.MvvmLight;

namespace Garrodex.Maxdb.Vss.LogViewer
{

    public class ViewModelLocator : ViewModelLocatorBase<Bootstrapper>
    {
        /// <summary>
        /// View models are registered as transient, so each property read returns a new instance.
        /// </summary>
        public MainViewModel Main =>
            _container.GetInstance<MainViewModel>();

        public LogEntriesViewModel LogEntries =>
                _container.GetInstance<LogEntriesViewModel>();

        public SplitViewModel SplitView =>
                _container.GetInstance<SplitViewModel>();

        public SessionListViewModel SessionListView =>
            _container.GetInstance<SessionListViewModel>();

        public DatabaseViewModel DatabaseView =>
            _container.GetInstance<DatabaseViewModel>();

    }

    public class ViewModelLocatorBase<TBootstrapper>
        where TBootstrapper : IBootstrapper
    {

        protected readonly SimpleInjector.Container _container;

        public ViewModelLocatorBase()
        {
            // Passes the WPF design-mode status and default arguments with no database or session,
            // and builds a container separate from the one created in Program.
            _container = System.Activator.CreateInstance<TBootstrapper>().Bootstrap(ViewModelBase.IsInDesignModeStatic, new CommandLineArguments());

        }


        public static void Cleanup()
        {
        }

    }
}
