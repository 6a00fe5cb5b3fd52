/*
 * Implements SCRAMSHA256 on top of the SCRAMMD5 flow, which supplies the client challenge, initial
 * data and the null-password check. The server challenge record lists one or more salts with the
 * server challenge last. For each salt a SHA-256 proof is computed via ScramSHA256, and the proofs
 * are packed into one reply. The class keeps its own salt list, separate from the V1 class.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Garrodex.MaxDb.Dbm.DataStructures;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    internal class ScramSha256Authentication : ScramMd5Authentication
    {
        /// <summary>
        /// Appended to by each parse and never cleared.
        /// </summary>
        private readonly List<byte[]> _salt = new List<byte[]>();

        protected override byte[] GetClientProof(string pass, bool isUnicode)
        {
            try
            {
                // The password is always UTF-8, and isUnicode is ignored.
                var passwordBytes = Encoding.UTF8.GetBytes(pass);

                // Byte 0 is 0, byte 1 is the salt count, then 33-byte slots each holding a length
                // byte of 32 and 32 proof bytes. For one salt the reply is 35 bytes, with the
                // proof at offset 3.
                var outBytes = new byte[2 + (33 * _salt.Count)];
                var sha256 = new ScramSHA256();

                outBytes[0] = 0;
                outBytes[1] = (byte)_salt.Count;

                for (var i = 0; i < _salt.Count; i++)
                {
                    var clientProof = sha256.GetClientProof(_salt[i], passwordBytes, GetClientChallenge(), ServerChallenge);

                    outBytes[2 + i * 33] = 32;

                    Buffer.BlockCopy(clientProof, 0, outBytes, 2 + (i + 1) + (i * 32), clientProof.Length);
                }

                return outBytes;

            }
            catch (Exception e)
            {
                throw new AuthenticationException("Authentication failed, wrong format of server challenge [" +
                                                  e.Message + "]", e);
            }
        }
        /// <summary>
        /// Needs at least two fields. All fields but the last become salts, and the last becomes
        /// ServerChallenge.
        /// </summary>
        public override void ParseServerChallenge(byte[] vData)
        {

            var vr = new DataRecordRow(new ByteArrayData(vData));

            if (!vr.NextField())
                throw new AuthenticationException(
                    "Authentication failed, wrong format of server challenge [" + vData.HexToString() + "]");

            var vdata1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

            _salt.Add(vdata1);

            if (!vr.NextField())
                throw new AuthenticationException(
                    "Authentication failed, wrong format of server challenge [" + vData.HexToString() + "]");


            while (true)
            {

                vdata1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

                if (!vr.NextField())
                {
                    ServerChallenge = vdata1;
                    return;
                }

                _salt.Add(vdata1);
            }
        }

        public override int GetMaxPasswordLength()
        {
            return -1;
        }

        public override string MethodName => "SCRAMSHA256";

        /// <summary>
        /// Parses the current field of vData as a nested record, using the same
        /// salts-then-challenge rule, and returns null.
        /// </summary>
        public override byte[] Evaluate(DataRecordRow vData)
        {
            var vr = new DataRecordRow(new ByteArrayData(
                vData.Raw.GetBytes(vData.GetCurrentOffset(), vData.GetCurrentFieldLen())));

            if (!vr.NextField())
            {
                throw new AuthenticationException("Authentication failed, wrong format of server challenge [" +
                                                  vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
            }

            var vdata1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

            _salt.Add(vdata1);

            if (!vr.NextField())
            {
                throw new AuthenticationException("Authentication failed, wrong format of server challenge [" +
                                                  vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
            }


            while (true)
            {
                vdata1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

                if (!vr.NextField())
                {
                    ServerChallenge = vdata1;

                    return null;
                }

                _salt.Add(vdata1);
            }
        }
    }
}
