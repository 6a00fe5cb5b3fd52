/*
 * Forwards every IByteArrayData read and write to the wrapped instance held in Mem and adds no
 * behaviour of its own. Most members are virtual, so a subclass can override single accessors,
 * such as integer or string reads, while the rest pass straight through. GetPointer, MoveBase and
 * Size are not virtual and always reach Mem directly. The protected constructor means instances
 * exist only through subclasses, and Raw hands back the wrapped object, bypassing any overrides.
 */
namespace Garrodex.MaxDb.Dbm.DataStructures;

/// <summary>
/// Wrapped byte array data.
/// </summary>
internal class WrappedByteArrayData : IByteArrayData
{
    /// <summary>
    /// The raw mem.
    /// </summary>
    protected readonly IByteArrayData Mem;

    /// <summary>
    /// Initializes a new instance of the <see cref="WrappedByteArrayData"/> class.
    /// </summary>
    /// <param name="rawMem">Raw mem.</param>
    protected WrappedByteArrayData(IByteArrayData rawMem)
    {
        // rawMem is stored without a null check, so a null value only fails when a member is first
        // called.
        Mem = rawMem;
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetBytes(int,int)"/>
    public virtual byte[] GetBytes(int offset, int len)
    {
        // Offsets and lengths pass through unchanged, so any range checking is done by Mem.
        return Mem.GetBytes(offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetByte(int)"/>
    public virtual byte GetByte(int offset)
    {
        return Mem.GetByte(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetOneByteInteger(int)"/>
    public virtual int GetOneByteInteger(int offset)
    {
        return Mem.GetOneByteInteger(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetTwoBytesInteger"/>
    public virtual int GetTwoBytesInteger(int offset)
    {
        // The wrapper does not choose byte order: multi-byte integers come back exactly as Mem
        // decodes them unless a subclass overrides these virtual members.
        return Mem.GetTwoBytesInteger(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetFourBytesInteger(int)"/>
    public virtual int GetFourBytesInteger(int offset)
    {
        return Mem.GetFourBytesInteger(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetLong(int)"/>
    public virtual long GetLong(int offset)
    {
        return Mem.GetLong(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetPointer(int)"/>
    public IByteArrayData GetPointer(int offset)
    {
        // Returns Mem's pointer object rather than a new wrapper, so a subclass's overrides do not
        // apply to reads made through it.
        return Mem.GetPointer(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetString(int,int)"/>
    public virtual string GetString(int offset, int len)
    {
        return Mem.GetString(offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetString(int,int,int)"/>
    public virtual string GetString(int offset, int length, int encoding)
    {
        return Mem.GetString(offset, length, encoding);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetStrippedBytes(int,int)"/>
    public virtual byte[] GetStrippedBytes(int offset, int len)
    {
        return Mem.GetStrippedBytes(offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetStrippedUnicodeString(int,int)"/>
    public virtual string GetStrippedUnicodeString(int offset, int len)
    {
        return Mem.GetStrippedUnicodeString(offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetStrippedString(int,int)"/>
    public virtual string GetStrippedString(int offset, int len)
    {
        return Mem.GetStrippedString(offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetBigUnicodeChar(int)"/>
    public virtual char GetBigUnicodeChar(int offset)
    {
        return Mem.GetBigUnicodeChar(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetBigUnicode(int,int)"/>
    public virtual char[] GetBigUnicode(int offset, int lenInBytes)
    {
        return Mem.GetBigUnicode(offset, lenInBytes);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.MoveBase(int)"/>
    public void MoveBase(int offset)
    {
        // Moves the base of the wrapped Mem itself, so the shift is seen by every later call here
        // and by any code holding Raw.
        Mem.MoveBase(offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddBytes(byte[],int)"/>
    public virtual void AddBytes(byte[] value, int offset)
    {
        Mem.AddBytes(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddBytes(byte[],int,int)"/>
    public virtual void AddBytes(byte[] value, int offset, int len)
    {
        Mem.AddBytes(value, offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddStringBytes(byte[],int,int)"/>
    public virtual void AddStringBytes(byte[] value, int offset, int len)
    {
        Mem.AddStringBytes(value, offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddUnicodeBytes(byte[],int,int)"/>
    public virtual void AddUnicodeBytes(byte[] value, int offset, int len)
    {
        Mem.AddUnicodeBytes(value, offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddBigUnicode(char[],int,int)"/>
    public virtual void AddBigUnicode(char[] value, int offsetInBytes, int lenInBytes)
    {
        Mem.AddBigUnicode(value, offsetInBytes, lenInBytes);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddOneByteInteger(int,int)"/>
    public virtual void AddOneByteInteger(int value, int offset)
    {
        Mem.AddOneByteInteger(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddTwoBytesInteger(int,int)"/>
    public virtual void AddTwoBytesInteger(int value, int offset)
    {
        Mem.AddTwoBytesInteger(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddFourBytesInteger(int,int)"/>
    public virtual void AddFourBytesInteger(int value, int offset)
    {
        Mem.AddFourBytesInteger(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddLong(long,int)"/>
    public virtual void AddLong(long value, int offset)
    {
        Mem.AddLong(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddString(string,int)"/>
    public virtual int AddString(string value, int offset)
    {
        // Whatever int Mem returns is passed back unchanged.
        return Mem.AddString(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddString(string,int,int)"/>
    public virtual int AddString(string value, int offset, int len)
    {
        return Mem.AddString(value, offset, len);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.Size()"/>
    public int Size()
    {
        // Reports Mem's size; this member cannot be overridden.
        return Mem.Size();
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.AddStringAndThrowException(string,int)"/>
    public virtual int AddStringAndThrowException(string value, int offset)
    {
        // Mem alone decides whether an exception is raised; its return value is passed through
        // unchanged.
        return Mem.AddStringAndThrowException(value, offset);
    }

    /// <see cref="Garrodex.MaxDb.Dbm.IByteArrayData.GetBytes(byte[],int,int)"/>
    public virtual void GetBytes(byte[] buf, int offset, int len)
    {
        // Unlike the other GetBytes overload, this one fills the caller's buf instead of returning
        // a new array.
        Mem.GetBytes(buf, offset, len);
    }

    /// <summary>
    /// Raws the mem.
    /// </summary>
    /// <value>The raw memory.</value>
    public IByteArrayData Raw => Mem;
}
