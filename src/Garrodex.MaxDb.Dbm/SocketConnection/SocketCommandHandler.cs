using System.Text;
using Garrodex.MaxDb.Dbm.Exceptions;

namespace Garrodex.MaxDb.Dbm.SocketConnection;

/// <summary>
/// The end of the command chain: sends the command over the context's connection and reads the
/// reply. An OK reply gives the text after its first line; any other reply is an error reply.
/// </summary>
internal class SocketCommandHandler : IAsyncCommandWithContextHandler<DbmCommand>
{
    public async Task HandleCommandAsync(DbmCommand command, object context, CancellationToken cancellationToken)
    {
        var connection = new SocketContext(context).Connection
                         ?? throw new CommunicationException("No connection to the DBM server");
        var encoding = connection.CommunicationEncoding == 0 ? Encoding.Latin1 : Encoding.UTF8;
        var packet = connection.GetRequestPacket();
        int length;
        if (connection.AsciiCommunication)
        {
            length = packet.AddString(command.Command, 0);
        }
        else
        {
            var bytes = encoding.GetBytes(command.Command);
            packet.AddBytes(bytes, 0);
            length = bytes.Length;
        }

        // ALIGN8, as the compressed path sends it
        await connection.Request(packet, length + 8 - 1 & ~(8 - 1), cancellationToken).ConfigureAwait(false);
        var reply = await connection.Receive(cancellationToken).ConfigureAwait(false);

        if (!reply.GetString(0, Math.Min(2, reply.Size())).StartsWith("OK"))
        {
            command.Result.Exception = DbmExceptionFactory.Create(reply);
            throw command.Result.Exception;
        }

        var bytesOfReply = reply.GetBytes(0, reply.Size());
        var start = Array.IndexOf(bytesOfReply, (byte)'\n') + 1;
        if (start == 0)
            start = bytesOfReply.Length;
        command.Result.Binary = bytesOfReply[start..];
        command.Result.Text = encoding.GetString(command.Result.Binary);
    }
}
