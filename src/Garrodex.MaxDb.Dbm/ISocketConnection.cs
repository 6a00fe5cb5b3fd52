/*
 * Describes a disposable connection that sends request packages and awaits replies asynchronously.
 * It also exposes its character encoding, compression and reply length settings.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm
{
    internal interface ISocketConnection : IConnection, IDisposable
    {
        Task Request(IByteArrayData package,
            int requestLength, CancellationToken cancellationToken);

        Task<IByteArrayData> Receive(CancellationToken cancellationToken);
        IByteArrayData GetRequestPacket();

        bool AsciiCommunication { get; }

        int CommunicationEncoding { get; }

        bool CompressionSupported { get; }
        string CompressionPrefix { get; }

        int ReplyLength { get; }
    }
}
