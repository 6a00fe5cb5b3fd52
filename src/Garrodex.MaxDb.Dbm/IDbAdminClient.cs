namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// A client of one DBM server and database: connects, runs commands (USER_LOGON logs on),
/// closes. A command's reply is in its Result; an error reply throws a DbmException.
/// </summary>
public interface IDbAdminClient : IDisposable
{
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken cancellationToken);

    Task ExecuteAsync(DbmCommand command, CancellationToken cancellationToken);

    void Close();
}
