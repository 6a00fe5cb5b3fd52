/*
 * Restores a database from snapshot volumes inside a new restore session whose log records each
 * step. Over one dbm session it reads the root directory and finds the metadata JSON, trying the
 * command's path, then beside the first data volume, then the writer's data path, and deletes the
 * file it read. The parsed metadata drives renaming volume files, reconfiguring volumes only when
 * they differ, applying security and restoring the volumes, followed by a release command when the
 * database name matches the writer configuration. Failures are written to the session log, which
 * is closed on every exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

internal sealed class RestoreCommandHandler : VolumeBackupHandler, IAsyncCommandHandler<UnmanagedRestoreCommand> 
{
    private readonly IVssRestoreSessionManager _sessionManager;
    private readonly IWriterConfigurationService _configurationService;
    private readonly IFileSystemService _fileSystemService;
    private readonly BackupSettings _maxDbService;
    private readonly ILog _log;


    public RestoreCommandHandler(ILogManager logManager,
        IVssRestoreSessionManager sessionManager,
        IFileSystemService fileSystemService,
        BackupSettings maxDbService, IWriterConfigurationService configurationService)
        : base(logManager,maxDbService, configurationService, fileSystemService)
    {
        _sessionManager = sessionManager;
        _configurationService = configurationService;
        _fileSystemService = fileSystemService;
        _maxDbService = maxDbService;
        _log = logManager.GetLogger(GetType());
    }

    public async Task HandleAsync(UnmanagedRestoreCommand command)
    {
        string metaDataJson = null;
        // The session is created before the try, so the finally block can always close its log.
        var session = _sessionManager.CreateSession(command.SessionId);
        session.Log.SetSubType(Constants.HandlesSubTypeStandardRestore);
        try
        {
            using (session.Log.EnterOperation(_log, Constants.OperationCreateRestoreSession))
            {
                session.Log.CurrentOperation.AddInformation(Constants.HintUnmanagedRestore);

                using (var dbmSession = await _maxDbService.GetSessionAsync().ConfigureAwait(false))
                {
                    var dataPath = await dbmSession.SendCommandAsync("dbm_configget RootDirectory")
                        .ConfigureAwait(false);

                    // A reply that still starts with its "OK" status line has it stripped, to leave
                    // the bare root directory.
                    dataPath = (dataPath.StartsWith("OK\n") ? dataPath.Substring(3) : dataPath).Trim();

                    // Set only from an explicit metadata path and handed to FromJson with the
                    // JSON; it stays null when the metadata comes from beside a volume or from the
                    // old copy.
                    string metaDataRoot = null;

                    using (session.Log.EnterOperation(_log, Constants.OperationGettingMetaData))
                    {
                        if (command.MetadataPath != null)
                        {
                            if (!_fileSystemService.FileExists(command.MetadataPath))
                            {
                                _log.Error("Specified metadata file " + command.MetadataPath + " does not exist.");
                                // This early return still passes through finally, so the session
                                // log is closed; the missing file is reported only to the
                                // handler's own log.
                                return;
                            }
                            metaDataJson = File.ReadAllText(command.MetadataPath); 
                            // Each metadata file is deleted once read, so a later restore does not
                            // pick up the same file again.
                            _fileSystemService.FileDelete(command.MetadataPath);
                     
                            // For example, a path D:\meta\backup.json gives the root D:\.
                            metaDataRoot = Path.GetPathRoot(command.MetadataPath);
                            _log.Debug($"Restoring metadata from {command.MetadataPath}.");
                            
                        }
                        // The fallback search runs only when no explicit path was given, because a
                        // successful read always leaves a non-null string.
                        if (metaDataJson == null)
                        {
                            var volumes = await PathResolver.GetDataVolumesAsync(dbmSession, dataPath, _log).ConfigureAwait(false);
            
                            // Only the first volume's directory is checked; with no volumes,
                            // FirstOrDefault gives null and this step is skipped.
                            var firstPath = volumes.Select(v => v.Path).FirstOrDefault();
                            if (firstPath != null)
                            {
                                _log.Debug($"Restoring metadata from volume {firstPath}.");
                                // For a volume at D:\data\DISKD0001, the candidate is the metadata
                                // file name inside D:\data.
                                var metaDataCandidate = Path.Combine(Path.GetDirectoryName(firstPath)!, Constants.MetadataFileName);
                                if (_fileSystemService.FileExists(metaDataCandidate))
                                {
                                    metaDataJson = File.ReadAllText(metaDataCandidate);
                                    _fileSystemService.FileDelete(metaDataCandidate);
                                    _log.Debug("Metadata file found and deleted");
                                }
                            }

                            // check if there is a metadata from previous backup
                            var oldPath = Path.Combine(_fileSystemService.GetDataPath(_configurationService.DatabaseName), Constants.MetadataFileName);
                            // The old copy is deleted even when metadata was already found, and it
                            // is read only as the last resort.
                            if (_fileSystemService.FileExists(oldPath))
                            {
                                if (metaDataJson == null)
                                {
                                    _log.Debug($"Reusing old metadata file. {oldPath}");
                                    metaDataJson = File.ReadAllText(oldPath);
                                }
                                _fileSystemService.FileDelete(oldPath);
                            }
                        }
                    }

                    if (metaDataJson != null)
                    {
                        if (metaDataRoot != null)
                        {
                            _log.Debug($"Fixing relative paths in medata using root {metaDataRoot} {metaDataRoot}.");
                        }

                        var metaData = DataVolumesBackupMetaData.FromJson(_log, metaDataJson,
                            _fileSystemService, _configurationService, metaDataRoot);

                        using (session.Log.EnterOperation(_log, Constants.OperationExecutingPreCommand))
                        {
                            // The metadata is passed by ref, so this call can replace what every
                            // later step uses.
                            RenameVolumeFiles(ref metaData);

                            // Volumes are reconfigured only when the current layout differs from
                            // the metadata, and util_connect is sent first, ahead of the volume
                            // commands.
                            if (!await VolumesMatchAsync(dbmSession, metaData, dataPath).ConfigureAwait(false))
                            {
                                _log.Warn("Data volumes differ from backup metadata. Volumes will be reconfigured.");

                                await dbmSession.SendCommandAsync("util_connect").ConfigureAwait(false);

                                await SendVolumeCommandsAsync(dbmSession, metaData, dataPath)
                                    .ConfigureAwait(false);
                            }
                        }

                        await ApplyVolumeSecurityAsync(dbmSession, _configurationService.DatabaseName,
                            session.Log, _log, dataPath, metaData).ConfigureAwait(false);

                        _log.Warn("Restoring snapshot volumes.");

                        await RunSnapshotBackupAsync(dbmSession, metaData, session.Log).ConfigureAwait(false);

                        // The warmstart release is sent only when the metadata's database name
                        // equals the configured one; otherwise the restored volumes are left
                        // without it.
                        if (metaData.DatabaseName == _configurationService.DatabaseName)
                        {
                            _log.Info("Restore is consistent with writer configuration. A warmstart will be triggered.");

                            await SendReleaseCommandAsync(dbmSession, session.Log).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        session.Log.CurrentOperation.AddInformation("No metadata found. Maybe only log volumes need to be restored?");
                        _log.Debug("No Metadata found. Maybe only log volumes needs to be restored?");
                    }
                }

            }

        }
        catch (Exception ex)
        {
            // Exceptions are logged to the session rather than rethrown, so the log is always
            // closed below. The operations have ended here, so the error goes to the session itself.
            session.Log.AddEntry(new SessionEventLogEntry { Type = SessionEventLogEntryType.Error, Message = ex.Message, Level = 1 });
        }
        finally
        {
            session.Log.Close();
        }
    }
}
