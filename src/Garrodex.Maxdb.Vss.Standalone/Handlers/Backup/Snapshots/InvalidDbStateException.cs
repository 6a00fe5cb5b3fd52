namespace Garrodex.Maxdb.Vss.Standalone.Handlers.Backup.Snapshots;

/// <summary>
/// The database is not in a state that allows a snapshot backup.
/// </summary>
public class InvalidDbStateException(string message) : InvalidOperationException(message);
