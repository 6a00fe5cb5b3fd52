using Garrodex.MaxDb.Dbm.SocketConnection;

namespace Garrodex.MaxDb.Dbm.DataStructures;

/// <summary>
/// Socket Packet
/// </summary>
internal class SocketPacket : ByteArrayData
{
    /// <summary>
    /// RTE Header
    /// </summary>
    public readonly ByteArrayData RteHeader;

    /// <summary>
    /// Initializes a new instance of the <see cref="SocketPacket"/> class.
    /// </summary>
    /// <param name="size">The size.</param>
    public SocketPacket(int size) : base(size + DbmSocketConnection.HeaderSize)
    {
        // The header view is taken at offset 0 before the base moves, so it keeps covering the
        // first 24 bytes.
        RteHeader = (ByteArrayData)GetPointer(0);
        // From here on, offset 0 is the first payload byte; callers must not write the header
        // through this object.
        MoveBase(DbmSocketConnection.HeaderSize);
    }
}
