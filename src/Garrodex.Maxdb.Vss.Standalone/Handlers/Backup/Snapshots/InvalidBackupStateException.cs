namespace Garrodex.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;

/// <summary>
/// The snapshot backup is not in the state the requested step needs.
/// </summary>
public class InvalidBackupStateException(string message) : InvalidOperationException(message);
