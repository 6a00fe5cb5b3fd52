/*
 * Handles the command that starts a session's snapshot backup. It looks up the session by id,
 * takes its external backup controller as a DatabaseBackupSession, and runs StartBackupAsync
 * inside a logged operation.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;

internal sealed class StartSnapshotBackupHandler : IAsyncCommandHandler<StartSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;

    public StartSnapshotBackupHandler(IVssBackupSessionManager sessionManager, ILogManager logManager)
    {
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(GetType());
    }

    /// <summary>
    /// Starts the external snapshot backup through the session's controller, giving up after 60 seconds.
    /// </summary>
    public async Task HandleAsync(StartSnapshotBackupCommand command)
    {
        var session = _sessionManager.GetSession(command.SessionId);
        var snapshotSession = session.ExternalBackupController as DatabaseBackupSession;
        using (session.Log.EnterOperation(_log, Constants.OperationStartingSnapshotBackup))
        {
            // After 60 seconds the wait ends with a TimeoutException whose message begins "Start
            // snapshot backup: no result within". The using block closes the log operation either
            // way.
            await ActionWithTimeout.RunAsync(TimeSpan.FromSeconds(60), "Start snapshot backup",
                () => snapshotSession.StartBackupAsync()).ConfigureAwait(false);
        }
    }
}
