using System;
using System.Collections.Generic;

using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;

namespace Garrodex.MaxDb.Vss.Session
{
    /// <summary>
    /// State of one backup run, keyed by SessionId; it is async disposable so that resources such
    /// as ExternalBackupController can be released asynchronously.
    /// </summary>
    public interface IVssBackupSession : IAsyncDisposable
    {
        /// <summary>
        /// Unique identifier of this session.
        /// </summary>
        Guid SessionId { get; }
        string DatabaseName { get; set; }
        WriterSettings WriterSettings { get; }
        /// <summary>
        /// Settable so that the workflow can move the session through VssBackupSessionState as the
        /// writer commands arrive.
        /// </summary>
        VssBackupSessionState State { get; set; }
        bool ComponentMode { get; set; }
        bool SnapshotBackup { get; set; }
        VssBackupType BackupType { get; set; }
        IList<FileLogInfo> LogMedia { get; set; }
        bool LogBackupBeforeSnapshot { get; set; }
        bool LogBackupOnBackupComplete { get; set; }
        LogTruncateMode LogTruncateMode { get; set; }
        string? BackupMedia { get; set; }
        string? DataVolumesMetadata { get; set; }

        /// <summary>
        /// Held as IAsyncDisposable so that disposing the session can also dispose the controller.
        /// </summary>
        IAsyncDisposable? ExternalBackupController { get; set; }

        IEnumerable<DataVolumeInfo> DataVolumes { get; set; }
        bool DataVolumeBackup { get; set; }
        CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }
        CopyBackupAutoRecoveryBehaviour CopyBackupAutoRecoveryBehaviour { get; set; }

        /// <summary>
        ///     Puts the Maintenance Trace file into the live log and thereby into the Event Log Doc
        /// </summary>
        /// <returns></returns>
        string TraceToLog();

        string RunDirectory { get; set; }

        /// <summary>
        ///     Wird für DbmCli benötigt.
        /// </summary>
        AutoBoolean IgnoreComponentModeBackupResult { get; set; }
        ISessionLog Log { get; }
        /// <summary>
        /// Operation started by an outside caller; null when none is active.
        /// </summary>
        ISessionLogOperation? ExternalOperation { get; set; }

        /// <summary>
        /// Indicates if Complete function is called with complete switch.
        /// Otherwise no instances of database are running besides the
        /// backup instance. "Complete" here means the consistent state
        /// of the data volume to be sure that it will be backed up consistently.
        /// If this parameter is set then the session can do everything necessary
        /// to have consistent data (e.g. not clearing db cache as no other instances
        /// are running besides the backup instance.
        /// </summary>
        public bool SkipFinalizeSnapshotBackup { get; set; }
    }
}
