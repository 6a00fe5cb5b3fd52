namespace Garrodex.MaxDb.Dbm.DataStructures;

/// <summary>
/// Reversed byte packer
/// </summary>
/// <remarks>Initializes a new instance of the <see cref="ReversedByteArrayData"/> class.</remarks> 
internal class ReversedByteArrayData(byte[] data) : ByteArrayData(data)
{
    /// <summary>
    /// Returns 2 byte integer at given offset from current base in little endian notation.
    /// That means the first byte is the least significant (eg. left to right)
    /// </summary>
    public override int GetTwoBytesInteger(int offset)
    {
        // The low byte comes first; e.g. bytes 0x34 0x12 give 0x12 * 256 + 0x34 = 4660. The value
        // is always in 0..65535.
        var b = Data[offset + PtrOffs];
        return Data[offset + PtrOffs + 1] * 256 + b;
    }

    /// <summary>
    /// Returns 4 byte integer at given offset from current base
    /// That means the first byte is the least significant (eg. left to right)
    /// </summary>
    public override int GetFourBytesInteger(int offset)
    {
        var data = Data;
        var i = 0;
        var s = offset + PtrOffs;

        // Walks from the highest byte down so each step shifts the total left by one byte; bytes
        // 01 00 00 00 give 1.
        for (var j = 3; j >= 0; j--)
        {
            var b = data[s + j];
            i = i * 256 + b;
        }

        return i;
    }

    /// <summary>
    /// adds 2 byte integer to memory in little endian notation
    /// That means the first byte is the least significant (eg. left to right)
    /// </summary>
    public override void AddTwoBytesInteger(int value, int offset)
    {
        // Only the low 16 bits are kept; the cast to byte drops anything above 255 in the high
        // byte.
        Data[offset + PtrOffs + 1] = (byte)(value / 256);
        Data[offset + PtrOffs] = (byte)(value % 256);
    }

    /// <summary>
    /// adds 4 byte integer to memory in little endian notation
    /// That means the first byte is the least significant (eg. left to right)
    /// </summary>
    public override void AddFourBytesInteger(int value, int offset)
    {
        // Converts the offset to an absolute index once, so the loop and the final byte share it.
        offset += PtrOffs;
        for (var i = 0; i < 3; i++)
        {
            Data[offset + i] = (byte)(value % 256);
            value /= 256;
        }

        // After three divisions the remaining value is the top byte; the cast keeps only its low 8
        // bits.
        Data[offset + 3] = (byte)value;
    }
}
