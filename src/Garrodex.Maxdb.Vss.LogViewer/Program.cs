/*
 * Entry point. It parses command-line options into CommandLineArguments, sets up the MVVM Light
 * dispatcher helper, builds the container and runs the WPF application. Any exception escaping
 * startup or the run, and any unhandled dispatcher exception, is shown in an exception report
 * dialog.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using CommandLineParser;
using CommandLineParser.Exceptions;
using ExceptionReporting;
using GalaSoft.MvvmLight.Threading;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var parser = new CommandLineParser.CommandLineParser();
         
            var arguments = new CommandLineArguments();

            // Without arguments the defaults are used and the parser is never set up.
            if (args.Length > 0)
            {
                parser.ExtractArgumentAttributes(arguments);

                try
                {

                    // A parse error prints the message and the usage, then returns before any
                    // window is created.
                    parser.ParseCommandLine(args);
                }
                catch (CommandLineArgumentOutOfRangeException ex)
                {

                    Console.WriteLine(ex.Message);
                    parser.ShowUsage();
                    return;
                }
                catch (CommandLineException e)
                {

                    Console.WriteLine(e.Message);
                    parser.ShowUsage();
                    return;
                }
            }

            // This must run on this STA thread before the app starts, so that CheckBeginInvokeOnUI
            // later marshals to this thread's dispatcher.
            DispatcherHelper.Initialize();

            RunApplication<Bootstrapper>(arguments);
        }

        private static void RunApplication<TBootstrapper>(CommandLineArguments arguments)
            where TBootstrapper : IBootstrapper
        {
            try
            {
                var app = new App();
                app.DispatcherUnhandledException += App_DispatcherUnhandledException;


                var container = Activator.CreateInstance<TBootstrapper>().Bootstrap(false, arguments);
             
                // The host is attached before InitializeComponent and Run, so it is in place by
                // the time the Startup event reaches OnStartup.
                app.Init(container.GetInstance<ApplicationHost>());
                app.InitializeComponent();
                app.Run();
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        private static void HandleException(Exception ex)
        {

            // The report dialog runs on an STA thread of its own; Join blocks the caller until
            // that thread ends.
            var thread = new Thread(() =>
            {
                var reporter = new ExceptionReporter();
                reporter.Config.AppName = "MaxBack VSSWriter LogViewer";
                reporter.Config.ExceptionDate = DateTime.Now;
                reporter.Config.ExceptionDateKind = DateTimeKind.Local;
                reporter.Config.CompanyName = "garrodex";
                reporter.Show(ex);

            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }
}
