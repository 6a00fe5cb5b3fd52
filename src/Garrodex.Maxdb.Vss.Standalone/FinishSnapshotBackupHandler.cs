/*
 * Closes the DBM side of a snapshot backup for one session, choosing a path based on whether the
 * database backup completed. The session's ExternalBackupController is cast to
 * DatabaseBackupSession. Within one logged operation, either BeginSnapshotAsync or
 * DropDatabaseAsync is run through ActionWithTimeout with a ten-minute limit.
 */
using System;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

internal sealed class FinishSnapshotBackupHandler : IAsyncCommandHandler<FinishSnapshotBackupCommand>
{
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog _log;

    public FinishSnapshotBackupHandler(ILogManager logManager, IVssBackupSessionManager sessionManager)
    {
        _log = logManager.GetLogger<FinishSnapshotBackupHandler>();
        _sessionManager = sessionManager; 
    }
    
    public async Task HandleAsync(FinishSnapshotBackupCommand command)
    {
        var session = _sessionManager.GetSession(command.SessionId);

        var controller = session.ExternalBackupController as DatabaseBackupSession;

        using (var operation = session.Log.EnterOperation(_log, "AbortExternalBackup"))
        {
            // On completion the session id's string form is passed to the controller, and the
            // success messages are written inside the timed action, so they appear only if it
            // finishes.
            if (command.DatabaseBackupCompleted)
            {
                session.Log.CurrentOperation.AddInformation("snapshot is permanent. deleting snapshot information in DBM");
                await ActionWithTimeout.RunAsync(new TimeSpan(0,10,0), "ConfirmExternalBackup",
                    async () =>
                    {
                        await controller.BeginSnapshotAsync(command.SessionId.ToString()).ConfigureAwait(false);
                        _log.Info("snapshot information in DBM processed");
                        session.Log.CurrentOperation.AddInformation("snapshot information in DBM processed");
                    }).ConfigureAwait(false);
            }
            else
            {
                await ActionWithTimeout.RunAsync(new TimeSpan(0,10,0), "ConfirmExternalBackup",
                    async () =>
                    {
                        await controller.DropDatabaseAsync().ConfigureAwait(false);
                        _log.Info("DBM data deleted");
                    }).ConfigureAwait(false);
                // These entries are added after the timed drop returns; the error is recorded even
                // though the drop itself succeeded, marking the session's backup as not completed.
                session.Log.CurrentOperation.AddInformation("DBM data deleted");
                session.Log.CurrentOperation.AddError("database backup has not been completed");
            }
            
        }

    }

}
