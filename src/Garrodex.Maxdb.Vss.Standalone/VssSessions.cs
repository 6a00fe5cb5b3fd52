/*
 * Holds the per-session state of backup and restore sessions: settings, volumes, log media and the
 * session log. The backup session owns its external backup controller, which the start handler
 * reads as a DatabaseBackupSession, and releases it when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;

/// <summary>
/// State of one backup session, kept by BackupSessionManager; disposing it disposes its external backup controller.
/// </summary>
internal sealed class VssBackupSession(Guid sessionId, ISessionLog log) : IVssBackupSession
{
    public Guid SessionId { get; } = sessionId;
    public string DatabaseName { get; set; } = "";
    public WriterSettings WriterSettings { get; } = new();
    public VssBackupSessionState State { get; set; }
    public bool ComponentMode { get; set; }
    public bool SnapshotBackup { get; set; }
    public VssBackupType BackupType { get; set; }
    /// <summary>
    /// Starts empty rather than null, so TraceToLog and other readers can enumerate it before any
    /// log media are found.
    /// </summary>
    public IList<FileLogInfo> LogMedia { get; set; } = new List<FileLogInfo>();
    public bool LogBackupBeforeSnapshot { get; set; }
    public bool LogBackupOnBackupComplete { get; set; }
    public LogTruncateMode LogTruncateMode { get; set; }
    public string? BackupMedia { get; set; }
    public string? DataVolumesMetadata { get; set; }
    /// <summary>
    /// StartSnapshotBackupHandler reads this back as a DatabaseBackupSession. DisposeAsync disposes
    /// it, and skips it when it is null.
    /// </summary>
    public IAsyncDisposable? ExternalBackupController { get; set; }
    public IEnumerable<DataVolumeInfo> DataVolumes { get; set; } = [];
    public bool DataVolumeBackup { get; set; }
    public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }
    public CopyBackupAutoRecoveryBehaviour CopyBackupAutoRecoveryBehaviour { get; set; }
    public string RunDirectory { get; set; } = "";
    public AutoBoolean IgnoreComponentModeBackupResult { get; set; }
    public ISessionLog Log { get; } = log;
    public ISessionLogOperation? ExternalOperation { get; set; }
    public bool SkipFinalizeSnapshotBackup { get; set; }

    /// <summary>
    /// Writes the whole state on one line, with volumes shown by path and log media by medium name.
    /// Empty collections show as [].
    /// </summary>
    public string TraceToLog() =>
        $"State={State}, Database={DatabaseName}, BackupType={BackupType}, ComponentMode={ComponentMode}, " +
        $"DataVolumeBackup={DataVolumeBackup}, SnapshotBackup={SnapshotBackup}, RunDirectory={RunDirectory}, " +
        $"DataVolumes=[{string.Join(", ", DataVolumes.Select(v => v.Path))}], LogMedia=[{string.Join(", ", LogMedia.Select(m => m.Media))}]";

    public async ValueTask DisposeAsync()
    {
        // Only the controller is released here, and the session log and all other state are left
        // as they are.
        if (ExternalBackupController != null)
            await ExternalBackupController.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>
/// State of one restore session, kept by RestoreSessionManager.
/// </summary>
internal sealed class VssRestoreSession(Guid sessionId, ISessionLog log) : IVssRestoreSession
{
    public Guid SessionId { get; } = sessionId;
    public string DatabaseName { get; } = "";
    public WriterSettings WriterSettings { get; } = new();
    public bool ComponentMode { get; set; }
    public DataVolumesBackupMetaData? DataVolumesMetadata { get; set; }
    public bool DataVolumeBackup { get; set; }
    public ISessionLog Log { get; } = log;
    public ISessionLogOperation? ExternalOperation { get; set; }
}
