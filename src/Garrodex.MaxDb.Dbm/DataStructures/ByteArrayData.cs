using System.Text;

namespace Garrodex.MaxDb.Dbm.DataStructures;

/// <summary>
/// Byte array with a movable base: every offset counts from the base. Integers are written high
/// byte first; strings are one byte per character (Latin-1), blank padded.
/// </summary>
internal class ByteArrayData : IByteArrayData
{
    public ByteArrayData(int size) : this(new byte[size], 0)
    {
    }

    public ByteArrayData(byte[] data) : this(data, 0)
    {
    }

    protected ByteArrayData(byte[] data, int ptrOffs)
    {
        Data = data;
        PtrOffs = ptrOffs;
    }

    /// <summary>
    /// The whole underlying array, shared with every pointer taken from it.
    /// </summary>
    public byte[] Data { get; }

    public int PtrOffs { get; private set; }

    public byte[] GetBytes(int offset, int length)
    {
        var result = new byte[length];
        Buffer.BlockCopy(Data, PtrOffs + offset, result, 0, length);
        return result;
    }

    public void GetBytes(byte[] bytes, int offset, int length)
    {
        Buffer.BlockCopy(Data, PtrOffs + offset, bytes, 0, length);
    }

    public byte GetByte(int offset) => Data[PtrOffs + offset];

    public int GetOneByteInteger(int offset) => Data[PtrOffs + offset];

    public virtual int GetTwoBytesInteger(int offset)
    {
        return Data[PtrOffs + offset] * 256 + Data[PtrOffs + offset + 1];
    }

    public virtual int GetFourBytesInteger(int offset)
    {
        var i = 0;
        for (var j = 0; j < 4; j++)
        {
            i = i << 8 | Data[PtrOffs + offset + j];
        }

        return i;
    }

    public long GetLong(int offset)
    {
        long l = 0;
        for (var j = 0; j < 8; j++)
        {
            l = l << 8 | Data[PtrOffs + offset + j];
        }

        return l;
    }

    /// <summary>
    /// A view on the same bytes whose base lies offset bytes past this one's.
    /// </summary>
    public IByteArrayData GetPointer(int offset) => new ByteArrayData(Data, PtrOffs + offset);

    public string GetString(int offset, int length) => Encoding.Latin1.GetString(Data, PtrOffs + offset, length);

    /// <summary>
    /// Encoding 0 is Latin-1, any other value UTF-8.
    /// </summary>
    public string GetString(int offset, int length, int encoding)
    {
        return (encoding == 0 ? Encoding.Latin1 : Encoding.UTF8).GetString(Data, PtrOffs + offset, length);
    }

    /// <summary>
    /// The bytes without their trailing blanks and zero bytes.
    /// </summary>
    public byte[] GetStrippedBytes(int offset, int length)
    {
        while (length > 0 && Data[PtrOffs + offset + length - 1] is 0 or (byte)' ')
        {
            length--;
        }

        return GetBytes(offset, length);
    }

    public string GetStrippedString(int offset, int length) => Encoding.Latin1.GetString(GetStrippedBytes(offset, length));

    public string GetStrippedUnicodeString(int offset, int length)
    {
        return new string(GetBigUnicode(offset, length)).TrimEnd(' ', '\0');
    }

    public char GetBigUnicodeChar(int offset) => (char)GetBigTwoBytes(offset);

    public char[] GetBigUnicode(int offset, int length)
    {
        var chars = new char[length / 2];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = (char)GetBigTwoBytes(offset + 2 * i);
        }

        return chars;
    }

    public void MoveBase(int offset)
    {
        PtrOffs += offset;
    }

    public void AddBytes(byte[] value, int offset)
    {
        Buffer.BlockCopy(value, 0, Data, PtrOffs + offset, value.Length);
    }

    public void AddBytes(byte[] value, int offset, int length)
    {
        Buffer.BlockCopy(value, 0, Data, PtrOffs + offset, length);
    }

    /// <summary>
    /// Copies the bytes and pads them with blanks up to length.
    /// </summary>
    public void AddStringBytes(byte[] value, int offset, int length)
    {
        var n = Math.Min(value.Length, length);
        Buffer.BlockCopy(value, 0, Data, PtrOffs + offset, n);
        Array.Fill(Data, (byte)' ', PtrOffs + offset + n, length - n);
    }

    /// <summary>
    /// Copies two-byte Unicode bytes and pads them with Unicode blanks (0x00 0x20) up to length.
    /// </summary>
    public void AddUnicodeBytes(byte[] value, int offset, int length)
    {
        var n = Math.Min(value.Length, length);
        Buffer.BlockCopy(value, 0, Data, PtrOffs + offset, n);
        for (var i = n; i + 1 < length; i += 2)
        {
            Data[PtrOffs + offset + i] = 0;
            Data[PtrOffs + offset + i + 1] = (byte)' ';
        }
    }

    public void AddBigUnicode(char[] value, int offset, int length)
    {
        for (var i = 0; i < length / 2; i++)
        {
            Data[PtrOffs + offset + 2 * i] = (byte)(value[i] >> 8);
            Data[PtrOffs + offset + 2 * i + 1] = (byte)value[i];
        }
    }

    public void AddOneByteInteger(int value, int offset)
    {
        Data[PtrOffs + offset] = (byte)value;
    }

    public virtual void AddTwoBytesInteger(int value, int offset)
    {
        Data[PtrOffs + offset] = (byte)(value >> 8);
        Data[PtrOffs + offset + 1] = (byte)value;
    }

    public virtual void AddFourBytesInteger(int value, int offset)
    {
        for (var j = 3; j >= 0; j--)
        {
            Data[PtrOffs + offset + j] = (byte)value;
            value >>= 8;
        }
    }

    public void AddLong(long value, int offset)
    {
        for (var j = 7; j >= 0; j--)
        {
            Data[PtrOffs + offset + j] = (byte)value;
            value >>= 8;
        }
    }

    /// <summary>
    /// Writes the string one byte per character and returns the number of bytes written.
    /// </summary>
    public int AddString(string value, int offset)
    {
        return Encoding.Latin1.GetBytes(value, 0, value.Length, Data, PtrOffs + offset);
    }

    /// <summary>
    /// Writes the string cut or blank padded to length bytes; returns length.
    /// </summary>
    public int AddString(string value, int offset, int length)
    {
        AddStringBytes(Encoding.Latin1.GetBytes(value), offset, length);
        return length;
    }

    public int Size() => Data.Length - PtrOffs;

    /// <summary>
    /// As AddString, but refuses a string holding characters that one byte cannot carry.
    /// </summary>
    public int AddStringAndThrowException(string value, int offset)
    {
        if (value.Any(c => c > 0xFF))
        {
            throw new ArgumentException("String contains characters outside Latin-1: " + value);
        }

        return AddString(value, offset);
    }

    private int GetBigTwoBytes(int offset) => Data[PtrOffs + offset] * 256 + Data[PtrOffs + offset + 1];
}
