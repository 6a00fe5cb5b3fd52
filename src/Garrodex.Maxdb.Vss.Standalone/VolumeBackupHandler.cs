/*
 * Rebuilds a database's data volume layout from backup metadata and prepares the files for use.
 * Helpers in this class check the snapshot option, run the backup session under a timeout, and
 * send the release command when the recorded database name differs from the configured one. Other
 * helpers move volume files to paths carrying the configured name, compare registered volumes with
 * the recorded ones, and issue drop and add volume commands. The last helper repairs access rights
 * on every volume folder and file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Maxdb.Vss.Standalone;

/// <summary>
/// Abstract base that holds protected helpers for derived handlers. Most of them compare the
/// metadata's database name with `_configurationService.DatabaseName` to decide whether renaming
/// work is needed.
/// </summary>
internal abstract class VolumeBackupHandler
{
    /// <summary>
    /// Supplies the configured database name used as the target name in snapshot setup and file
    /// relocation.
    /// </summary>
    IWriterConfigurationService _configurationService;
    /// <summary>
    /// Passed unchanged to each `DatabaseBackupSession` created during snapshot setup.
    /// </summary>
    BackupSettings _backupSettings;
    /// <summary>
    /// Performs the file moves in `RenameVolumeFiles`, so moves go through this service rather than
    /// `File.Move` directly.
    /// </summary>
    IFileSystemService _fileSystemService;
    ILog _log;

    protected VolumeBackupHandler(ILogManager logManager, BackupSettings backupSettings, IWriterConfigurationService configurationService, IFileSystemService fileSystemService)
    {
        _backupSettings = backupSettings;
        _configurationService = configurationService;
        _fileSystemService = fileSystemService;
        // The logger is keyed to this base type, so log entries from every derived handler share
        // one category.
        _log = logManager.GetLogger(typeof(VolumeBackupHandler));
    }

    /// <summary>
    /// Does nothing beyond a warning unless the metadata asks for a snapshot backup. Otherwise it
    /// completes a backup session, then sends the release command only when the recorded and
    /// configured database names differ.
    /// </summary>
    protected async Task RunSnapshotBackupAsync(IDbAdminSession adminSession, DataVolumesBackupMetaData metaData, ISessionLog sessionLog)
    {
        if (!metaData.Options.SnapshotBackup)
        {
            _log.Warn("No snapshot backup requested.");
            return;
        }

        using (sessionLog.EnterOperation(_log, "*--* Setup backup in snapshot mode..."))
        {
            // The whole session lifetime, including creation and disposal, runs under the
            // ten-minute limit, and the given message is reported if that limit is exceeded.
            await ActionWithTimeout.RunAsync(TimeSpan.FromMinutes(10), "Configuration of SAP DB/MaxDB Backup in snapshot mode failed with a timeout.",
                async () =>
                {
                    // The media name comes from the backup options, and the `using` block disposes
                    // the session even when `CompleteBackupAsync` throws.
                    using (var backupSession = new DatabaseBackupSession(_backupSettings, metaData.Options.MediaName))
                    {
                        await backupSession.CompleteBackupAsync().ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
        }

        // An exact, case-sensitive string comparison, so names that differ only in letter case
        // also trigger the release command.
        if (metaData.DatabaseName != _configurationService.DatabaseName)
        {
            _log.Debug("Renaming database...");
            sessionLog.CurrentOperation.AddInformation("Renaming database...");
            await SendReleaseCommandAsync(adminSession, sessionLog).ConfigureAwait(false);
        }

        sessionLog.CurrentOperation.AddInformation("Finished Backup Setup.");
        _log.Info("Finished Backup Setup.");
    }

    /// <summary>
    /// Sends the literal "drop database" command through the admin session inside its own logged
    /// operation. The success message is logged only after the command returns without throwing.
    /// </summary>
    protected async Task SendReleaseCommandAsync(IDbAdminSession adminSession, ISessionLog sessionLog)
    {
        using (sessionLog.EnterOperation(_log, "*--* Renaming database..."))
        {
            await adminSession.SendCommandAsync("drop database").ConfigureAwait(false);
        }

        _log.Info("Database renamed.");
    }

    /// <summary>
    /// Leaves the metadata untouched when the names are equal. Otherwise it moves each volume file
    /// and writes the new path back into the volume entry, so later uses of the same metadata see
    /// the moved locations.
    /// </summary>
    protected void RenameVolumeFiles(ref DataVolumesBackupMetaData metaData)
    {
        if (metaData.DatabaseName == _configurationService.DatabaseName)
        {
            _log.Debug("Same database name, no renaming required.");
            return;
        }

        foreach (var volume in metaData.Volumes)
        {
            // The existence check runs per volume inside the loop. If a later volume is missing,
            // the exception fires after the earlier volumes have already been moved and their
            // paths updated.
            if (!File.Exists(volume.Path))
            {
                throw new FileNotFoundException("Data volume file not found: " + volume.Path + ".");
            }

            // `string.Replace` is ordinal and case-sensitive and replaces every occurrence. For
            // example, with OLD renamed to NEW, `D:\data\OLD\DISK_OLD1` becomes
            // `D:\data\NEW\DISK_NEW1`. A path without the old name in that exact case stays
            // unchanged.
            var newPath = volume.Path.Replace(metaData.DatabaseName, _configurationService.DatabaseName);

            _log.Debug(string.Format("Re-locating volume {0} from {1} to {2}.", volume.Number, volume.Path, newPath));

            _fileSystemService.MoveFile(volume.Path, newPath);

            volume.Path = newPath;
        }
    }

    /// <summary>
    /// Returns false when the registered volume count differs from the recorded count, when a
    /// recorded volume number is not registered, or when a volume with a matching number differs
    /// in path, size or type.
    /// </summary>
    protected async Task<bool> VolumesMatchAsync(IDbAdminSession adminSession, DataVolumesBackupMetaData metaData, string rootPath)
    {
        // The registered volumes are read fresh from the database through `PathResolver` and
        // materialised once, so both the count check and the lookups use the same snapshot.
        var actualVolumes = (await PathResolver.GetDataVolumesAsync(adminSession, rootPath, _log).ConfigureAwait(false)).ToArray();

        // Checking the count first means extra registered volumes fail the match even when every
        // recorded volume is found.
        if (actualVolumes.Length != metaData.Volumes.Length)
        {
            return false;
        }

        foreach (var volumeToCheck in metaData.Volumes)
        {
            // Matches by volume number only; if two registered volumes share a number, only the
            // first one is compared.
            var foundVolume = actualVolumes.FirstOrDefault(x => x.Number == volumeToCheck.Number);
            if (foundVolume == null)
            {
                return false;
            }

            // Paths are compared as exact strings, so a difference only in case or in a trailing
            // separator counts as a mismatch.
            if (foundVolume.Path != volumeToCheck.Path)
            {
                return false;
            }

            if (foundVolume.Size != volumeToCheck.Size)
            {
                return false;
            }

            if (foundVolume.Type != volumeToCheck.Type)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trims surplus registered volumes, then sends an add command for every recorded volume,
    /// including any that are already registered.
    /// </summary>
    protected async Task SendVolumeCommandsAsync(IDbAdminSession adminSession, DataVolumesBackupMetaData metaData, string rootPath)
    {
        var actualVolumes = (await PathResolver.GetDataVolumesAsync(adminSession, rootPath, _log).ConfigureAwait(false)).ToArray();

        // Dropping happens only when more volumes are registered than recorded; with fewer or
        // equal, this block is skipped entirely.
        if (actualVolumes.Length > metaData.Volumes.Length)
        {
            _log.Debug(string.Format("Dropping {0} volumes.", actualVolumes.Length - metaData.Volumes.Length));

            // The cut-off is the recorded count, not the recorded numbers. With 5 volumes
            // registered and 3 recorded, volumes numbered 4 and 5 are dropped.
            foreach (var volumeToDrop in actualVolumes.Where(vinfo => vinfo.Number > metaData.Volumes.Length))
            {
                _log.Debug(string.Format("Drop volume {0}.", volumeToDrop.Number));

                await adminSession.SendCommandAsync(String.Format("util_execute drop volume {0}", volumeToDrop.Number)).ConfigureAwait(false);
            }
        }

        _log.Debug("Adding volumes...");
        foreach (var volume in metaData.Volumes)
        {
            _log.Debug(String.Format("Volume {0},{1},{2},{3}", volume.Number, volume.Size, volume.Type, volume.Path));

            // The command argument order is number, path, type, size, which differs from the order
            // in the debug line above.
            await adminSession.SendCommandAsync(String.Format("util_execute add volume {0} {1} {2} {3}", volume.Number, volume.Path, volume.Type, volume.Size)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Static so it can run without a handler instance, which is why the logger is passed in. Every
    /// failure inside, including one before any folder is reached, is caught by the outer handler
    /// and reported as a warning rather than thrown.
    /// </summary>
    protected static async Task ApplyVolumeSecurityAsync(IDbAdminSession adminSession, string serviceName, ISessionLog sessionLog, ILog logger, string rootPath, DataVolumesBackupMetaData metaData)
    {
        using (var operation = sessionLog.EnterOperation(logger, "*--* Checking database security..."))
        {
            try
            {
                var dataVolumes = (await PathResolver.GetDataVolumesAsync(adminSession, rootPath, logger).ConfigureAwait(false)).ToArray();

                // Selects WMI `Win32_Volume` entries whose `Name` starts with the service name,
                // using the WQL `like` wildcard `%`.
                var searchLogVolume = new System.Management.SelectQuery("Win32_Volume where Name like '" + serviceName + "%'");
                string driveLetter = null;
                using (var searchForVolume = new System.Management.ManagementObjectSearcher(searchLogVolume))
                {
                    // When several volumes match, the drive letter of the last one enumerated is
                    // kept.
                    foreach (var item in searchForVolume.Get())
                    {
                        driveLetter = item["DriveLetter"] as string;
                    }
                }

                // The value stays null both when no volume matches and when the matching volume
                // has no `DriveLetter` property value. Either case aborts the method through the
                // outer catch.
                if (driveLetter == null)
                {
                    throw new Exception("Data volume on path " + serviceName + " was not found, log device is null.");
                }

                // Removes the `\\?\` long-path prefix wherever it occurs in the value before the
                // value is used as an account name.
                if (driveLetter.StartsWith(@"\\?\"))
                {
                    driveLetter = driveLetter.Replace(@"\\?\", string.Empty);
                }

                logger.Debug("Found log volume drive letter:" + driveLetter + ".");

                NTAccount sdbOperatorsAccount = null;
                // Empty or whitespace SIDs in the metadata leave these null, so the rules tied to
                // them are skipped. A malformed SID string throws, which ends the whole method in
                // the outer catch.
                var sdbOperators = !string.IsNullOrWhiteSpace(metaData.SDBOperatorsSid) ? new SecurityIdentifier(metaData.SDBOperatorsSid) : null;
                var serviceAccount = !string.IsNullOrWhiteSpace(metaData.ServiceAccountSid) ? new SecurityIdentifier(metaData.ServiceAccountSid) : null;

                logger.Debug("SDB-ADM-USER is " + metaData.ServiceAccountSid + ".");
                logger.Debug("SDB-OPERATORS is " + metaData.SDBOperatorsSid + ".");

                try
                {
                    // Looks up the local SDB-OPERATORS group by name. `Translate` throws when the
                    // name cannot be mapped to a SID, leaving `sdbOperatorsAccount` null so its
                    // grant is skipped later.
                    var SDBOperatorsName = new NTAccount("SDB-OPERATORS");
                    var SDBOperatorsNameTranslated = SDBOperatorsName.Translate(typeof(SecurityIdentifier));
                    sdbOperatorsAccount = SDBOperatorsName;
                    logger.Debug("SDB-OPERATORS is " + SDBOperatorsNameTranslated.Value + " on local machine.");
                }
                catch (Exception ex)
                {
                    logger.Debug("SDB-OPERATORS is unknown on local machine.", ex);
                }

                // The principal for this rule is an account whose name is the drive letter value
                // found above.
                var databasefilesFolderSecurity = new FolderSecurity(new NTAccount(driveLetter));

                var databaseAdministratorsFolderSecurity = serviceAccount != null ? new FolderSecurity(serviceAccount) : null;
                var databaseOperatorsFolderSecurity = sdbOperators != null ? new FolderSecurity(sdbOperators) : null;
                var sdbOperatorsFolderSecurity = sdbOperatorsAccount != null ? new FolderSecurity(sdbOperatorsAccount) : null;

                // Built from the well-known BUILTIN\Administrators SID, so no domain SID is needed
                // and no name lookup can fail.
                var adminGroupSId = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var administratorsFolderSecurity = new FolderSecurity(adminGroupSId);

                // `Distinct` ensures each folder is processed once even when several volumes share
                // it.
                foreach (var folderName in dataVolumes.Select(x => Path.GetDirectoryName(x.Path)).Distinct())
                {
                    var folder = new DirectoryInfo(folderName);

                    logger.Debug("Checking security for directory: " + folder.FullName);

                    // Each rule has its own try block, so a failure in one rule does not stop the
                    // rules after it or the remaining folders.
                    try
                    {
                        // Access is granted only when `HasAccess` reports it missing, so repeated
                        // runs add nothing new once rights are in place.
                        if(!administratorsFolderSecurity.HasAccess(folder,
                            System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            administratorsFolderSecurity.AddAccess(folder, System.Security.AccessControl.FileSystemRights.FullControl);
                            operation.AddInformation("Administrator group has now full control on " + folderName + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Administrator group has not full control on " + folderName + ".", ex);
                        operation.AddWarning("Administrator group has not full control on " + folderName + ".");
                    }

                    try
                    {
                        // Removal runs when `HasAccess` reports read access for the service
                        // account SID. A failure here is only debug-logged, whereas failed grants
                        // also add a warning to the operation.
                        if (databaseAdministratorsFolderSecurity != null && databaseAdministratorsFolderSecurity.HasAccess(folder, System.Security.AccessControl.FileSystemRights.Read))
                        {
                            databaseAdministratorsFolderSecurity.RemoveAccess(folder);
                            operation.AddInformation("SDB-OPERATORS domain group has now no read only access on " + folderName + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("SDB-OPERATORS domain group has now no read only access on " + folderName + ".", ex);
                    }

                    try
                    {
                        if (!databasefilesFolderSecurity.HasAccess(folder,
                            System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            databasefilesFolderSecurity.AddAccess(folder, System.Security.AccessControl.FileSystemRights.FullControl);
                            operation.AddInformation("Database files owner group has now full control on " + folderName + " directory, which is " + driveLetter + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Database files owner group has not full control on " + folderName + " directory, which is " + driveLetter + ".", ex);
                        operation.AddWarning("Database files owner group has not full control on " + folderName + " directory, which is " + driveLetter + ".");
                    }

                    try
                    {
                        if (databaseOperatorsFolderSecurity != null && databaseOperatorsFolderSecurity.HasAccess(folder, System.Security.AccessControl.FileSystemRights.Read))
                        {
                            databaseOperatorsFolderSecurity.RemoveAccess(folder);
                            operation.AddInformation("SDB-OPERATORS local built-in group has now no read only access on " + folderName + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("SDB-OPERATORS local built-in group has now no read only access on " +folderName + ".", ex);
                    }

                    try
                    {
                        // This grant goes to the local SDB-OPERATORS account resolved by name, and
                        // it runs only when that lookup succeeded.
                        if (sdbOperatorsFolderSecurity != null && !sdbOperatorsFolderSecurity.HasAccess(folder, System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            sdbOperatorsFolderSecurity.AddAccess(folder, System.Security.AccessControl.FileSystemRights.FullControl);
                            operation.AddInformation("Database service account has now full control on " + folderName + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Database service account has not full control on " + folderName + ".", ex);
                        operation.AddWarning("Database service account has not full control on " + folderName + ".");
                    }

                }

                // The same five principals are set up again for file-level rules, built as
                // `FileSecurity` objects instead of `FolderSecurity`.
                var fileSecurity = new FileSecurity(new NTAccount(driveLetter));
                var databaseAdministratorsFileSecurity = serviceAccount != null ? new FileSecurity(serviceAccount) : null;
                var databaseOperatorsFileSecurity = sdbOperators != null ? new FileSecurity(sdbOperators) : null;
                var sdbOperatorsFileSecurity = sdbOperatorsAccount != null ? new FileSecurity(sdbOperatorsAccount) : null;
                var administratorsFileSecurity = new FileSecurity(adminGroupSId);

                // Unlike the folder loop, paths are not de-duplicated, so a path listed twice is
                // checked twice.
                foreach (var fileName in dataVolumes.Select(x => x.Path))
                {
                    var file = new FileInfo(fileName);

                    logger.Debug("Checking security for file: " + file.FullName);

                    try
                    {
                        if (!administratorsFileSecurity.HasAccess(file,
                            System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            administratorsFileSecurity.AddAccess(file, System.Security.AccessControl.FileSystemRights.FullControl);
                            operation.AddInformation("Administrator group has now full control on " + fileName + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Administrator group has not full control on " + fileName + ".", ex);
                        operation.AddWarning("Administrator group has not full control on " + fileName + ".");
                    }

                    try
                    {
                        if (databaseAdministratorsFileSecurity != null && databaseAdministratorsFileSecurity.HasAccess(file, System.Security.AccessControl.FileSystemRights.Read))
                        {
                            databaseAdministratorsFileSecurity.RemoveAccess(file);
                            // `{0}` is filled by `FileInfo.ToString()`, so the message shows the
                            // path as stored in that object rather than `fileName` directly.
                            operation.AddInformation(string.Format("SDB-OPERATORS local built-in group has now no read only access on {0}.",file));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("SDB-OPERATORS local built-in group has now no read only access on " + fileName + ".", ex);
                    }

                    try
                    {
                        if (!fileSecurity.HasAccess(file,
                            System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            fileSecurity.AddAccess(file, System.Security.AccessControl.FileSystemRights.FullControl);
                            operation.AddInformation("Database files owner group has now full control on " + fileName + " file, which is " + driveLetter + ".");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Database files owner group has not full control on " + fileName + " file, which is " + driveLetter + ".", ex);
                        operation.AddWarning("Database files owner group has not full control on " + fileName + " file, which is " + driveLetter + ".");
                    }

                    try
                    {
                        if (databaseOperatorsFileSecurity != null && databaseOperatorsFileSecurity.HasAccess(file, System.Security.AccessControl.FileSystemRights.Read))
                        {
                            databaseOperatorsFileSecurity.RemoveAccess(file);
                            operation.AddInformation(string.Format("SDB-OPERATORS domain group has now no read only access on {0}.",file));
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("SDB-OPERATORS local built-in group has now no read only access on " + fileName + ".", ex);
                    }

                    try
                    {
                        // The information message is added before `AddAccess` runs, so it is
                        // recorded even if `AddAccess` then throws and a warning follows.
                        if (sdbOperatorsFileSecurity != null && !sdbOperatorsFileSecurity.HasAccess(file, System.Security.AccessControl.FileSystemRights.FullControl))
                        {
                            operation.AddInformation("Administrator group has now full control on " + fileName + ".");
                            sdbOperatorsFileSecurity.AddAccess(file, System.Security.AccessControl.FileSystemRights.FullControl);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Debug("Administrator group has not full control on " + fileName + ".", ex);
                        operation.AddWarning("Administrator group has not full control on " + fileName + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Debug("The database security could not be fixed.", ex);
                // Only the exception message is kept in the operation's warning; the full
                // exception goes to the debug log on the line above.
                operation.AddWarning("The database security could not be fixed.", new ErrorBox<string>(ex.Message));
            }
        }
    }
}
