using System.Security.Cryptography;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    /// <summary>
    /// Supplies the SHA-256 hash and HMAC for the shared SCRAM computation in ScrammBase.
    /// </summary>
    internal class ScramSHA256 : ScrammBase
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
