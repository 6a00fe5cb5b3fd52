/*
 * Creates, looks up and removes backup sessions keyed by Guid. Removal is asynchronous because
 * sessions are IAsyncDisposable.
 */
using System;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Vss.Session
{
    public interface IVssBackupSessionManager
    {
        IVssBackupSession CreateSession(Guid sessionId);

        /// <summary>
        /// Nullable return, unlike GetRequiredSession, so callers must handle a missing session.
        /// </summary>
        IVssBackupSession? GetSession(Guid sessionId);

        IVssBackupSession GetRequiredSession(Guid sessionId);

        ValueTask RemoveSession(Guid sessionId);
    }
}
