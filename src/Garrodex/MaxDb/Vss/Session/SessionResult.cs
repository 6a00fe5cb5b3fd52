/*
 * Overall session outcome; the implicit values run 0 to 3, so Incomplete is the default.
 */
namespace Garrodex.MaxDb.Vss.Session
{
    public enum SessionResult
    {
        Incomplete,
        Completed,
        CompletedWithWarnings,
        Failed,
    }
}
