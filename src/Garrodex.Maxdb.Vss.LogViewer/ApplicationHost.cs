/*
 * Runs application startup once WPF has started. It sets the UI language from the current culture
 * and subscribes to ApplicationMessage so the main window is shown, or the app shut down, on the
 * UI thread. It then starts the timer service and asks for the window to be shown. When the
 * command line names a database, a log type and a non-empty session id, it loads that session,
 * starts watching it and announces it as the current session.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Garrodex.Maxdb.Vss.LogViewer.Messages;
using Garrodex.Maxdb.Vss.LogViewer.Model;
using Garrodex.Maxdb.Vss.LogViewer.Services;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using SimpleInjector;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    public class ApplicationHost
    {
        private readonly IMessenger _messenger;
        private readonly Container _container;

        public App App { private get; set; }

        public ApplicationHost(Container container, IMessenger messenger)
        {
            _container = container;
            _messenger = messenger;
        }

        public void Startup()
        {
            // Overriding the default Language metadata makes bindings format dates and numbers
            // with the user's culture instead of WPF's en-US default.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            _messenger.Register<ApplicationMessage>(this,
                m => {
                    switch(m.Type)
                    {
                        case ApplicationMessageType.Exit:
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                App.Shutdown();
                            });
                            break;
                        case ApplicationMessageType.ShowWindow:
                            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                            {
                                // The window is created from the container on the first ShowWindow
                                // message and reused after that.
                                if (App.MainWindow == null) App.MainWindow = _container.GetInstance<MainWindow>();
                                App.MainWindow?.Show();
                            });
                            break;
                    }
                });

            _container.GetInstance<TimerService>().Start();
            // Messenger.Default is the same instance registered for IMessenger, so this send
            // reaches the handler registered above; that registration has to happen before the
            // send.
            Messenger.Default.Send(new ApplicationMessage()
            {
                Type = ApplicationMessageType.ShowWindow
            });

            var arguments = _container.GetInstance<CommandLineArguments>();

            // SessionId stays Guid.Empty when -s is not given, so a plain start opens no session.
            if (!string.IsNullOrWhiteSpace(arguments.DatabaseName)
                && !string.IsNullOrWhiteSpace(arguments.LogType)
                && arguments.SessionId != Guid.Empty)
            {
                var logType = MaxDb.Vss.Session.Logging.SessionLogType.Backup;
                switch (arguments.LogType)
                {
                    case "backup":
                        logType = MaxDb.Vss.Session.Logging.SessionLogType.Backup;
                        break;
                    case "restore":
                        logType = MaxDb.Vss.Session.Logging.SessionLogType.Restore;
                        break;
                }

                var sessionKey = new SessionKey(arguments.DatabaseName,
                    logType,
                    arguments.SessionId);

                var session = _container.GetInstance<ISessionReader>()
                    .GetSession(sessionKey);

                // If the session cannot be read, this is null, and then nothing is watched or
                // announced.
                if (session != null)
                {
                    _container.GetInstance<ISessionWatcher>().WatchSession(sessionKey);
                    _messenger.Send(new NotificationMessage<SessionLogModel>(session, "CurrentSessionChanged"));
                }
            }

        }

        public void Exit()
        {
        }
    }
}
