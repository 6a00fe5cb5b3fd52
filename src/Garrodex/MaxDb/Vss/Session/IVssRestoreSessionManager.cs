/*
 * Creates, looks up and removes restore sessions by Guid. Removal is synchronous here, unlike the
 * backup manager's ValueTask.
 */
using System;

namespace Garrodex.MaxDb.Vss.Session
{
    public interface IVssRestoreSessionManager
    {
        IVssRestoreSession CreateSession(Guid sessionId);

        IVssRestoreSession? GetSession(Guid sessionId);

        IVssRestoreSession GetRequiredSession(Guid sessionId);

        void RemoveSession(Guid sessionId);
    }
}
