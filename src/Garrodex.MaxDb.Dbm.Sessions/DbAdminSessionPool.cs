/*
 * Keeps up to four idle admin sessions in a thread-safe queue for reuse. Renting takes a queued
 * session or, if none is queued, makes a new one through the activator. Returning calls
 * CancelAsync on the session and queues it if a slot is free; otherwise it reports false.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions;

internal partial class DbAdminSessionPool<TSession>: IDbmSessionPool, IDisposable where TSession:IDbAdminSession
{
    private readonly Func<Task<TSession>> _activator;
    private const int DefaultPoolSize = 4;

    private readonly ConcurrentQueue<TSession> _pool;

    private int _maxSize;
    /// <summary>
    /// Counts queued sessions plus slots reserved by returns still in progress.
    /// </summary>
    private int _count;

    public DbAdminSessionPool(Func<Task<TSession>> activator)
    {
        _activator = activator;
        _pool = new ConcurrentQueue<TSession>();
        _maxSize = DefaultPoolSize;
    }

    public virtual async Task<TSession> RentAsync()
    {
        if (_pool.TryDequeue(out var s))
        {
            Interlocked.Decrement(ref _count);
            return s;
        }

        // A newly made session is not counted, because _count tracks only queued sessions.
        return await _activator()
                        .ConfigureAwait(false);

    }
    
    async Task<IDbAdminSession> IDbmSessionPool.RentAsync()
    {
        return await RentAsync().ConfigureAwait(false);
    }

    Task<bool> IDbmSessionPool.ReturnAsync(IDbAdminSession session)
    {
        // The cast throws InvalidCastException for a session that is not a TSession.
        return ReturnAsync((TSession)session);
    }

    public virtual async Task<bool> ReturnAsync(TSession session)
    {

        // Incrementing first reserves a slot atomically, so concurrent returns cannot overfill the
        // queue. With four sessions queued, a fifth return gets 5, which is above the limit of 4,
        // and is refused.
        if (Interlocked.Increment(ref _count) <= _maxSize)
        {
            try
            {
                await session.CancelAsync()
                    .ConfigureAwait(false);
            }
            catch
            {
                // A session that cannot be cancelled is not kept, and its reserved slot is freed.
                Interlocked.Decrement(ref _count);
                throw;
            }
            _pool.Enqueue(session);
            return true;

        }

        // Releases the reserved slot; a refused session is not queued or disposed here.
        Interlocked.Decrement(ref _count);
        return false;
    }
}
