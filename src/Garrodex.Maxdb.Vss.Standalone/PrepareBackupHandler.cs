/*
 * Prepares a VSS backup session when backups are enabled. It creates a session for the command's
 * id and fills it from the writer configuration and the command's writer data. Through a database
 * admin session it asks for the run directory and resolves the data volumes and log media from it.
 * It narrows the log media by configured names and by selected components, decides whether data
 * volumes are backed up and whether a snapshot is needed, and records each decision in the session
 * log. The session reaches Prepared only if no step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Configuration;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;

internal sealed class PrepareBackupHandler : IAsyncCommandHandler<PrepareBackupCommand>
{
    private readonly IWriterConfigurationService _configurationService;
    /// <summary>
    /// Typed as BackupSettings: its Enabled flag gates the whole handler, GetSessionAsync opens the
    /// admin session, and it is passed on to DatabaseBackupSession.
    /// </summary>
    private readonly BackupSettings _dbAdminSessionProvider;
    private readonly IVssBackupSessionManager _sessionManager;
    private readonly ILog log;

    public PrepareBackupHandler(
        ILogManager loggerManager,
        BackupSettings dbAdminSessionProvider,
        IVssBackupSessionManager sessionManager,
        IWriterConfigurationService configurationService)
    {
        log = loggerManager.GetLogger(typeof(PrepareBackupHandler));
        _dbAdminSessionProvider = dbAdminSessionProvider;
        _sessionManager = sessionManager;
        _configurationService = configurationService;
    }

    public async Task HandleAsync(PrepareBackupCommand command)
    {
        // When disabled, only a warning is written; no session is created and the command
        // completes without error.
        if (!_dbAdminSessionProvider.Enabled)
            log.Warn("Backup prepare skipped, because of writer configuration.");
        else
        {
            var session = _sessionManager.CreateSession(command.SessionId);
            // Every information entry below goes to this operation through
            // session.Log.CurrentOperation, and the outer finally disposes it even when a later
            // step throws.
            ISessionLogOperation sessionLogOperation = session.Log.EnterOperation(log, ResourceStrings.dp(-953493599), null);
            try
            {
                // The state stays BackupStarted if anything below throws, because Prepared is set
                // only after the try block.
                session.State = VssBackupSessionState.BackupStarted;
                session.DatabaseName = _configurationService.DatabaseName;
                // Component mode is true when the writer reports selected components. It later
                // limits which log media are kept and whether data volumes are backed up.
                session.ComponentMode = command.Writer.AreComponentsSelected();
                session.CopyBackupDataVolumeBehaviour =
                    _configurationService.Settings.CopyBackupDataVolumeBehaviour;
                session.CopyBackupAutoRecoveryBehaviour =
                    _configurationService.Settings.CopyBackupAutoRecoveryBehaviour;
                session.IgnoreComponentModeBackupResult =
                    _configurationService.Settings.IgnoreComponentModeBackupResult;
                session.BackupType = command.Writer.GetBackupType();

                session.Log.SetSubType(session.BackupType.ToString());

                session.Log.CurrentOperation.AddInformation($"Backup: {session.BackupType}");

                if (session.ComponentMode)
                    session.Log.CurrentOperation.AddInformation("Use component mode backup");

                var dbSession = await _dbAdminSessionProvider.GetSessionAsync().ConfigureAwait(false);

                ILogSettings writerLogSettings;
                try
                {
                    session.RunDirectory =
                        await dbSession.SendCommandAsync("backup_prepare").ConfigureAwait(false);
                    // Removes the reply marker and the surrounding whitespace, so a reply of "OK
                    // RUNDIRECTORY" followed by a newline and D:\run becomes D:\run. Replace
                    // removes every occurrence of the marker, not only a leading one.
                    session.RunDirectory = session.RunDirectory
                        .Replace("OK RUNDIRECTORY", string.Empty)
                        .Trim();
                    log.Debug($"Rundirectory is {session.RunDirectory}");

                    // Without configured log settings, the defaults request a log backup before
                    // the snapshot and on backup complete. TruncateOnBackupComplete then keeps
                    // whatever value that type gives it.
                    writerLogSettings = _configurationService.Settings.LogSettings ?? new WriterLogSettings
                    {
                        BackupBeforeSnapshot = true, BackupOnBackupComplete = true
                    };
                    session.LogTruncateMode = writerLogSettings.TruncateOnBackupComplete;

                    // When components are selected, each component carried by the command is logged.
                    if (session.ComponentMode && command.WriterComponents != null)
                        foreach (var component in command.WriterComponents.Components)
                        {
                            if(component.BackupOptions != null)
                                foreach (var backupOption in component.BackupOptions)
                                    log.Debug(
                                        $"Component option for {component.ComponentName}: {backupOption}");

                            log.Debug($"Component status for {component.ComponentName}: {component.BackupSucceeded}");
                        }

                    // Both lookups take the cleaned run directory. LogMedia is copied into a new
                    // List so entries can be removed below.
                    session.DataVolumes = await PathResolver.GetDataVolumesAsync(dbSession, session.RunDirectory, log)
                        .ConfigureAwait(false);
                    session.LogMedia =
                        new List<FileLogInfo>(await PathResolver.GetLogVolumesAsync(dbSession, session.RunDirectory, log)
                            .ConfigureAwait(false));

                    // MediaName is a semicolon-separated list matched exactly against each medium:
                    // "LOG1;LOG2" keeps LOG1 and LOG2 and drops LOG3. A blank or whitespace value
                    // keeps all media.
                    if (!string.IsNullOrWhiteSpace(writerLogSettings.MediaName))
                        session.LogMedia =
                            new List<FileLogInfo>(
                                session.LogMedia.Where(e => writerLogSettings.MediaName.Split(';').Contains(e.Media)));

                    if (session.ComponentMode && command.WriterComponents != null)
                    {
                        // Components whose logical path contains "_log" are mapped to medium names
                        // by removing the database name plus an underscore, so database PRD with
                        // component PRD_LOG1 gives LOG1. Names with no matching medium are dropped
                        // by the null filter.
                        var logsWithOption = command.WriterComponents.Components
                            .Where(c => c.LogicalPath != null && c.LogicalPath.Contains("_log"))
                            .Select(c => c.ComponentName.Replace(_configurationService.DatabaseName + "_", string.Empty))
                            .Select(m => session.LogMedia.FirstOrDefault(e => e.Media == m))
                            .Where(e => e != null);
                        // The query runs lazily as the loop iterates the components, so each
                        // lookup sees LogMedia after the earlier removals.
                        foreach (var logMedium in logsWithOption)
                        {
                            this.log.Debug($"Log with ignore option <{logMedium.Media}> removed");
                            session.LogMedia.Remove(logMedium);
                        }
                    }
                }
                finally
                {
                    dbSession?.Dispose();
                }

                // The log backup flags are copied only when at least one log medium remains;
                // otherwise they keep their earlier values on the session.
                if (session.LogMedia.Any())
                {
                    session.LogBackupBeforeSnapshot = writerLogSettings.BackupBeforeSnapshot;
                    session.LogBackupOnBackupComplete = writerLogSettings.BackupOnBackupComplete;
                }

                // The external backup controller uses the settings' MediaName, which is also
                // recorded as BackupMedia. It is separate from the log settings' MediaName filter.
                var fileBackup = new DatabaseBackupSession(_dbAdminSessionProvider, _configurationService.Settings.MediaName);
                session.ExternalBackupController = fileBackup;
                session.BackupMedia = _configurationService.Settings.MediaName;

                // In component mode, data volumes are backed up only if some component's name
                // contains "_data". Outside component mode the data branch is always entered.
                var dataComponent = command.WriterComponents?.Components.FirstOrDefault(c =>
                    c.ComponentName.Contains("_data"));

                if (!session.ComponentMode || dataComponent != null)
                {
                    session.DataVolumeBackup = true;

                    // only run the vss common backup, if data volume backup is required
                    if (session.BackupType == VssBackupType.Copy &&
                        session.CopyBackupDataVolumeBehaviour == CopyBackupDataVolumeBehaviour.DisableBackup)
                    {
                        log.Debug("Omitting data backup");
                        session.DataVolumeBackup = false;
                    }
                    else
                    {
                        // The active-backup check is bounded to one minute under the given name.
                        // SnapshotBackup becomes true only when the check reports an active backup
                        // and keeps its earlier value otherwise.
                        await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(1), "XmMethod.BeginPrepareSnapshot",
                            async () =>
                            {
                                if (await fileBackup.IsBackupActiveAsync().ConfigureAwait(false))
                                {
                                    log.Debug(ResourceStrings.dp(-953493738));
                                    session.SnapshotBackup = true;
                                }
                            }).ConfigureAwait(false);
                    }

                    if (session.DataVolumeBackup)
                    {
                        session.Log.CurrentOperation.AddInformation("Backup data volume(s)");

                        session.Log.CurrentOperation.AddInformation(session.SnapshotBackup
                            ? "Backup needs snaphotting"
                            : "Backup will stream data directly to media");

                        // Without a snapshot the data streams while the database stays online, so
                        // the log warns that the backup agent must allow overwriting and
                        // concurrent backups.
                        if (!session.SnapshotBackup)
                        {
                            session.Log.CurrentOperation.AddInformation(
                                "Backup will run while db is online. Ensure that backupagent does overwrite and concurrent backups are configured.");

                            session.Log.CurrentOperation.AddInformation(ResourceStrings.dp(-953488948));
                        }
                        else if (session.BackupType == VssBackupType.Copy &&
                                 session.CopyBackupAutoRecoveryBehaviour ==
                                 CopyBackupAutoRecoveryBehaviour.Enabled)
                        {
                            session.Log.CurrentOperation.AddInformation(
                                "Auto recovery of database instances on restoring backups is enabled!");
                        }
                    }
                    else
                    {
                        // Reached only for a copy backup whose data volume behaviour is
                        // DisableBackup.
                        session.Log.CurrentOperation.AddInformation("No data volume backup");
                    }
                }

                // Log volumes are listed whatever the data volume decision was, after both filters
                // have been applied.
                foreach (var media in session.LogMedia)
                    session.Log.CurrentOperation.AddInformation($"Backup log volume {media.Media}");
            }
            finally
            {
                // ReSharper disable once UseNullPropagation
                if (sessionLogOperation != null) sessionLogOperation.Dispose();
            }

            // Set only after the log operation is disposed and no step has thrown.
            session.State = VssBackupSessionState.Prepared;
            log.Debug($"Session {command.SessionId} is prepared: {session.TraceToLog()}");
        }
    }
}
