/*
 * Outcome of a single operation; Null has its own value, 4.
 */
namespace Garrodex.MaxDb.Vss.Session
{
    public enum SessionOperationResult
    {
        Completed = 0,
        CompletedWithWarnings = 1,
        Failed = 2,
        Aborted = 3,
        Null = 4,
    }
}
