/*
 * Reads a dbm command result that arrives in parts. Each reply carries a text header of four
 * newline-terminated lines: part id, payload length, a treatment value and a last-part flag.
 * EvalReply checks the length against the header and keeps the payload. When ReadAsync runs out of
 * payload before the last part, it calls NextPart, which sends dbm_execute_next with the id and
 * parses the reply the same way. Errors while fetching are stored and replaced by an IOException;
 * ThrowLastException rethrows the stored error.
 */
namespace Garrodex.MaxDb.Dbm.Compression
{
    using Garrodex.MaxDb.Dbm;
    using Garrodex.MaxDb.Dbm.Exceptions;
    using System;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal class SplitCommandResultInputStream
    {
        private readonly ISocketConnection _connection;

        /// <summary>
        /// Payload of the current part; _currentpos is the index of the next unread byte in it.
        /// </summary>
        private byte[] _currentbuffer;

        private int _currentpos;

        private string _id;

        /// <summary>
        /// True only when the header flag is exactly "1", meaning no further part follows.
        /// </summary>
        private bool _lastbuffer;

        private DbmException _lastDbmException;

        private RteException _lastRteException;

        private string _treatment;

        public SplitCommandResultInputStream(ISocketConnection connection, IByteArrayData reply, int dataStart)
        {
            _connection = connection;

            EvalReply(reply, dataStart);
        }

        private void EvalReply(IByteArrayData reply, int dataStart)
        {
            // Only the first 320 characters, or fewer for a shorter reply, are searched for the
            // header.
            var replyString = reply.GetString(dataStart, Math.Min(320, reply.Size() - dataStart));

            var l = replyString.IndexOf('\n');
            if (l == -1)
            {
                throw new DbmException(40559, "ERR_COMMAND", "Invalid header for compressed result");
            }

            // For the header "A1\n5\nX\n1\n" the lines give id "A1", length 5, treatment "X" and
            // last part; each line is trimmed.
            _id = replyString.Substring(0, l).Trim();

            var pos = l + 1;
            l = replyString.IndexOf('\n', pos);
            if (l == -1)
            {
                throw new DbmException(40559, "ERR_COMMAND", "Invalid header for compressed result");
            }

            int replylen;
            try
            {
                // A length line that is not a number is reported as ERR_COMMAND 40559.
                replylen = Convert.ToInt32(replyString.Substring(pos, l - pos).Trim());
            }
            catch (FormatException)
            {
                throw new DbmException(40559, "ERR_COMMAND", "Invalid header for compressed result");
            }

            pos = l + 1;
            l = replyString.IndexOf('\n', pos);
            if (l == -1)
            {
                throw new DbmException(40559, "ERR_COMMAND", "Invalid header for compressed result");
            }

            _treatment = replyString.Substring(pos, l - pos).Trim();

            pos = l + 1;
            l = replyString.IndexOf('\n', pos);
            if (l == -1)
            {
                throw new DbmException(40559, "ERR_COMMAND", "Invalid header for compressed result");
            }

            var lastbuffer = replyString.Substring(pos, l - pos).Trim();

            _lastbuffer = lastbuffer == "1";

            // l now points just past the fourth newline, which is the header size. In the example
            // above it is 9, so the reply must hold exactly 5 bytes after dataStart + 9.
            l++;
            // Check reply length
            var length = reply.Size() - dataStart - l;
            if (length != replylen)
            {
                throw new DbmException(40559, "ERR_COMMAND", $"Reply length ({length}) doesn't match with output header ({replylen})");
            }

            _currentbuffer = reply.GetBytes(dataStart + l, replylen);
            _currentpos = 0;
        }

        private async Task NextPart(CancellationToken cancellationToken)
        {
            try
            {
                var commandPacket = _connection.GetRequestPacket();

                // Build command string and align to 8 byte boundary
                var cmdString = "dbm_execute_next " + _id;
                // Rounds up to a multiple of 8: "dbm_execute_next A1" has 19 characters, giving
                // 24.
                var alignedLength = (cmdString.Length + 8 - 1) / 8 * 8;
                commandPacket.AddString(cmdString, 0);

                await _connection.Request(commandPacket, alignedLength, cancellationToken).ConfigureAwait(false);
                var replyPacket = await _connection.Receive(cancellationToken).ConfigureAwait(false);

                // Only up to four characters are checked. For "OK\n" the data starts at index 3;
                // with no newline among them, IndexOf gives -1 and the data starts at 0.
                var returnCode = replyPacket.GetString(0, Math.Min(4, replyPacket.Size()));
                if (returnCode.StartsWith("OK"))
                {
                    var dataStart = returnCode.IndexOf('\n') + 1;
                    try
                    {
                        EvalReply(replyPacket, dataStart);
                    }
                    catch (DbmException ex)
                    {
                        // Store exception and throw communication exception
                        _lastDbmException = ex;
                        throw new IOException();
                    }
                }
                else
                {
                    // A reply that does not start with OK is turned into a dbm error and kept for
                    // ThrowLastException.
                    _lastDbmException = DbmExceptionFactory.Create(replyPacket);
                    throw new IOException();
                }
            }
            catch (RteException ex)
            {
                // Store exception and throw communication exception
                _lastRteException = ex;
                throw new IOException();
            }
        }

        /// <summary>
        /// Returns -1 only when bytes are requested and the final part is used up; a length of 0
        /// returns 0. Otherwise it fills buf from pos, fetching parts until length is met or the
        /// last part ends, so fewer bytes than requested can come back.
        /// </summary>
        public async Task<int> ReadAsync(byte[] buf, int pos, int length, CancellationToken cancellationToken)
        {
            if ((length > 0) && (_currentpos == _currentbuffer.Length) && _lastbuffer)
            {
                return -1;
            }

            var copiedbytes = 0;
            while (length > 0)
            {
                var currentlength = _currentbuffer.Length - _currentpos;
                if (currentlength >= length)
                {
                    Buffer.BlockCopy(_currentbuffer, _currentpos, buf, pos, length);
                    copiedbytes += length;
                    _currentpos += length;
                    length = 0;
                }
                else
                {
                    Buffer.BlockCopy(_currentbuffer, _currentpos, buf, pos, currentlength);
                    pos += currentlength;
                    copiedbytes += currentlength;
                    _currentpos += currentlength;
                    if (_lastbuffer)
                    {
                        // no more data => return read bytes
                        length = 0;
                    }
                    else
                    {
                        // Lowering length before the fetch lets the loop resume copying at the
                        // advanced pos from the new part's start.
                        length -= currentlength;
                        await NextPart(cancellationToken).ConfigureAwait(false);
                    }
                }
            }

            return copiedbytes;
        }

        public string GetTreatment()
        {
            // Treatment value from the most recently parsed header.
            return _treatment;
        }

        public void ThrowLastException()
        {
            // A stored dbm error takes precedence over a runtime error; with neither stored, the
            // method just returns.
            if (_lastDbmException != null)
            {
                throw _lastDbmException;
            }

            if (_lastRteException != null)
            {
                throw _lastRteException;
            }
        }
    }
}
