namespace Garrodex.MaxDb.Dbm.DataStructures;

/// <summary>
/// A record of fields: a two-byte field count (high byte first), then each field as a length byte
/// and its bytes. NextField steps to the next field; it returns false past the last counted field
/// or where the bytes left cannot hold the next field.
/// </summary>
internal class DataRecordRow : WrappedByteArrayData
{
    private readonly int _fieldCount;
    private int _fieldsRead;
    private int _nextPos = 2;
    private int _currentOffset = -1;
    private int _currentFieldLen;

    public DataRecordRow(IByteArrayData rawMem) : base(rawMem)
    {
        _fieldCount = rawMem.Size() >= 2 ? rawMem.GetTwoBytesInteger(0) : 0;
    }

    public bool NextField()
    {
        if (_fieldsRead >= _fieldCount || _nextPos >= Size())
        {
            return false;
        }

        var len = GetOneByteInteger(_nextPos);
        if (_nextPos + 1 + len > Size())
        {
            return false;
        }

        _currentOffset = _nextPos + 1;
        _currentFieldLen = len;
        _nextPos += 1 + len;
        _fieldsRead++;
        return true;
    }

    public int GetCurrentOffset() => _currentOffset;

    public int GetCurrentFieldLen() => _currentFieldLen;
}
