/*
 * Builds and verifies the Simple Injector container. Services and the timer are singletons and
 * view models are transient. View-model accessors come from the application assembly, with a
 * generic default for any view model that has none.
 */
using System.Reflection;
using Garrodex.Maxdb.Vss.LogViewer.Services;
using Garrodex.Maxdb.Vss.LogViewer.ViewModel;
using Garrodex.MVVM;
using Garrodex.MVVM.Accessors;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using SimpleInjector;
using SimpleInjector.Diagnostics;
using SimpleInjector.Lifestyles;

namespace Garrodex.Maxdb.Vss.LogViewer
{
    public class Bootstrapper : IBootstrapper
    {
        // ReSharper disable once FunctionComplexityOverflow
        public Container Bootstrap(bool designMode, CommandLineArguments arguments)
        {
            var container = new Container();

            container.Options.DefaultScopedLifestyle = new ThreadScopedLifestyle();
            // ApplicationHost and MainWindow are built unregistered, so Verify never creates a window.
            container.Options.ResolveUnregisteredConcreteTypes = true;
            container.RegisterInstance(arguments);
            container.RegisterSingleton<ILogEntriesReader, LogEntryReaderService>();
            container.RegisterSingleton<ISessionReader, SessionReaderService>();             
            container.RegisterSingleton<ISessionWatcher, SessionWatcher>();
            container.RegisterSingleton<TimerService>();
            // Mapping IMessenger to Messenger.Default lets code that injects the messenger and
            // code that uses the static default share one set of registrations.
            container.RegisterSingleton<IMessenger>(() => Messenger.Default);
          
            
            container.RegisterSingleton<IViewModelFactory, SimpleInjectorViewModelFactory>();

            container.Register(typeof(IViewModelAccessor<>), new[] { typeof(Program).Assembly }, Lifestyle.Transient);

            // This is used only when no accessor from the assembly matched the requested closed
            // type, because c.Handled is then false.
            container.RegisterConditional(
                typeof(IViewModelAccessor<>),
                typeof(DefaultViewModelAccessor<>),
                Lifestyle.Transient,
                c => !c.Handled);
         

            //Register all Viewmodels
            foreach (var vmType in container.GetTypesToRegister(typeof(ViewModelBase), new[] { typeof(MainViewModel).Assembly }))
            {
                // Each view model gets its own transient registration; without the suppression,
                // the disposable-transient warning would make Verify throw.
                var r = Lifestyle.Transient.CreateRegistration(vmType, container);
                r.SuppressDiagnosticWarning(DiagnosticType.DisposableTransientComponent, "disposed by framework");
                container.AddRegistration(vmType, r);
            }

            // Initialize is skipped while Verify builds each component, so verification creates
            // objects without running their initialization; normal resolution runs it.
            container.RegisterInitializer<IInitializable>(i =>
            {
                if (!container.IsVerifying) i.Initialize();
            });

            container.Verify();
            return container;
        }
    }
}
