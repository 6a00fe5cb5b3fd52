/*
 * Finishes a restore for one VSS session: it looks up the session by id, opens a logged
 * "Restoring..." operation and runs one of three branches. Outside component mode it records only
 * a warning. If the writer does not cover the data volume, the step is skipped. Otherwise it opens
 * a connection and hands it, with the session's data volume metadata and log, to the inherited
 * snapshot routine.
 */
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
// ReSharper disable IdentifierTypo

internal sealed class PostRestoreCommandHandler : VolumeBackupHandler, IAsyncCommandHandler<PostRestoreCommand>
{
    /// <summary>
    /// The same instance also goes to the base constructor; here it only opens connections.
    /// </summary>
    private readonly BackupSettings _sessionProvider;
    private readonly IVssRestoreSessionManager _sessionManager;
    private readonly ILog _log;

    public PostRestoreCommandHandler(ILogManager logManager, BackupSettings sessionProvider, IVssRestoreSessionManager sessionManager,
        IWriterConfigurationService writerConfigurationService, IFileSystemService fileSystemService)
        : base(logManager, sessionProvider, writerConfigurationService, fileSystemService)
    {
        _sessionProvider = sessionProvider;
        _sessionManager = sessionManager;
        _log = logManager.GetLogger(typeof(PostRestoreCommandHandler));
    }

    public async Task HandleAsync(PostRestoreCommand command)
    {
        var session = _sessionManager.GetSession(command.SessionId);
        // Disposal closes the operation after whichever branch runs, even if one throws.
        using (session.Log.EnterOperation(_log, "Restoring...", null))
        {
            if (!session.ComponentMode)
            {
                session.Log.CurrentOperation.AddWarning("Writer not configured to restore data. VSS spare files are created.", null);
                _log.Warn("Writer not configured to restore data. VSS spare files are created.");
            }
            else if (!session.DataVolumeBackup)
            {
                _log.Debug("Skip configuring/initialize user since the running WRITER does not cover the data volume");

            }
            else
            {
                // The connection is disposed only after the snapshot call has completed.
                using (var connection = await _sessionProvider.GetSessionAsync().ConfigureAwait(false))
                {
                    await RunSnapshotBackupAsync(connection, session.DataVolumesMetadata, session.Log).ConfigureAwait(false);
                }
            }

        }


    }
}
