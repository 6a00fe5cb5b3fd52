/*
 * Builds a session log for a backup or restore session.
 */
using System;

namespace Garrodex.MaxDb.Vss.Session.Logging
{
    public interface ISessionLogFactory
    {
        public ISessionLog CreateSessionLog(SessionLogType type, Guid sessionId);
    }
}
