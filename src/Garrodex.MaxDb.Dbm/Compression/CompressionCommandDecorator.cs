/*
 * Wraps another DBM command handler and, when the socket context and its connection allow
 * compression, runs the command itself as a compressed-reply exchange instead of handing it on.
 * HandleCommandAsync picks the path. HandleCompressed prefixes and encodes the command, pads its
 * length to a multiple of 8, sends it and checks the first reply line for OK.
 * ProcessCompressionResult then reads the rest of the reply through SplitCommandResultInputStream,
 * unwraps any zlib layers its treatment names, and fills command.Result with Binary and Text or
 * with an exception. Encoding code 0 selects ISO-8859-1 and any other value selects UTF-8, both
 * when sending and when decoding.
 */
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;

namespace Garrodex.MaxDb.Dbm.Compression;

/// <summary>
///     Decorator that adds compression support for large responses
/// </summary>
internal class CompressionCommandDecorator: IAsyncCommandWithContextHandler<DbmCommand>
{
    /// <summary>
    /// Inner handler that receives the command unchanged whenever the compressed path is not taken.
    /// </summary>
    private readonly IAsyncCommandWithContextHandler<DbmCommand> _decoratedHandler;

    public CompressionCommandDecorator(
        IAsyncCommandWithContextHandler<DbmCommand> decoratedHandler)
    {
        _decoratedHandler = decoratedHandler;
    }


    /// <summary>
    /// Takes the compressed path only when context is a SocketContext with NoCompression false and
    /// its Connection is non-null with CompressionSupported true; every other case, including a
    /// context of another type, goes to the inner handler.
    /// </summary>
    public async Task HandleCommandAsync(DbmCommand command, object context,
        CancellationToken cancellationToken)
    {
        if (context is SocketContext socketContext && !socketContext.NoCompression)
        {
            var  connection = socketContext.Connection;

            if (connection is {CompressionSupported: true })
            {
                await HandleCompressed(command, connection, cancellationToken)
                    .ConfigureAwait(false);

                // Returning here keeps the inner handler from sending the same command a second
                // time.
                return;
            }
        }

        await _decoratedHandler.HandleCommandAsync(command, context, cancellationToken)
            .ConfigureAwait(false);

    }

