/*
 * Describes a byte buffer read and written at explicit offsets. It covers raw bytes, integers of
 * one, two, four and eight bytes, strings and big-Unicode characters. The authentication classes
 * use it to wrap server replies for DataRecordRow and to build Unicode password bytes.
 */
namespace Garrodex.MaxDb.Dbm
{
    internal interface IByteArrayData
    {
        byte[] GetBytes(int offset, int length);
        void GetBytes(byte[] bytes, int offset, int length);
        byte GetByte(int offset);
        int GetOneByteInteger(int offset);
        int GetTwoBytesInteger(int offset);
        int GetFourBytesInteger(int offset);
        IByteArrayData GetPointer(int offset);
        string GetString(int offset, int length);
        string GetString(int offset, int length, int encoding);
        byte[] GetStrippedBytes(int offset, int length);
        string GetStrippedString(int offset, int length);
        string GetStrippedUnicodeString(int offset, int length);
        char GetBigUnicodeChar(int offset);
        char[] GetBigUnicode(int offset, int length);
        void MoveBase(int offset);
        void AddBytes(byte[] value, int offset);
        void AddBytes(byte[] value, int offset, int length);
        void AddStringBytes(byte[] value, int offset, int length);
        void AddUnicodeBytes(byte[] value, int offset, int length);
        /// <summary>
        /// PreprocessPassword calls this with offset 0 and a length of twice the password's
        /// character count.
        /// </summary>
        void AddBigUnicode(char[] value, int offset, int length);
        void AddOneByteInteger(int value, int offset);
        void AddTwoBytesInteger(int value, int offset);
        void AddFourBytesInteger(int value, int offset);
        int AddString(string value, int offset);
        int AddString(string value, int offset, int length);
        /// <summary>
        /// The authentication classes pass this as the length from offset 0 to dump the whole
        /// buffer as hex in error messages.
        /// </summary>
        int Size();
        long GetLong(int offset);
        void AddLong(long value, int offset);
        int AddStringAndThrowException(string value, int offset);
    }
}
