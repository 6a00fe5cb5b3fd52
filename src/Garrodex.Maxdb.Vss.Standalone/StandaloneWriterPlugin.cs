/*
 * Registers this plugin's services in a SimpleInjector container. The sandboxMode flag picks the
 * BackupSettings implementation and decides whether command handlers are decorated. The session
 * managers, file-system log writer and this assembly's command handlers are registered in both
 * modes.
 */
using Garrodex.Maxdb.Vss.Standalone.Sandbox;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using SimpleInjector;

namespace Garrodex.Maxdb.Vss.Standalone
{
    public class StandaloneWriterPlugin : IPlugin
    {
        public void Bootstrap(Container container, bool sandboxMode)
        {
            if (sandboxMode)
                container.RegisterSingleton<BackupSettings, SandboxDbmSessionManager>();
            else
#pragma warning disable 618
                container.RegisterSingleton<BackupSettings, VssDbAdminSessionFactory>();
#pragma warning restore 618

            container.RegisterSingleton<IVssBackupSessionManager, BackupSessionManager>();
            container.RegisterSingleton<IVssRestoreSessionManager, RestoreSessionManager>();
            container.Collection.Append<ISessionLogWriter, FileSystemSessionLogWriter>();

            // Scans this assembly for every closed IAsyncCommandHandler<> implementation.
            container.Register(typeof(IAsyncCommandHandler<>), typeof(StandaloneWriterPlugin).Assembly);

            // In sandbox mode, each handler resolved for IAsyncCommandHandler<> comes wrapped by
            // VssIdentifyCommandHandler.
            if (sandboxMode)
                container.RegisterDecorator(typeof(IAsyncCommandHandler<>), typeof(VssIdentifyCommandHandler));

        }
    }
}
