/*
 * Mirrors the fixed header of a CNG RSA key blob; the cb fields give the byte lengths of the parts
 * that follow it.
 */
using Microsoft.Win32.SafeHandles;

namespace MaxDbVss.Common.Encryption
{
    internal static partial class Bcrypt
    {
        public struct BCryptRsaKeyBlob
        {
            public uint Magic;
            public int BitLength;
            public int cbPublicExp;
            public int cbModulus;
            public int cbPrime1;
            public int cbPrime2;
        }
    }
}
