/*
 * Declares a disposable provider that returns admin sessions asynchronously, with an overload that
 * accepts a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Sessions
{
    public interface IDbmSessionProvider : IDisposable
    {
        Task<IDbAdminSession> GetSessionAsync();
        Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken);
    }
}
