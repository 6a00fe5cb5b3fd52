using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions;

/// <summary>
/// Hands out opened sessions from a DbAdminSessionPool; disposing a handed-out session gives it
/// back to the pool, and a session the pool refuses is disposed.
/// </summary>
public class DbmSessionManager<T> : IDbmSessionProvider where T : IDbAdminSession
{
    private readonly DbAdminSessionPool<T> _pool;

    public DbmSessionManager(IDbAdminSessionFactory<T> factory)
    {
        _pool = new DbAdminSessionPool<T>(async () =>
        {
            var session = factory.CreateSession();
            try
            {
                await session.OpenAsync().ConfigureAwait(false);
            }
            catch
            {
                session.Dispose();
                throw;
            }

            return session;
        });
    }

    public Task<IDbAdminSession> GetSessionAsync() => GetSessionAsync(CancellationToken.None);

    public async Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IDbmSessionPool pool = _pool;
        return new PooledSession(await pool.RentAsync().ConfigureAwait(false), pool);
    }

    public void Dispose()
    {
        _pool.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed class PooledSession(IDbAdminSession session, IDbmSessionPool pool) : IDbAdminSession
    {
        private int _returned;

        public Task<string> SendCommandAsync(string command) => session.SendCommandAsync(command);

        public Task<string> SendCommandAsync(string command, CancellationToken cancellationToken) =>
            session.SendCommandAsync(command, cancellationToken);

        public Task CloseAsync() => session.CloseAsync();
        public Task CancelAsync() => session.CancelAsync();
        public Task<bool> IsConnectedAsync() => session.IsConnectedAsync();
        public Task<bool> IsConnectedAsync(CancellationToken cancellationToken) => session.IsConnectedAsync(cancellationToken);
        public Task OpenAsync() => session.OpenAsync();
        public IDbAdminClient Client => session.Client;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _returned, 1) == 1)
                return;
            if (!pool.ReturnAsync(session).GetAwaiter().GetResult())
                session.Dispose();
        }
    }
}
