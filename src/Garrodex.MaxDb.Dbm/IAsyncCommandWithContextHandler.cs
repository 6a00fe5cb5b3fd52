namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// One link of the command chain; the context carries the connection (SocketContext).
/// </summary>
public interface IAsyncCommandWithContextHandler<T>
{
    Task HandleCommandAsync(T command, object context, CancellationToken cancellationToken);
}
