/*
 * Implements the SCRAMMD5 exchange. The client sends a 64-byte random client challenge as its
 * initial data. It then reads a salt and a server challenge from the server's reply, through
 * Evaluate or ParseServerChallenge. Finally it sends a proof computed by ScramMD5 from the
 * password, salt and both challenges. The fields _salt1, ServerChallenge and _clientChallenge
 * carry state between these steps, so a proof needs GetInitialData first, then a parse of the
 * reply, then GetFinalData. The subclasses replace parsing and proof building but reuse the cached
 * client challenge and ServerChallenge.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Garrodex.MaxDb.Dbm.DataStructures;

namespace Garrodex.MaxDb.Dbm.Authentication
{
    internal class ScramMd5Authentication : AbstractAuthenticationMethod
    {
        private byte[] _salt1;
        protected byte[] ServerChallenge;
        private byte[] _clientChallenge;
        private int _maxPasswordLength;

        /// <summary>
        /// Creates the challenge once and caches it, so the proof in GetClientProof uses the same
        /// bytes that GetInitialData sent. Filling it is tried up to 10 times, and after that an
        /// AuthenticationException wraps the last error.
        /// </summary>
        public byte[] GetClientChallenge()
        {
            if (_clientChallenge != null)
                return _clientChallenge;

            _clientChallenge = new byte[64];

            var attemptsLeft = 10;
            while (true)
            {
                try
                {
                    using (var rndGen = RandomNumberGenerator.Create())
                    {
                        rndGen.GetBytes(_clientChallenge ??
                                        throw new AuthenticationException("Wrong client challenge (null)"));
                    }
                    return _clientChallenge;
                }
                catch (Exception e)
                {
                    // Clears the cache so that a later call never returns a buffer whose filling
                    // failed.
                    _clientChallenge = null;
                    attemptsLeft--;
                    if (attemptsLeft <= 0)
                    {
                        throw new AuthenticationException(
                            "Error getting secure random bytes [" + e.Message + "].", e);
                    }
                }
            }
        }
        /// <summary>
        /// Non-Unicode passwords use Encoding.Default. Unicode passwords are written by
        /// AddBigUnicode into a buffer two bytes per character, so "ab" yields 4 bytes.
        /// </summary>
        private static byte[] PreprocessPassword(string pwd, bool isUnicode)
        {
            if (!isUnicode)
                return Encoding.Default.GetBytes(pwd);

            var passwordBytes = new ByteArrayData(pwd.Length * 2);

            passwordBytes.AddBigUnicode(pwd.ToCharArray(), 0, pwd.Length*2);

            return passwordBytes.GetBytes(0, passwordBytes.Size());
        }
        /// <summary>
        /// Requires _salt1 and ServerChallenge to be set by a parse first. Any failure, including
        /// encoding or hashing errors, is rethrown as an AuthenticationException that keeps the
        /// cause.
        /// </summary>
        protected virtual byte[] GetClientProof(string pass, bool isUnicode)
        {
            try
            {
                var passwordBytes = PreprocessPassword(pass, isUnicode);

                var md5 = new ScramMD5();
                return md5.GetClientProof(_salt1, passwordBytes, GetClientChallenge(), ServerChallenge);
            }
            catch (Exception e)
            {
                throw new AuthenticationException(
                    "Connect failed, wrong format of server challenge [" + e.Message + "]", e);
            }
        }
        /// <summary>
        /// Expects a record whose first field is the salt and second the server challenge. If
        /// either field is missing, it throws with the whole input as hex.
        /// </summary>
        public virtual void ParseServerChallenge(byte[] vData)
        {
            var vr = new DataRecordRow(new ByteArrayData(vData));

            if (!vr.NextField())
                throw new AuthenticationException(
                    "Connect failed, wrong format of server challenge [" + vData.HexToString() + "]");

            _salt1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

            if (!vr.NextField())
                throw new AuthenticationException(
                    "Connect failed, wrong format of server challenge [" + vData.HexToString() + "]");

            ServerChallenge = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());
        }

        /// <summary>
        /// Stays 0 unless Evaluate has read a maxpasswordlen option.
        /// </summary>
        public virtual int GetMaxPasswordLength()
        {
            return _maxPasswordLength;
        }

        public override string MethodName => "SCRAMMD5";

        public override byte[] GetInitialData()
        {
            return GetClientChallenge();
        }

        /// <summary>
        /// Reads the current field of vData in one of two forms, and always returns null, so this
        /// step sends nothing back.
        /// </summary>
        public override byte[] Evaluate(DataRecordRow vData)
        {
            // A 40-byte field is split by position: the first 8 bytes become the salt and the
            // remaining 32 the server challenge.
            if (vData.GetCurrentFieldLen() == 40)
            {
                    _salt1 = vData.Raw.GetBytes(vData.GetCurrentOffset(), 8);
                    ServerChallenge = vData.Raw.GetBytes(vData.GetCurrentOffset() + 8, vData.GetCurrentFieldLen() - 8);

            }
            else
            {
                // Any other length means the field is itself a record holding the salt and server
                // challenge as two fields.
                var vr = new DataRecordRow(new ByteArrayData(
                    vData.Raw.GetBytes(vData.GetCurrentOffset(), vData.GetCurrentFieldLen())));

                if (!vr.NextField())
                {
                    throw new AuthenticationException(
                        "Authentication failed, wrong format of server challenge [" +
                        vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
                }

                _salt1 = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

                if (!vr.NextField())
                {
                    throw new AuthenticationException(
                        "Authentication failed, wrong format of server challenge [" +
                        vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
                }

                ServerChallenge = vr.Raw.GetBytes(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());

                // An optional next outer field carries options. Without it, parsing ends here.
                if (!vData.NextField())
                    return null;

                vr = new DataRecordRow(new ByteArrayData(
                    vData.Raw.GetBytes(vData.GetCurrentOffset(), vData.GetCurrentFieldLen())));

                if (!vr.NextField())
                {
                    throw new AuthenticationException(
                        "Authentication failed, wrong format of server challenge [" +
                        vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
                }

                // Options come as name/value field pairs. Only maxpasswordlen is parsed, as an
                // integer, and the value of any other name is skipped. A name with no value after
                // it, or a value that is not a number, throws.
                do
                {
                    var option = vr.Raw.GetString(vr.GetCurrentOffset(), vr.GetCurrentFieldLen());
                    if (option == "maxpasswordlen")
                    {
                        if (!vr.NextField())
                        {
                            throw new AuthenticationException(
                                "Authentication failed, wrong format of server challenge [" +
                                vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
                        }

                        try
                        {
                            _maxPasswordLength = Convert.ToInt32(
                                vr.Raw.GetString(vr.GetCurrentOffset(), vr.GetCurrentFieldLen()));
                        }
                        catch (Exception e)
                        {
                            throw new AuthenticationException(
                                "Authentication failed, wrong format of server challenge [" +
                                vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]", e);
                        }
                    }
                    else
                    {
                        if (!vr.NextField())
                        {
                            throw new AuthenticationException(
                                "Authentication failed, wrong format of server challenge [" +
                                vData.Raw.GetBytes(0, vData.Size()).HexToString() + "]");
                        }
                    }

                } while (vr.NextField());
            }

            return null;
        }

        /// <summary>
        /// A null password throws before any proof is computed.
        /// </summary>
        public override byte[] GetFinalData(string pass, bool isUnicode)
        {
            return pass != null
                ? GetClientProof(pass, isUnicode)
                : throw new AuthenticationException("No password given.");
        }
    }
}
