/*
 * Keeps restore sessions in memory, keyed by session id, and gives each one a restore session log
 * from the injected factory. A lookup returns null for an unknown id, while GetRequiredSession
 * throws instead. Removal only drops the entry without disposing the session, and does nothing for
 * an unknown id.
 */
using System;
using System.Collections.Generic;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

internal sealed class RestoreSessionManager : IVssRestoreSessionManager
{

    private readonly ISessionLogFactory _logFactory;
    private readonly Dictionary<Guid,VssRestoreSession> _sessions = new Dictionary<Guid, VssRestoreSession>();


    public RestoreSessionManager(ISessionLogFactory logFactory)
    {
        _logFactory = logFactory;
    }

    public IVssRestoreSession CreateSession(Guid sessionId)
    {
        var session = new VssRestoreSession(sessionId, _logFactory.CreateSessionLog(SessionLogType.Restore, sessionId));
        // Dictionary.Add throws if a session with this id is already registered.
        _sessions.Add(sessionId, session);

        return session;
    }

    public IVssRestoreSession GetSession(Guid sessionId)
    {
        return _sessions.ContainsKey(sessionId) 
            ? _sessions[sessionId] 
            : null;
    }

    public IVssRestoreSession GetRequiredSession(Guid sessionId) =>
        GetSession(sessionId) ?? throw new InvalidOperationException($"No restore session {sessionId}");

    public void RemoveSession(Guid sessionId)
    {
        _sessions.Remove(sessionId);
    }
}
