/*
 * Commands a writer handles, numbered in backup order from Identify to BackupShutdown, then the
 * restore steps. The names follow the VSS writer events, and AbortSession sits apart from that
 * sequence.
 */
namespace Garrodex.MaxDb.Vss
{
    public enum WriterCommands
    {
        Identify = 0,
        AbortSession = 1,
        PrepareForBackup = 2,
        PrepareForSnapshot = 3,
        Freeze = 4,
        Thaw = 5,
        PostSnapshot = 6,
        BackupComplete = 7,
        BackupShutdown = 8,
        PrepareForRestore = 9,
        PostRestore = 10,
    }
}
