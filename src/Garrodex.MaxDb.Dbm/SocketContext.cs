namespace Garrodex.MaxDb.Dbm;

/// <summary>
/// The context a command travels with: the connection, taken from a connection or from another
/// SocketContext, and whether the reply may come compressed.
/// </summary>
internal class SocketContext
{
    public SocketContext(object context)
    {
        Connection = context as ISocketConnection ?? (context as SocketContext)?.Connection;
    }

    public ISocketConnection Connection { get; }

    public bool NoCompression { get; set; }
}
