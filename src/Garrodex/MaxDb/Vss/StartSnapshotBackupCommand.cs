#nullable enable

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     Starts a snapshot backup.
/// </summary>
public class StartSnapshotBackupCommand : SessionCommand
{
}
