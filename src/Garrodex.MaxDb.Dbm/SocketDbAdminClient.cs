using Garrodex.MaxDb.Dbm.Authentication;
using Garrodex.MaxDb.Dbm.Compression;
using Garrodex.MaxDb.Dbm.SocketConnection;

namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// The DBM client over a socket connection. Commands pass the authentication decorator, then the
/// compression decorator, then the plain socket handler.
/// </summary>
internal sealed class SocketDbAdminClient : IDbAdminClient
{
    private readonly DbmSocketConnection _connection;
    private readonly IAsyncCommandWithContextHandler<DbmCommand> _handler;

    public SocketDbAdminClient(DbAdminClientSettings settings)
    {
        _connection = new DbmSocketConnection(settings);
        _handler = new DbmCommandAuthenticationDecorator(
            new CompressionCommandDecorator(new SocketCommandHandler()),
            new StackedAuthenticationHandler(new FallbackAuthenticationStack(new DefaultAuthenticationHandler())));
    }

    public bool IsConnected => _connection.IsConnected;

    public Task ConnectAsync(CancellationToken cancellationToken) => _connection.ConnectAsync(cancellationToken);

    public Task ExecuteAsync(DbmCommand command, CancellationToken cancellationToken)
    {
        return _handler.HandleCommandAsync(command, new SocketContext(_connection), cancellationToken);
    }

    public void Close() => _connection.Close();

    public void Dispose() => _connection.Dispose();
}