    private static async Task HandleCompressed(DbmCommand command, 
        ISocketConnection connection,
        CancellationToken cancellationToken)
    {
        var strCmd = command.Command;
        // The connection's compression prefix is placed in front of the command text, so both
        // travel in the same request.
        strCmd = connection.CompressionPrefix + strCmd;
        var reqBuf = connection.GetRequestPacket();

        int requestLength;
        // The request length is rounded up to the next multiple of 8 as (n + 7) & ~7, since +
        // binds tighter than &; for example 13 becomes 16 and 16 stays 16. In ASCII mode n is the
        // character count of the prefixed string, otherwise it is the encoded byte count.
        if (connection.AsciiCommunication)
        {
            // ALIGN8 macro
            requestLength = strCmd.Length + 8 - 1 & ~(8 - 1);
            reqBuf.AddString(strCmd, 0);
        }
        else
        {
            byte[] buffer;
            try
            {
                // GetEncoding throws ArgumentException for an unavailable encoding, and the catch
                // turns that into a DbmException naming the encoding value.
                switch (connection.CommunicationEncoding)
                {
                    case 0:
                        buffer = System.Text.Encoding.GetEncoding("ISO-8859-1")
                            .GetBytes(strCmd);
                        break;
                    default:
                        buffer = System.Text.Encoding.GetEncoding("UTF-8")
                            .GetBytes(strCmd);
                        break;
                }
            }
            catch (ArgumentException)
            {
                throw new Exceptions.DbmException(40586, "ERR_USRFAIL:",
                    "this platform doesn't support encoding " + connection.CommunicationEncoding);
            }

            // ALIGN8 macro
            requestLength = buffer.Length + 8 - 1 & ~(8 - 1);
            reqBuf.AddBytes(buffer, 0);
        }

        await connection.Request(reqBuf, requestLength, cancellationToken).ConfigureAwait(false);

        var reply = await connection.Receive(cancellationToken).ConfigureAwait(false);

        // Only the first four characters at most are inspected, so a reply shorter than four bytes
        // is still handled.
        var answer = reply.GetString(0, Math.Min(4, reply.Size()));
        if (answer.StartsWith("OK"))
        {
            // Data starts after the first newline; for "OK\n..." k is 3. If no newline appears in
            // the inspected prefix, IndexOf returns -1 and k is 0, so reading starts at the
            // reply's beginning.
            var k = answer.IndexOf('\n') + 1;
            // skip this first okay.
            await ProcessCompressionResult(command, connection, reply, k, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // A non-OK reply is converted to an exception, which is stored on the result and also
            // thrown.
            command.Result.Exception = Exceptions.DbmExceptionFactory.Create(reply);
            throw command.Result.Exception;
        }
    }

    private static async Task ProcessCompressionResult(DbmCommand command, ISocketConnection connection,
        IByteArrayData reply,
        int dataStart,
        CancellationToken cancellationToken)
    {
        // Capacity hint for the raw-data buffer: the smaller of ReplyLength + 320 and twice the
        // first reply's size, so ReplyLength 1000 with a 400-byte reply gives 800. It only sizes
        // the first allocation, and MemoryStream grows past it.
        int predictedSize = Math.Min(connection.ReplyLength + 320, reply.Size() * 2);

        var splittedInputStream = new SplitCommandResultInputStream(connection, reply, dataStart);
        await using var outBuffer = new MemoryStream(predictedSize);
        // input starts as outBuffer itself and may be wrapped in ZLibStream layers; those layers
        // read from outBuffer only later, after it has been filled and rewound.
        Stream input = outBuffer;

        if (splittedInputStream.GetTreatment() == "zlib")
        {
            input = new ZLibStream(input, CompressionMode.Decompress);
        }
        else if (splittedInputStream.GetTreatment().StartsWith("zlib"))
        {
            int nestings;
            try
            {
                // The nesting count is the single character at index 5 of the treatment string,
                // and that many decompression layers are stacked; 0 adds none. A string that is
                // too short or a non-digit there throws, and the catch reports the treatment as
                // unsupported.
                nestings = Convert.ToInt32(splittedInputStream.GetTreatment().Substring(5, 1));
                while (nestings-- > 0)
                {
                    input = new ZLibStream(input, CompressionMode.Decompress);
                }
            }
            catch (Exception exc)
            {
                throw new Exceptions.DbmException(40559, "ERR_COMMAND",
                    "Treatment '" + splittedInputStream.GetTreatment() + "' not supported:" + exc.Message);
            }
        }
        else if (splittedInputStream.GetTreatment().Equals("none"))
        {
            // There is no Compression.
            // Nothing to do
        }
        else
        {
            throw new Exceptions.DbmException(40559,
                "ERR_COMMAND", "Treatment '" + splittedInputStream.GetTreatment() + "' not supported");
        }

        var tmp = new byte[32768];

        try
        {
            int len;
            // The whole split reply is first copied in 32 KB chunks into outBuffer. Without the
            // rewind that follows, the decompression layers would start at the end and read
            // nothing.
            while ((len = await splittedInputStream.ReadAsync(tmp, 0, tmp.Length, cancellationToken).ConfigureAwait(false)) >
                   0)
            {
                await outBuffer.WriteAsync(tmp.AsMemory(0, len), cancellationToken).ConfigureAwait(false);
            }

            outBuffer.Seek(0, SeekOrigin.Begin);
        }
        catch (IOException e)
        {
            // ThrowLastException is called on the split stream before the generic I/O DbmException
            // is thrown; every later read in this method repeats this pattern.
            splittedInputStream.ThrowLastException();
            throw new Exceptions.DbmException(40559, "ERR_COMMAND", "I/O exception while reading data: " + e.Message);
        }

        int b1;
        int b2;
        try
        {
            // The first two decoded bytes decide between success and error; ReadByte returns -1 at
            // end of data, which fails the OK check.
            b1 = input.ReadByte();
            b2 = input.ReadByte();
        }
        catch (IOException e)
        {
            splittedInputStream.ThrowLastException();
            throw new Exceptions.DbmException(40559, "ERR_COMMAND", "I/O exception while reading data: " + e.Message);
        }

        // After OK, the rest of that first line is skipped. Reaching end of data before a newline
        // yields an empty Binary and an empty Text.
        if (b1 == 'O' && b2 == 'K')
        {
            // read until EOL, because it should finish with the command OK
            do
            {
                try
                {
                    b1 = input.ReadByte();
                }
                catch (IOException e)
                {
                    splittedInputStream.ThrowLastException();
                    throw new Exceptions.DbmException(40559, "ERR_COMMAND",
                        "I/O exception while reading data: " + e.Message);
                }
            }
            while (b1 != '\n' && b1 != -1);

            if (b1 == -1)
            {
                command.Result.Binary = [];
                command.Result.Text = "";
            }
            else
            {
                // Everything after the OK line is the payload; outBuffer.Capacity serves only as
                // this stream's starting size.
                var binaryMemoryStream = new MemoryStream(outBuffer.Capacity);

                try
                {
                    int len;
                    while ((len = await input.ReadAsync(tmp.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await binaryMemoryStream.WriteAsync(tmp.AsMemory(0, len), cancellationToken).ConfigureAwait(false);
                    }

                    command.Result.Binary = binaryMemoryStream.ToArray();
                    try
                    {
                        Encoding encoding;
                        switch (connection.CommunicationEncoding)
                        {
                            case 0:
                                encoding = System.Text.Encoding.GetEncoding("ISO-8859-1");
                                break;
                            default:
                                encoding = System.Text.Encoding.GetEncoding("UTF-8");
                                break;
                        }

                        // Text is the same payload decoded with the connection encoding, so Binary
                        // and Text describe the same bytes.
                        command.Result.Text = encoding.GetString(command.Result.Binary);
                    }
                    catch (ArgumentException)
                    {
                        throw new Exceptions.DbmException(40586, "ERR_USRFAIL:", "this platform doesn't support encoding " + connection.CommunicationEncoding);
                    }
                }
                catch (IOException e)
                {
                    splittedInputStream.ThrowLastException();
                    throw new Exceptions.DbmException(40559, "ERR_COMMAND",
                        "I/O exception while reading data: " + e.Message);
                }
                finally
                {
                    await binaryMemoryStream.DisposeAsync();
                }
            }
        }
        else
        {
            // error occurred! Create error response message
            var whole = new MemoryStream();

            // The two bytes already read are written back first so the error text is complete, and
            // then the rest of the stream is appended.
            try
            {
                whole.WriteByte((byte) b1);
                whole.WriteByte((byte) b2);
                try
                {
                    int nlen;
                    while ((nlen = await input.ReadAsync(tmp.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await whole.WriteAsync(tmp.AsMemory(0, nlen), cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (IOException e)
                {
                    splittedInputStream.ThrowLastException();
                    throw new Exceptions.DbmException(40559, "ERR_COMMAND",
                        "I/O exception while reading data: " + e.Message);
                }

                var encodingStr = connection.CommunicationEncoding == 0
                    ? "ISO-8859-1"
                    : "UTF-8";
                try
                {
                    var encoding = System.Text.Encoding.GetEncoding(encodingStr);
                    command.Result.Binary = whole.ToArray();
                    command.Result.Text = encoding.GetString(command.Result.Binary);
                    // The decoded error text becomes an exception, which is stored on the result
                    // and thrown.
                    command.Result.Exception = Exceptions.DbmExceptionFactory.Create(command.Result.Text);
                    throw command.Result.Exception;
                }
                catch (ArgumentException)
                {
                    throw new Exceptions.DbmException(40586, "ERR_USRFAIL:",
                        "this platform doesn't support encoding " + encodingStr);
                }
            }
            finally
            {
                await whole.DisposeAsync();
            }
        }



    }
}
