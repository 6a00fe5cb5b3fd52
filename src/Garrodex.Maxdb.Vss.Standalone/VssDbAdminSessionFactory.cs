/*
 * Supplies database admin sessions for the standalone writer. The constructor builds a
 * DbmSessionManager and passes it this factory. Both GetSessionAsync overloads go through
 * VerifySession to that manager. CreateSession builds each DbAdminSession from the configured
 * database name and writer credentials. After ReleaseSessionManager disposes and clears the
 * manager, Enabled is false and every session request throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Logging;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Sessions;
using Garrodex.MaxDb.Vss;

internal sealed class VssDbAdminSessionFactory : BackupSettings, IDbAdminSessionFactory<DbAdminSession>
{
    private const string ServerNode = "";

    private readonly IWriterConfigurationService _configurationService;
    private IDbmSessionProvider _sessionProvider;
    private readonly ILog _log;

    // ReSharper disable once SuggestBaseTypeForParameter
    public VssDbAdminSessionFactory(ILogManager logManager, IWriterConfigurationService configurationService)
    {
        _log = logManager.GetLogger(typeof(VssDbAdminSessionFactory));
        _configurationService = configurationService;
        _sessionProvider = new DbmSessionManager<DbAdminSession>(this);
    }

    private IDbmSessionProvider VerifySession()
    {
        // This throws when the manager has been released or no writer credentials are configured,
        // so a caller never gets a null provider.
        if (!Enabled)
            throw new NotSupportedException(
                "StandaloneDbAdminSessionFactory not supported in online mode, use OnlineDbAdminSessionFactory");

        return _sessionProvider;
    }

    public void ReleaseSessionManager()
    {
        (_sessionProvider as IDisposable)?.Dispose();
        // Clearing the field makes Enabled false, so later calls fail in VerifySession instead of
        // reaching a disposed manager.
        _sessionProvider = null;
    }

    public Task<IDbAdminSession> GetSessionAsync()
    {
        return VerifySession().GetSessionAsync();
    }

    public Task<IDbAdminSession> GetSessionAsync(CancellationToken cancellationToken)
    {
        return VerifySession().GetSessionAsync(cancellationToken);
    }

    public bool Enabled => _sessionProvider != null && _configurationService.WriterCredentials != null;

    public DbAdminSession CreateSession()
    {
        // The username and password come from WriterCredentials, which Enabled requires to be
        // non-null.
        return new DbAdminSession(SocketDbAdminClientFactory.CreateDbConnection(ServerNode,
                _configurationService.DatabaseName), _configurationService.WriterCredentials.Username,
            _configurationService.WriterCredentials.Password);
    }
}
