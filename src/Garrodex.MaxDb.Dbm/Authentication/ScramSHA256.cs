using System.Security.Cryptography;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    /// <summary>
    /// Supplies the SHA-256 hash and HMAC for the shared SCRAM computation in ScramBase.
    /// </summary>
    internal class ScramSHA256 : ScramBase
    {
        protected override HashAlgorithm CreateHashAlgorithm()
        {
            return SHA256.Create();
        }

        protected override HMAC CreateHMAC(byte[] key)
        {
            return new HMACSHA256(key);
        }
    }
}
