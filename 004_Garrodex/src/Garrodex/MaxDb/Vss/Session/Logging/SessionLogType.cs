namespace Garrodex.MaxDb.Vss.Session.Logging
{
    /// <summary>
    /// Selects backup or restore logging for a session.
    /// </summary>
    public enum SessionLogType
    {
        BackupLog = 0,
        RestoreLog = 1,
    }
}
