/*
 * Keeps backup sessions in memory, keyed by session id, and gives each one its own backup session
 * log from the injected factory. Callers create a session, then look it up (getting null, or an
 * exception from GetRequiredSession), and finally remove it, which disposes the session before
 * dropping its entry.
 */
using System;
using System.Collections.Generic;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;

internal sealed class BackupSessionManager : IVssBackupSessionManager
{

    private readonly ISessionLogFactory _logFactory;
    private readonly Dictionary<Guid,VssBackupSession> _sessions = new Dictionary<Guid, VssBackupSession>();


    public BackupSessionManager(ISessionLogFactory logFactory)
    {
        _logFactory = logFactory;
    }

    public IVssBackupSession CreateSession(Guid sessionId)
    {
        var session = new VssBackupSession(sessionId, _logFactory.CreateSessionLog(SessionLogType.Backup, sessionId));
        // Dictionary.Add throws if a session with this id already exists, so ids must be unique.
        _sessions.Add(sessionId, session);

        return session;
    }

    public IVssBackupSession GetSession(Guid sessionId)
    {
        if (!_sessions.ContainsKey(sessionId))
            return null;
        return _sessions[sessionId];
    }

    public IVssBackupSession GetRequiredSession(Guid sessionId) =>
        GetSession(sessionId) ?? throw new InvalidOperationException($"No backup session {sessionId}");

    public async ValueTask RemoveSession(Guid sessionId)
    {
        await _sessions[sessionId].DisposeAsync();
        _sessions.Remove(sessionId);
    }
}
