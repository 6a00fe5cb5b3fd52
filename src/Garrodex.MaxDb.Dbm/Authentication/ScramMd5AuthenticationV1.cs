/*
 * Implements SCRAMMD5V1, where the server challenge record holds one or more salts followed by the
 * server challenge as the last field. One MD5 client proof is computed per salt, and all are
 * packed into a single reply. The password is always UTF-8 encoded, whatever isUnicode says. The
 * client challenge and GetFinalData's null check come from the base class.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Garrodex.MaxDb.Dbm.DataStructures;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    internal class ScramMd5AuthenticationV1 : ScramMd5Authentication
    {
        /// <summary>
        /// Every parse appends to this list and nothing clears it, so parsing twice on one instance
        /// doubles the salts.
        /// </summary>
        private readonly List<byte[]> _salt = new List<byte[]>();

        private static byte[] PreprocessPassword(string pwd)
        {
            try
            {
                return Encoding.GetEncoding("UTF-8").GetBytes(pwd);
            }
            catch (Exception e)
            {
                throw new AuthenticationException("Authentication failed, wrong format of server challenge", e);
            }
        }
        /// <summary>
        /// Layout: byte 0 is 0, byte 1 is the salt count, then one 17-byte slot per salt, each a
        /// length byte of 16 followed by 16 proof bytes. For 2 salts the reply is 36 bytes, with
        /// length bytes at offsets 2 and 19 and proofs at 3 and 20.
        /// </summary>
        protected override byte[] GetClientProof(string pass, bool isUnicode)
        {
            try
            {
                var passwordBytes = PreprocessPassword(pass);

                var outBytes = new byte[2 + (17 * _salt.Count)];
                var md5 = new ScramMD5();

                outBytes[0] = 0;
                outBytes[1] = (byte)_salt.Count;

                for (var i = 0; i < _salt.Count; i++)
                {
                    var clientProof = md5.GetClientProof(_salt[i], passwordBytes, GetClientChallenge(), ServerChallenge);

                    outBytes[2 + i * 17] = 16;

                    Buffer.BlockCopy(clientProof, 0, outBytes, 2 + (i + 1) + (i * 16), clientProof.Length);
                }

                return outBytes;

            }
            catch (Exception e)
            {
                throw new AuthenticationException("Authentication failed, wrong format of server challenge", e);
            }
        }
        /// <summary>
        /// Needs at least two fields. Every field except the last is added as a salt, and the last
        /// becomes ServerChallenge: for fields A, B, C, the salts are A and B and the challenge is
        /// C.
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

        /// <summary>
        /// Returns -1, since this variant reads no maxpasswordlen option.
        /// </summary>
        public override int GetMaxPasswordLength()
        {
            return -1;
        }

        public override string MethodName => "SCRAMMD5V1";

        /// <summary>
        /// Same field rule as ParseServerChallenge, applied to the current field of vData read as a
        /// nested record. Unlike the base class, there is no 40-byte form and no option list. It
        /// returns null.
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
