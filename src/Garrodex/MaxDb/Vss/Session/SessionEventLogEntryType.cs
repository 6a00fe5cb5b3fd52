/*
 * Severity of a session log entry, ordered from Information to Error.
 */
namespace Garrodex.MaxDb.Vss.Session
{
    public enum SessionEventLogEntryType
    {
        Information = 0,
        Warning = 1,
        Error = 2,
    }
}
