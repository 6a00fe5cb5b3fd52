// The writer service's part, for trying the Standalone plug-in here: builds the container, bootstraps the plug-in,
// verifies, then sends the commands named on the command line, in order, in one session.
using System.Text;
using Common.Logging;
using Common.Logging.Configuration;
using Common.Logging.Simple;
using Garrodex.Maxdb.Vss.Standalone;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;
using Microsoft.Extensions.Logging;
using LogLevel = Common.Logging.LogLevel;
using Microsoft.Extensions.Logging.Abstractions;
using SimpleInjector;

public static class WriterHost
{
    /// <summary>
    /// Raw string literal: its indentation is stripped up to the column of the closing quotes.
    /// </summary>
    private const string Usage = """
        usage: WriterHost --db NAME [--sandbox] [--session GUID] [--backup-type Full|Copy|...] [--components]
                          [--component NAME [--logical-path PATH] [--metadata-file FILE]]... [--metadata PATH]
                          [--completed] [--after-data] COMMAND...
        commands: identify prepare-backup backup-log-volumes start-snapshot-backup finish-snapshot-backup
                  cancel-snapshot-backup verify-history pre-restore post-restore unmanaged-restore
        """;

    /// <summary>
    /// The container is built once per run, and Verify locks it against later registrations.
    /// </summary>
    public static Container BuildContainer(string databaseName, bool sandboxMode)
    {
        // Common.Logging's static LogManager is pointed at the console adapter before anything can
        // ask it for a logger.
        LogManager.Adapter = new ConsoleLoggerFactoryAdapter();
        var container = new Container();
        container.RegisterInstance<ILogManager>(new StaticLogManager());
        container.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        container.RegisterSingleton<IFileSystemService, FileSystemService>();
        // A factory delegate is used because WriterConfigurationService also needs the database
        // name, which the container cannot supply.
        container.RegisterSingleton<IWriterConfigurationService>(() => new WriterConfigurationService(
            container.GetInstance<ILoggerFactory>(), container.GetInstance<IFileSystemService>(), databaseName));
        container.RegisterSingleton<ISessionLogFactory, SessionLogFactory>();
        // The core identify handler is registered before Bootstrap so the plug-in can build on a
        // registration that already exists.
        container.Register<IAsyncCommandHandler<IdentifyCommand>, CoreIdentifyHandler>();

        new StandaloneWriterPlugin().Bootstrap(container, sandboxMode);
        // Verify builds every registration once and throws if any dependency is missing, so a
        // plug-in wiring error shows up here, before any command runs.
        container.Verify();
        return container;
    }

