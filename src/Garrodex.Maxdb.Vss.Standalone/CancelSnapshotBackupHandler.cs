/*
 * Ends the database backup behind a backup session when a cancel command arrives. The session is
 * looked up by the command's id, and its external backup controller is cast to
 * DatabaseBackupSession. EndBackupAsync then runs inside a logged cancelling operation, limited to
 * sixty seconds.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;

internal sealed class CancelSnapshotBackupHandler : IAsyncCommandHandler<CancelSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;


    public CancelSnapshotBackupHandler(IVssBackupSessionManager sessionManager, ILogManager logManager)
    {
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(GetType());
    }

    public async Task HandleAsync(CancelSnapshotBackupCommand command)
    {
        var session = _sessionManager.GetSession(command.SessionId);
        var snapshotSession = session.ExternalBackupController as DatabaseBackupSession;
        // The using block disposes the operation scope once the timed call finishes or throws.
        using (session.Log.EnterOperation(_log, Constants.OperationCancellingSnapshotBackup))
        {
            await ActionWithTimeout.RunAsync(TimeSpan.FromSeconds(60),
                "Cancel snapshot backup",
                async () => {
                    await snapshotSession.EndBackupAsync()
                        .ConfigureAwait(false);

                }
                ).ConfigureAwait(false);
        }
    }
}
