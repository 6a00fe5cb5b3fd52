/*
 * Connects the WPF application lifetime to ApplicationHost. Init must run before Run so the host
 * is set when OnStartup calls Startup, and Exit is passed to the host before the base shutdown
 * handling.
 */
using System.Windows;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private ApplicationHost _host;

        public void Init(ApplicationHost host)
        {
            _host = host;
            _host.App = this;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _host.Startup();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _host.Exit();
            base.OnExit(e);
        }

    }
}
