/*
 * Prepares a database for restore when a PreRestoreCommand arrives. It stores per-command state on
 * a restore session, which decides whether the database server must be touched at all. In
 * component mode, it loads data volume metadata from the selected component. If no data-volume
 * component was selected, it stops early. Otherwise it opens a DBM session and compares the
 * volumes with the server STATE. It then starts the server, reconfiguring the volumes first when
 * needed, and clears the cache if the server remains offline.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Newtonsoft.Json;

internal sealed class WriterCommandHandler : VolumeBackupHandler, IAsyncCommandHandler<PreRestoreCommand>
{
    private readonly BackupSettings _backupSettings;
    private readonly IVssRestoreSessionManager _sessionManager;
    private readonly IWriterConfigurationService _configuration;
    private readonly IFileSystemService _fileSystemService;
    private readonly ILog _log;

    public  WriterCommandHandler(ILogManager loggingFactory, BackupSettings backupSettings, IVssRestoreSessionManager sessionManager,
        IWriterConfigurationService configuration, IFileSystemService fileSystemService) 
        : base (loggingFactory, backupSettings, configuration, fileSystemService)
    {
        _backupSettings = backupSettings;
        _sessionManager = sessionManager;
        _configuration = configuration;
        _fileSystemService = fileSystemService;
        _log = loggingFactory.GetLogger<WriterCommandHandler>();
    }
    public async Task HandleAsync(PreRestoreCommand command)
    {
        // Every later step reads or writes fields on this session, so the order in which
        // ComponentMode, DataVolumeBackup and DataVolumesMetadata are set matters.
        var session = _sessionManager.CreateSession(command.SessionId);
        using (session.Log.EnterOperation(_log, "Prepare Database restore"))
        {
            session.ComponentMode = command.Writer.AreComponentsSelected();

            if (session.ComponentMode)
            {
                // The null-conditional chain turns a missing component list into null, which
                // leaves DataVolumeBackup unset. The match is a substring test, so the first name
                // containing "DbDataVolumes" anywhere is taken.
                var dataVolumesComponent = command.WriterComponents?.Components?.FirstOrDefault(
                    c => c.ComponentName.Contains("DbDataVolumes"));
                if (dataVolumesComponent != null)
                {
                    session.DataVolumeBackup = true;
                    // A selected data-volume component without metadata aborts preparation before
                    // any DBM command is sent.
                    if (dataVolumesComponent.BackupMetadata == null)
                        throw new DataException("Cannot find metadata for dbm data volumes");
                    using (var metaDataOp = session.Log.EnterOperation(_log, "Processing data volume metadata"))
                    {
                        // Any parse failure is rethrown as a DataException that keeps the original
                        // exception as its inner exception, so callers see a single exception
                        // type.
                        try
                        {
                            session.DataVolumesMetadata = DataVolumesBackupMetaData.FromJson(_log,
                                dataVolumesComponent.BackupMetadata, _fileSystemService, _configuration);
                        }
                        catch (Exception ex)
                        {
                            throw new DataException("Could not deserialize/parse selected component meta data",
                                ex);
                        }
                    }


                }
            }

            // Only component mode can return early here. Outside component mode, the code always
            // goes on to the DBM steps.
            if (session.ComponentMode && !session.DataVolumeBackup)
            {
                session.Log.CurrentOperation.AddInformation(
                    "Skip prepare restore for component mode without data volume backup");
                session.Log.Close();
                return;
            }

            using (var commandLogOperation = session.Log.EnterOperation(_log, "Configure DBM session"))
            {
                // The DBM session is disposed when this block ends, including when a command
                // throws.
                using (var dbmSession = await _backupSettings.GetSessionAsync().ConfigureAwait(false))
                {
                    var dbmState = await dbmSession.SendCommandAsync("STATE").ConfigureAwait(false);
                    // The raw STATE and START replies carry an OK marker; stripping it leaves only
                    // the state text that the volume checks and the comparisons below look at.
                    dbmState = dbmState.Replace("OK", string.Empty).Trim();

                    var dataSourcesPresent = await VolumesMatchAsync(dbmSession, 
                        session.DataVolumesMetadata, dbmState).ConfigureAwait(false);

                    // A volume mismatch with the metadata is what marks the instance as needing
                    // recovery.
                    bool isRecoveryRequired = !dataSourcesPresent;

                    var start = await dbmSession.SendCommandAsync("START").ConfigureAwait(false);
                    start = start.Replace("OK", string.Empty).Trim();

                    // Example: START answers "OFFLINE", the volumes do not match and component
                    // mode is on, so INIT CONFIG and the volume commands are sent. The state
                    // passed along is the one read before START.
                    if (start.ToUpperInvariant() != "RUNNING" && isRecoveryRequired && session.ComponentMode)
                    {   //This will happen if X-Param is not set.
                        _log.Warn("Server is halted and x-params are not set. Trying to configure them");
                        using (var confRestoreOp =
                            session.Log.EnterOperation(_log, "Configure datavolumes and sessiondir"))
                            await dbmSession.SendCommandAsync("INIT CONFIG").ConfigureAwait(false);
                        
                        _log.Debug("Check if instance can be restored");
                        await SendVolumeCommandsAsync(dbmSession, session.DataVolumesMetadata,
                            dbmState).ConfigureAwait(false);
                    }


                    // The second START reports the state after any reconfiguration, and that state
                    // alone decides the cache clear below.
                    var finalState = await dbmSession.SendCommandAsync("START").ConfigureAwait(false);                       
                    finalState = finalState.Replace("OK", string.Empty).Trim();

                    // The comparison ignores case, and only the exact text "OFFLINE" triggers the
                    // clear. Any other state that is not running falls through silently.
                    if (finalState.ToUpperInvariant() == "OFFLINE")
                    {
                        _log.Warn("After recover, the database still is in offline state");
                        using (var onlineWarning = session.Log.EnterOperation(_log,
                            "After recover, the database still is in offline state"))
                            await dbmSession.SendCommandAsync("UTIL_EXECUTE CLEAR CACHE").ConfigureAwait(false);
                    }
                }
            }
        }
    }


}
