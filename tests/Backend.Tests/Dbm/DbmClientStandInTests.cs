using System.Net;
using DbmServerStub;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Dbm.Compression;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Dbm.Sessions;

namespace Backend.Tests.Dbm;

/// <summary>
/// The real client against the DBM stand-in, started in-process on a free port.
/// </summary>
public class DbmClientStandInTests
{
    /// <summary>
    /// Runs the caller's tweaks after the defaults are set, so a configure delegate can overwrite
    /// any of them. Port 0 lets the server take a free port, which tests read back through
    /// server.Port.
    /// </summary>
    private static DbmServer Start(Action<DbmState> configure = null)
    {
        var state = new DbmState { Database = "DB1", User = "DBADMIN", Password = "Secret" };
        configure?.Invoke(state);
        return new DbmServer(state, 0).Start();
    }

    /// <summary>
    /// Builds the session without opening it; tests call OpenAsync themselves. NetworkCredential
    /// turns the plain password into a SecureString. Passing a database name other than DB1 targets
    /// one the stub does not know.
    /// </summary>
    private static DbAdminSession Session(DbmServer server, string password = "Secret", string database = "DB1") =>
        new(SocketDbAdminClientFactory.CreateDbConnection($"127.0.0.1:{server.Port}", database), "DBADMIN",
            new NetworkCredential("", password).SecurePassword);

    /// <summary>
    /// Pool factory for DbmSessionManager: every session it creates targets the same server with
    /// the default credentials.
    /// </summary>
    private sealed class Factory(DbmServer server) : IDbAdminSessionFactory<DbAdminSession>
    {
        public DbAdminSession CreateSession() => Session(server);
    }

    [Theory]
    [InlineData("SCRAMSHA256", "secret")]
    [InlineData("SCRAMMD5", "secret")]
    [InlineData("SCRAMMD5", "Σecret")]
    [InlineData("SCRAMMD5V1", "secret")]
    [InlineData("plain", "secret")]
    public async Task LogsOnWithEachMethodAndGetsReplies(string method, string password)
    {
        // "plain" maps to an empty method list, with which the session still logs on and the stub
        // reports plain. Every other case offers only the one method under test, and the Σ case
        // puts a non-ASCII character into an MD5 password.
        using var server = Start(s => (s.AuthMethods, s.Password) = (method == "plain" ? [] : [method], password));
        using var session = Session(server, password);

        await session.OpenAsync();

        Assert.Equal("OFFLINE", await session.SendCommandAsync("STATE"));
        // The stub's userdiag reply names the method it accepted, so this shows the client used
        // the method that was offered.
        Assert.Contains($"logged on via {method}", await session.SendCommandAsync("msg userdiag"));
    }

    [Fact]
    public async Task WrongPasswordAndUnknownDatabaseFail()
    {
        using var server = Start();
        using var wrong = Session(server, "wrong");
        using var unknown = Session(server, database: "NODB");

        // A bad password comes back as a DBM error reply with code 40586, while an unknown
        // database fails below that level as CommunicationException. After the failed logon the
        // session reports itself disconnected.
        Assert.Equal(40586, (await Assert.ThrowsAsync<DbmException>(wrong.OpenAsync)).ErrorCode);
        await Assert.ThrowsAsync<CommunicationException>(unknown.OpenAsync);
        Assert.False(await wrong.IsConnectedAsync());
    }

    [Fact]
    public async Task ErrReplyThrowsDbmException()
    {
        // LOG1 is marked as in use by a running autolog, so asking to reconfigure it makes the
        // stub answer with an error.
        using var server = Start(s => s.Media = [new DbmState.Medium { Name = "LOG1", AutologInUse = true }]);
        using var session = Session(server);
        await session.OpenAsync();

        var unknown = await Assert.ThrowsAsync<DbmException>(() => session.SendCommandAsync("no_such_command"));
        var inUse = await Assert.ThrowsAsync<DbmException>(() => session.SendCommandAsync("autolog_config MEDIA LOG1 OVERWRITE"));

        Assert.Equal((40559, "ERR_COMMAND"), (unknown.ErrorCode, unknown.ErrorId));
        Assert.Contains("ERR_AUTOLOGINUSE", inUse.Message);
    }

    [Theory]
    [InlineData(DbAdminCompression.Auto, 1)]
    [InlineData(DbAdminCompression.Auto, 0)]
    [InlineData(DbAdminCompression.Off, 1)]
    public async Task ReplyLongerThanOnePacketArrivesWhole(DbAdminCompression compression, int encoding)
    {
        // 200 lines, each with a GUID, give a reply far larger than the 512-byte packets set
        // below, so the client must join several packets into one reply.
        var lines = Enumerable.Range(0, 200).Select(i => $"diagnostic line {i} {Guid.NewGuid()}").ToList();
        // The theory runs both values of the stub's encoding setting.
        using var server = Start(s => (s.PacketSize, s.Diagnostics, s.Encoding) = (512, lines, encoding));
        var settings = new DbAdminClientSettings { DbName = "DB1", ServicePort = server.Port, ReplyCompression = compression };
        using var session = new DbAdminSession(new SocketDbAdminClient(settings), "DBADMIN",
            new NetworkCredential("", "Secret").SecurePassword);
        await session.OpenAsync();

        // StartsWith because the userdiag reply goes on after the diagnostics with the commands
        // the stub received, which the next assertion reads.
        Assert.StartsWith(string.Join("\n", lines) + "\n", await session.SendCommandAsync("msg userdiag"));
        // the first reply came in parts fetched with dbm_execute_next only when compressed
        Assert.Equal(compression == DbAdminCompression.Auto,
            (await session.SendCommandAsync("msg userdiag")).Contains("dbm_execute_next"));
    }

    [Fact]
    public async Task PoolHandsDisposedSessionOutAgainAndKeepsFour()
    {
        using var server = Start();
        using var manager = new DbmSessionManager<DbAdminSession>(new Factory(server));

        // Disposing a pooled session hands its client back to the pool instead of closing it. The
        // next request gets the very same client object, still logged on.
        var first = await manager.GetSessionAsync();
        var client = first.Client;
        first.Dispose();
        var again = await manager.GetSessionAsync();
        Assert.Same(client, again.Client);
        Assert.Equal("OFFLINE", await again.SendCommandAsync("STATE"));
        again.Dispose();

        // Five requests run at once with none returned in between. After all are disposed, four
        // clients stay connected and the fifth is closed, so the pool keeps four.
        var five = await Task.WhenAll(Enumerable.Range(0, 5).Select(_ => manager.GetSessionAsync()));
        foreach (var session in five)
            session.Dispose();
        Assert.Equal([true, true, true, true, false], five.Select(s => s.Client.IsConnected));
    }

    /// <summary>
    /// A bare number counts as kilobytes: "256" and "256 kb" both give 256 × 1024 = 262144, and "2
    /// MB" gives 2 × 1024 × 1024 = 2097152.
    /// </summary>
    [Theory]
    [InlineData("256", 262144)]
    [InlineData("256 kb", 262144)]
    [InlineData("2 MB", 2097152)]
    public void SetReplyLengthScalesByUnit(string replyLength, int bytes)
    {
        var settings = new DbAdminClientSettings();
        settings.SetReplyLength(replyLength);
        Assert.Equal(bytes, settings.ReplyLength);
    }
}
