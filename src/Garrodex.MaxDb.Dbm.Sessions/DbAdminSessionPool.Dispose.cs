using System.Threading;

namespace Garrodex.MaxDb.Dbm.Sessions;

internal partial class DbAdminSessionPool<TSession>
{
    /// <summary>
    /// Disposes the sessions the pool holds.
    /// </summary>
    public void Dispose()
    {
        while (_pool.TryDequeue(out var session))
        {
            Interlocked.Decrement(ref _count);
            session.Dispose();
        }
    }
}
