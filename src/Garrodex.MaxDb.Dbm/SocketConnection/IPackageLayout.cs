/*
 * Exposes fixed size limits for packets, segments, command data and replies.
 */
namespace Garrodex.MaxDb.Dbm.SocketConnection
{
    internal interface IPackageLayout
    {
        int MaxCmdDataLength { get; }
        int MaxDataLength { get; }
        int MaxSegmentSize { get; }
        int MinReplySize { get; }
        int PacketSize { get; }
    }
}
