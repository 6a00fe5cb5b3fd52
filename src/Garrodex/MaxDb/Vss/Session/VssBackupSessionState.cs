/*
 * Backup session progress stages, with explicit values from New through BackupComplete.
 */
namespace Garrodex.MaxDb.Vss.Session
{
    public enum VssBackupSessionState
    {
        New = 0,

        BackupStarted = 1,

        //all snapshotsets created
        Prepared = 2,

        BackupComplete = 3
    }
}
