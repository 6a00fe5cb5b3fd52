/*
 * Distinguishes backup logs from restore logs; Backup is the zero default.
 */
namespace Garrodex.MaxDb.Vss.Session.Logging
{
    public enum SessionLogType
    {
        Backup = 0,
        Restore = 1,
    }
}