    public static async Task<int> Main(string[] args)
    {
        string? db = null, metadata = null;
        bool sandbox = false, completed = false, afterData = false;
        // Without --session, each run gets a new id, so commands from separate runs act on
        // separate sessions unless the same GUID is passed in.
        var sessionId = Guid.NewGuid();
        var writer = new VssWriter();
        var components = new VssWriterComponents();
        var commands = new List<string>();
        // Options that take a value read the next argument through ++i. An option given last with
        // no value throws IndexOutOfRangeException out of Main.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--db": db = args[++i]; break;
                case "--sandbox": sandbox = true; break;
                case "--session": sessionId = Guid.Parse(args[++i]); break;
                case "--backup-type": writer.BackupType = Enum.Parse<VssBackupType>(args[++i], true); break;
                case "--components": writer.ComponentsSelected = true; break;
                case "--component": components.Components.Add(new VssComponent { ComponentName = args[++i] }); break;
                // --logical-path and --metadata-file change the component added most recently.
                // Given before any --component, Last() throws InvalidOperationException.
                case "--logical-path": components.Components.Last().LogicalPath = args[++i]; break;
                case "--metadata-file": components.Components.Last().BackupMetadata = File.ReadAllText(args[++i]); break;
                case "--metadata": metadata = args[++i]; break;
                case "--completed": completed = true; break;
                case "--after-data": afterData = true; break;
                // Any token that is not a known option becomes a command, including a misspelt
                // option. It is rejected only when the loop reaches it.
                default: commands.Add(args[i]); break;
            }
        }

        // Both a database name and at least one command are required.
        if (db == null || commands.Count == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var container = BuildContainer(db, sandbox);
        var failed = false;
        // Every command gets the same sessionId, writer and components. For example,
        // "prepare-backup start-snapshot-backup finish-snapshot-backup" runs three steps in one
        // backup session.
        foreach (var name in commands)
        {
            Console.WriteLine($"== {name}");
            try
            {
                switch (name)
                {
                    case "identify":
                        var identify = new IdentifyCommand();
                        await Handle(container, identify);
                        identify.Metadata.Entries.ForEach(e => Console.WriteLine("metadata: " + e));
                        break;
                    case "prepare-backup":
                        await Handle(container, new PrepareBackupCommand { SessionId = sessionId, Writer = writer, WriterComponents = components });
                        break;
                    case "backup-log-volumes":
                        await Handle(container, new BackupLogVolumesCommand { SessionId = sessionId, RunsAfterDataBackup = afterData });
                        break;
                    case "start-snapshot-backup":
                        await Handle(container, new StartSnapshotBackupCommand { SessionId = sessionId });
                        break;
                    case "finish-snapshot-backup":
                        await Handle(container, new FinishSnapshotBackupCommand { SessionId = sessionId, DatabaseBackupCompleted = completed });
                        break;
                    case "cancel-snapshot-backup":
                        await Handle(container, new CancelSnapshotBackupCommand { SessionId = sessionId });
                        break;
                    case "verify-history":
                        await Handle(container, new VerifyHistoryCommand { SessionId = sessionId });
                        break;
                    case "pre-restore":
                        await Handle(container, new PreRestoreCommand { SessionId = sessionId, Writer = writer, WriterComponents = components });
                        break;
                    case "post-restore":
                        await Handle(container, new PostRestoreCommand { SessionId = sessionId });
                        break;
                    case "unmanaged-restore":
                        await Handle(container, new UnmanagedRestoreCommand { SessionId = sessionId, MetadataPath = metadata });
                        break;
                    // An unknown command returns 2 at once, after any earlier commands have
                    // already run, and skips the session close-up below.
                    default:
                        Console.Error.WriteLine($"unknown command {name}\n{Usage}");
                        return 2;
                }
            }
            catch (Exception ex)
            {
                failed = true;
                Console.WriteLine($"{name} failed: {ex.GetType().Name}: {ex.Message}");
            }

            // After each command, success or failure, the backup session's state is printed if one
            // exists under this id.
            var backup = container.GetInstance<IVssBackupSessionManager>().GetSession(sessionId);
            if (backup != null)
                Console.WriteLine($"backup session: {backup.TraceToLog()}");
        }

        // The session ends as the writer service ends it: its log is closed and the session removed.
        var backupSessions = container.GetInstance<IVssBackupSessionManager>();
        var restoreSessions = container.GetInstance<IVssRestoreSessionManager>();
        // The backup manager is checked first, so a restore session is closed only when no backup
        // session uses the same id.
        if (backupSessions.GetSession(sessionId) is { } session)
        {
            session.Log.Close();
            Console.WriteLine($"backup session result: {session.Log.Result}");
            await backupSessions.RemoveSession(sessionId);
        }
        else if (restoreSessions.GetSession(sessionId) is { } restore)
        {
            restore.Log.Close();
            Console.WriteLine($"restore session result: {restore.Log.Result}");
            restoreSessions.RemoveSession(sessionId);
        }

        // The paths printed are backup/<id>.json and restore/<id>.json under the database's data
        // path in a "sessions" folder, and only those files that exist.
        var sessions = Path.Combine(container.GetInstance<IFileSystemService>().GetDataPath(db), "sessions");
        foreach (var type in new[] { "backup", "restore" })
        {
            var file = Path.Combine(sessions, type, $"{sessionId}.json");
            if (File.Exists(file))
                Console.WriteLine($"session log: {file}");
        }

        return failed ? 1 : 0;
    }

    /// <summary>
    /// T is inferred from the argument's static type, so the handler resolved is the one registered
    /// for that exact command type.
    /// </summary>
    public static Task Handle<T>(Container container, T command) =>
        container.GetInstance<IAsyncCommandHandler<T>>().HandleAsync(command);

    /// <summary>
    /// The writer service's own identify handler: it describes no files itself; sandbox mode decorates it.
    /// </summary>
    private sealed class CoreIdentifyHandler : IAsyncCommandHandler<IdentifyCommand>
    {
        public Task HandleAsync(IdentifyCommand command) => Task.CompletedTask;
    }

    /// <summary>
    /// The ILogManager the handlers take, over Common.Logging's LogManager.
    /// </summary>
    private sealed class StaticLogManager : ILogManager
    {
        /// <summary>
        /// Each member forwards to the static LogManager, so changes made through this instance act
        /// on the global logging state.
        /// </summary>
        public string COMMON_LOGGING_SECTION => LogManager.COMMON_LOGGING_SECTION;
        public IConfigurationReader ConfigurationReader => LogManager.ConfigurationReader;
        public ILoggerFactoryAdapter Adapter { get => LogManager.Adapter; set => LogManager.Adapter = value; }
        public void Reset() => LogManager.Reset();
        public void Reset(IConfigurationReader reader) => LogManager.Reset(reader);
        /// <summary>
        /// StackFrame(1) is the method that called GetCurrentClassLogger, so the logger is named
        /// after the caller's declaring type.
        /// </summary>
        public ILog GetCurrentClassLogger() => LogManager.GetLogger(new System.Diagnostics.StackFrame(1).GetMethod()!.DeclaringType!);
        public ILog GetLogger<T>() => LogManager.GetLogger<T>();
        public ILog GetLogger(Type type) => LogManager.GetLogger(type);
        public ILog GetLogger(string key) => LogManager.GetLogger(key);
    }

    /// <summary>
    /// Passes Debug as the lowest level to log, so debug messages from the handlers appear on the
    /// console.
    /// </summary>
    private sealed class ConsoleLoggerFactoryAdapter() : AbstractSimpleLoggerFactoryAdapter(LogLevel.Debug, false, true, true, null)
    {
        protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime,
            bool showLogName, string dateTimeFormat) => new ConsoleLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
    }

    private sealed class ConsoleLogger(string name, LogLevel level, bool showLevel, bool showDateTime, bool showLogName,
        string dateTimeFormat) : AbstractSimpleLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat)
    {
        /// <summary>
        /// FormatOutput writes the configured prefix parts, the message and the exception into the
        /// builder. The result goes to standard output, mixed in with the command output.
        /// </summary>
        protected override void WriteInternal(LogLevel level, object message, Exception exception)
        {
            var text = new StringBuilder();
            FormatOutput(text, level, message, exception);
            Console.WriteLine(text);
        }
    }
}
