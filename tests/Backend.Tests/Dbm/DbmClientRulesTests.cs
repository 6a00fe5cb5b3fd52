/*
 * Checks the DBM client's protocol rules against in-memory handlers instead of a socket. These
 * rules are the SCRAM-SHA256 log-on exchange, the fallback to a plain USER_LOGON, the
 * authentication stack's fallback chosen by error code, data record parsing, the conversion of ERR
 * replies and the byte order of integers. ScriptedHandler records every command string in order
 * and answers from a function, turning ERR replies into exceptions. The tests then assert on the
 * recorded commands or on the exception that was raised.
 */
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Authentication;
using Garrodex.MaxDb.Dbm.DataStructures;
using Garrodex.MaxDb.Dbm.Exceptions;

namespace Backend.Tests.Dbm;

public class DbmClientRulesTests
{
    /// <summary>
    /// Answers each command from a function; an ERR answer throws as the socket handler does.
    /// </summary>
    private sealed class ScriptedHandler(Func<string, string> answer) : IAsyncCommandWithContextHandler<DbmCommand>
    {
        /// <summary>
        /// Commands are kept in the order they are sent, so tests can check the whole exchange or
        /// only its last command.
        /// </summary>
        public List<string> Sent { get; } = [];

        public Task HandleCommandAsync(DbmCommand command, object context, CancellationToken cancellationToken)
        {
            Sent.Add(command.Command);
            var reply = answer(command.Command);
            if (reply.StartsWith("ERR"))
                throw DbmExceptionFactory.Create(reply);
            command.Result.Text = reply;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Fails every authentication attempt with the given DBM error code. This lets a test choose
    /// which branch the fallback stack takes.
    /// </summary>
    private sealed class FailingHandler(int code) : IAuthenticationHandler
    {
        public Task HandleAuthenticationAsync(AuthenticationCommand command, object context,
            IAsyncCommandWithContextHandler<DbmCommand> commandHandler, CancellationToken cancellationToken) =>
            throw new DbmException(code, "ERR_TEST", "failed");
    }

    /// <summary>
    /// A method that cannot even produce its first data, because GetInitialData throws. Offering
    /// only this method leaves no usable log-on method.
    /// </summary>
    private sealed class UnavailableMethod : AbstractAuthenticationMethod
    {
        public override string MethodName => "NONE";
        public override byte[] GetInitialData() => throw new AuthenticationException("unavailable");
        public override byte[] Evaluate(DataRecordRow record) => null;
        public override byte[] GetFinalData(string password, bool isUnicode) => null;
    }

    /// <summary>
    /// Builds a data record: a zero byte, the field count, then each field preceded by its one-byte
    /// length. For example, fields [1,2] and [3,4,5] give 0,2,2,1,2,3,3,4,5.
    /// </summary>
    private static byte[] Record(params byte[][] fields) =>
        [0, (byte)fields.Length, .. fields.SelectMany(f => f.Prepend((byte)f.Length))];

    /// <summary>
    /// A property, so every use creates a new command for the same plain log-on.
    /// </summary>
    private static AuthenticationCommand Logon => new DbmCommand("USER_LOGON dbadmin,secret").AsAuthenticationCommand();

    [Fact]
    public async Task ScramSha256ExchangeAnswersAChallengeWithTwoSaltsWithTwoProofs()
    {
        byte[] salt1 = RandomNumberGenerator.GetBytes(16), salt2 = RandomNumberGenerator.GetBytes(16);
        var server = RandomNumberGenerator.GetBytes(32);
        // The challenge reply is the method name, a space, and the hex of a record holding the two
        // salts and a 32-byte server nonce. Every other command gets an empty OK text.
        var handler = new ScriptedHandler(c => c.StartsWith("USER_GETCHALLENGE")
            ? "SCRAMSHA256 " + Convert.ToHexString(Record(salt1, salt2, server)) : "");
        var method = new ScramSha256Authentication();

        await new AuthenticationManager(null, handler, [method]).Authenticate("dbadmin", "SECRET", CancellationToken.None);

        var client = method.GetClientChallenge();
        // Recomputes the expected proof for one salt. First, salted is SHA-256 of HMAC-SHA256
        // keyed with the password over the salt. Then the proof is HMAC-SHA256 keyed with SHA-256
        // of salted, taken over salt, server nonce and client challenge, and XORed byte by byte
        // with salted.
        byte[] Proof(byte[] salt)
        {
            var salted = SHA256.HashData(HMACSHA256.HashData(Encoding.UTF8.GetBytes("SECRET"), salt));
            var proof = HMACSHA256.HashData(SHA256.HashData(salted), salt.Concat(server).Concat(client).ToArray());
            return proof.Select((b, i) => (byte)(b ^ salted[i])).ToArray();
        }

        // Exactly two commands go out. The first is the challenge request with the user, the
        // method and the hex client challenge, ending in a space. The second is the response
        // record holding one proof per salt, in salt order.
        Assert.Equal(["USER_GETCHALLENGE dbadmin METHODS SCRAMSHA256 " + Convert.ToHexString(client) + " ",
            "USER_RESPONSE SCRAMSHA256 " + Convert.ToHexString(Record(Proof(salt1), Proof(salt2)))], handler.Sent);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LogOnFallsBackToPlainWhenNoMethodIsLeftOrNoneIsAnswered(bool methodsUnavailable)
    {
        // NOMETHOD is the answer to every command, so no challenge is ever accepted.
        var handler = new ScriptedHandler(_ => "NOMETHOD");
        var authentication = methodsUnavailable
            ? new DefaultAuthenticationHandler([new UnavailableMethod()])
            : new DefaultAuthenticationHandler();

        await authentication.HandleAuthenticationAsync(Logon, null, handler, CancellationToken.None);

        Assert.Equal("USER_LOGON dbadmin,secret", handler.Sent[^1]);
        // With only the unavailable method, no challenge is requested and the single command is
        // the plain log-on. With the default methods, one challenge request comes before it,
        // making two.
        Assert.Equal(methodsUnavailable ? 1 : 2, handler.Sent.Count);
    }

    [Theory]
    [InlineData(40559, "USER_LOGON dbadmin,secret")]
    [InlineData(40590, "USER_RESPONSE ")]
    [InlineData(40586, null)]
    public async Task AuthenticationStackFallsBackByErrorCode(int code, string lastCommand)
    {
        // A SCRAMMD5 challenge, with the method name and record separated by a newline, an 8-byte
        // salt and a 32-byte zero-filled server challenge.
        var handler = new ScriptedHandler(c => c.StartsWith("USER_GETCHALLENGE")
            ? "SCRAMMD5\n" + Convert.ToHexString(Record(new byte[8], new byte[32])) : "");
        var stack = new StackedAuthenticationHandler(new FallbackAuthenticationStack(new FailingHandler(code)));

        // The task is kept unawaited so that the rethrow case can be checked with ThrowsAsync and
        // the other cases simply awaited.
        var logon = stack.HandleAuthenticationAsync(Logon, null, handler, CancellationToken.None);

        if (lastCommand == null)
        {
            Assert.Equal(code, (await Assert.ThrowsAsync<DbmException>(() => logon)).ErrorCode);
            return;
        }

        await logon;
        Assert.StartsWith(lastCommand, handler.Sent[^1]);
    }

    [Fact]
    public void DataRecordRowReadsNestedRecordsAndStopsOnAShortOne()
    {
        // The outer record has two fields: a complete inner record with fields [1,2] and [3,4,5],
        // then [9]. The inner record is parsed again from the outer field's bytes.
        var outer = new DataRecordRow(new ByteArrayData(Record(Record([1, 2], [3, 4, 5]), [9])));
        Assert.True(outer.NextField());
        var inner = new DataRecordRow(new ByteArrayData(outer.Raw.GetBytes(outer.GetCurrentOffset(), outer.GetCurrentFieldLen())));
        Assert.True(inner.NextField() && inner.NextField());
        Assert.Equal([3, 4, 5], inner.Raw.GetBytes(inner.GetCurrentOffset(), inner.GetCurrentFieldLen()));
        // After its second field the inner record has no more fields, even though the outer record
        // continues.
        Assert.False(inner.NextField());
        Assert.True(outer.NextField());
        Assert.Equal(9, outer.Raw.GetByte(outer.GetCurrentOffset()));

        // two fields counted, the second one's length runs past the end
        var tooShort = new DataRecordRow(new ByteArrayData(new byte[] { 0, 2, 1, 7, 5, 1 }));
        // The first field, of length 1 and holding 7, still reads. Then length 5 finds only one
        // byte left.
        Assert.True(tooShort.NextField());
        Assert.False(tooShort.NextField());
    }

    [Fact]
    public void ErrReplyBecomesDbmExceptionWithItsFurtherLinesInTheMessage()
    {
        var reply = "ERR\n-24920,ERR_AUTOLOG: failed\n-24926,ERR_AUTOLOGINUSE: in use\n";

        // The first line after ERR gives the code, the id and the text. Each further line is
        // appended to the message after a newline, and the trailing newline is dropped.
        var e = DbmExceptionFactory.Create(new ByteArrayData(Encoding.UTF8.GetBytes(reply)));

        Assert.Equal((-24920, "ERR_AUTOLOG", "failed\n-24926,ERR_AUTOLOGINUSE: in use"), (e.ErrorCode, e.ErrorId, e.Message));
    }

    [Fact]
    public void IntegersAreHighByteFirstAndReversedLowByteFirst()
    {
        byte[] bytes = [0x12, 0x34, 0x56, 0x78];
        var moved = new ByteArrayData(bytes);
        // MoveBase(2) makes offset 0 refer to the third byte, so a two-byte read there gives
        // 0x5678.
        moved.MoveBase(2);
        var header = new ReversedByteArrayData(new byte[6]);
        // Writes the integer low byte first starting at offset 2, so indices 2 to 5 receive 04 03
        // 02 01 and the first two bytes stay zero.
        header.AddFourBytesInteger(0x01020304, 2);

        Assert.Equal((0x1234, 0x12345678, 0x5678), (new ByteArrayData(bytes).GetTwoBytesInteger(0),
            new ByteArrayData(bytes).GetFourBytesInteger(0), moved.GetTwoBytesInteger(0)));
        // The reversed view reads the same bytes low byte first: 0x34,0x12 gives 0x3412.
        Assert.Equal((0x3412, 0x78563412), (new ReversedByteArrayData(bytes).GetTwoBytesInteger(0),
            new ReversedByteArrayData(bytes).GetFourBytesInteger(0)));
        Assert.Equal([0, 0, 4, 3, 2, 1], header.Data);
    }
}
