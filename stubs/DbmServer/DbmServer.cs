// DBM server stand-in: listener, packets, log-on (SCRAM proofs and plain) and compressed, split replies.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DbmServerStub;

/// <summary>
/// Listens on 127.0.0.1 (port 0 picks a free port). Packets: a 24-byte header of six little-endian
/// integers (packet length, message data length, class, return code, packet size, reference), then
/// the data; a message longer than one packet goes in several.
/// </summary>
public sealed class DbmServer(DbmState state, int port = 7210) : IDisposable
{
    private const int HeaderSize = 24, ConnectRequest = 1, ConnectReply = 2, CommandRequest = 3, CommandReply = 4;
    private const string CompressionPrefix = "#zlib ";

    /// <summary>
    /// Binds to loopback only, so unlike a real DBM server host this stub takes no connections from
    /// other machines.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);
    private readonly CancellationTokenSource _stop = new();
    private int _lastReference;

    public DbmState State { get; } = state;

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public DbmServer Start()
    {
        _listener.Start();
        _ = AcceptAsync();
        return this;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                using (client)
                {
                    try
                    {
                        await new Connection(this, client.GetStream(), Interlocked.Increment(ref _lastReference)).RunAsync(_stop.Token);
                    }
                    catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or InvalidDataException)
                    {
                        // The client went away or sent no packet.
                    }
                }
            });
        }
    }

    private sealed class Connection(DbmServer server, NetworkStream stream, int reference)
    {
        private readonly DbmState _state = server.State;
        private readonly Encoding _encoding = server.State.Encoding == 0 ? Encoding.Latin1 : Encoding.UTF8;
        private readonly Dictionary<string, (string Treatment, Queue<byte[]> Parts)> _replies = new();
        private int _packetSize = HeaderSize + 512, _replyLength = int.MaxValue, _lastReplyId;
        private bool _compression;
        private string _user;
        private (string User, string Method, byte[] Client, byte[][] Salts, byte[] Server)? _challenge;

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            var (messageClass, packetSize, data) = await ReadAsync(cancellationToken);
            if (messageClass != ConnectRequest)
                return;
            var values = Encoding.UTF8.GetString(data).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split('=', 2)).Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim().ToUpperInvariant(), kv => kv[1].Trim());
            var database = values.GetValueOrDefault("DBNAME", "");
            // Only the state's one database is served; a real DBM server host serves each database
            // installed on it.
            var refusal = !database.Equals(_state.Database, StringComparison.OrdinalIgnoreCase) ? $"database {database} unknown"
                : values.GetValueOrDefault("SERVICE") != "4" ? $"service {values.GetValueOrDefault("SERVICE")} not offered" : null;
            _packetSize = Math.Max(512, Math.Min(packetSize, _state.PacketSize));
            if (int.TryParse(values.GetValueOrDefault("REPLYLENGTH"), out var replyLength) && replyLength > 0)
                _replyLength = replyLength;
            _compression = _state.Compression;
            await SendAsync(ConnectReply, refusal == null ? 0 : 1, Encoding.UTF8.GetBytes(refusal ??
                $"COMPRESSION={(_compression ? "zlib" : "none")}\nASCII=0\nENCODING={_state.Encoding}\n"), cancellationToken);
            _state.Log(refusal == null ? $"connection {reference} to {_state.Database}" : $"connection {reference} refused: {refusal}");
            if (refusal != null)
                return;

            while (true)
            {
                (messageClass, _, data) = await ReadAsync(cancellationToken);
                if (messageClass != CommandRequest)
                {
                    _state.Log($"connection {reference} released");
                    return;
                }

                await SendAsync(CommandReply, 0, Handle(_encoding.GetString(data).TrimEnd('\0', ' ', '\n')), cancellationToken);
            }
        }

        private byte[] Handle(string command)
        {
            var compressed = _compression && command.StartsWith(CompressionPrefix);
            command = (compressed ? command.Substring(CompressionPrefix.Length) : command).Trim();
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var verb = words.FirstOrDefault()?.ToUpperInvariant();
            if (verb == "DBM_EXECUTE_NEXT" && words.Length == 2)
            {
                _state.Log("command " + command);
                return NextPart(words[1]);
            }

            var reply = verb switch
            {
                "USER_GETCHALLENGE" => GetChallenge(words),
                "USER_RESPONSE" => CheckResponse(words),
                "USER_LOGON" => CheckLogon(command.Substring(words[0].Length).Trim()),
                _ when _user == null => DbmState.Error(40587, "ERR_NOLOGON", "Log on first with USER_LOGON"),
                _ => _state.Execute(command)
            };
            if (!compressed || !reply.StartsWith("OK"))
                return _encoding.GetBytes(reply);

            // The whole reply, OK line included, travels in parts: zlib-compressed when it does not fit one.
            var payload = _encoding.GetBytes(reply);
            var room = Math.Min(_replyLength, _packetSize - HeaderSize - 64);
            var treatment = "none";
            if (payload.Length > room)
            {
                using var deflated = new MemoryStream();
                using (var deflate = new ZLibStream(deflated, CompressionLevel.Optimal))
                    deflate.Write(payload);
                payload = deflated.ToArray();
                treatment = "zlib";
            }

            var id = (++_lastReplyId).ToString();
            _replies[id] = (treatment, new Queue<byte[]>(payload.Chunk(room)));
            return NextPart(id);
        }

        /// <summary>
        /// OK, then the header lines: id, part length, treatment, 1 for the last part else 0.
        /// </summary>
        private byte[] NextPart(string id)
        {
            if (!_replies.TryGetValue(id, out var reply))
                return Encoding.UTF8.GetBytes(DbmState.Error(-24977, "ERR_NOMOREDATA", $"No more data for reply {id}"));
            var part = reply.Parts.Dequeue();
            if (reply.Parts.Count == 0)
                _replies.Remove(id);
            var last = reply.Parts.Count > 0 ? "0" : "1";
            return [.. Encoding.UTF8.GetBytes($"OK\n{id}\n{part.Length}\n{reply.Treatment}\n{last}\n"), .. part];
        }

        /// <summary>
        /// USER_GETCHALLENGE user METHODS name hex [name hex]...: the first method of the state's list
        /// that the client offers answers with salts and a server challenge as a record.
        /// </summary>
        private string GetChallenge(string[] words)
        {
            if (_state.AuthMethods.Count == 0)
                return DbmState.Error(40559, "ERR_COMMAND", "Unknown DBM command USER_GETCHALLENGE");
            var offered = new Dictionary<string, string>();
            for (var i = 3; i + 1 < words.Length; i += 2)
                offered[words[i].ToUpperInvariant()] = words[i + 1];
            var method = _state.AuthMethods.Select(m => m.ToUpperInvariant()).FirstOrDefault(offered.ContainsKey);
            if (words.Length < 3 || method == null)
                return LogonFailed("no offered authentication method allowed");
            byte[] clientChallenge;
            try
            {
                clientChallenge = Convert.FromHexString(offered[method]);
            }
            catch (FormatException)
            {
                return LogonFailed("wrong client challenge");
            }

            byte[][] salts = method == "SCRAMMD5"
                ? [RandomNumberGenerator.GetBytes(8)]
                : [RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(16)];
            var serverChallenge = RandomNumberGenerator.GetBytes(32);
            _challenge = (words[1], method, clientChallenge, salts, serverChallenge);
            return "OK\n" + method + (method == "SCRAMMD5" ? "\n" : " ") + Convert.ToHexString(Record([.. salts, serverChallenge]));
        }

        /// <summary>
        /// USER_RESPONSE [method] hex: SCRAMMD5 answers one proof, the others a record of one proof per salt.
        /// </summary>
        private string CheckResponse(string[] words)
        {
            if (_challenge is not { } challenge || words.Length < 2)
                return LogonFailed("no challenge");
            _challenge = null;
            var text = _state.Password.ToUpperInvariant();
            // SCRAMMD5 takes a password beyond Latin-1 as big-endian UTF-16, the others always as UTF-8.
            var password = challenge.Method == "SCRAMMD5" && text.Any(c => c > 0xFF)
                ? Encoding.BigEndianUnicode.GetBytes(text)
                : Encoding.UTF8.GetBytes(text);
            var sha = challenge.Method == "SCRAMSHA256";
            var expected = challenge.Method == "SCRAMMD5"
                ? Proof(false, challenge.Salts[0], password, challenge.Client, challenge.Server)
                : Record(challenge.Salts.Select(salt => Proof(sha, salt, password, challenge.Client, challenge.Server)).ToArray());
            byte[] proof;
            try
            {
                proof = Convert.FromHexString(words[^1]);
            }
            catch (FormatException)
            {
                return LogonFailed("wrong proof format");
            }

            return challenge.User.Equals(_state.User, StringComparison.OrdinalIgnoreCase) && CryptographicOperations.FixedTimeEquals(proof, expected)
                ? LoggedOn(challenge.User, challenge.Method)
                : LogonFailed($"user {challenge.User} ({challenge.Method})");
        }

        private string CheckLogon(string logonData)
        {
            var comma = logonData.IndexOf(',');
            var user = comma < 0 ? logonData : logonData.Substring(0, comma);
            return comma > 0 && user.Equals(_state.User, StringComparison.OrdinalIgnoreCase)
                             && logonData.Substring(comma + 1).ToUpperInvariant() == _state.Password.ToUpperInvariant()
                ? LoggedOn(user, "plain")
                : LogonFailed($"user {user} (plain)");
        }

        private string LoggedOn(string user, string method)
        {
            _user = user;
            _state.Log($"connection {reference}: user {user} logged on via {method}");
            return "OK\n";
        }

        private string LogonFailed(string reason)
        {
            _user = null;
            _state.Log($"connection {reference}: log-on failed: {reason}");
            return DbmState.Error(40586, "ERR_USRFAIL", "User authorization failed");
        }

        /// <summary>
        /// The client proof: HMAC(H(H(HMAC(pw, salt))), salt + server + client) XOR H(HMAC(pw, salt)).
        /// </summary>
        private static byte[] Proof(bool sha, byte[] salt, byte[] password, byte[] client, byte[] server)
        {
            byte[] Hmac(byte[] key, byte[] data) => sha ? HMACSHA256.HashData(key, data) : HMACMD5.HashData(key, data);
            byte[] Hash(byte[] data) => sha ? SHA256.HashData(data) : MD5.HashData(data);
            var saltedHash = Hash(Hmac(password, salt));
            var proof = Hmac(Hash(saltedHash), [.. salt, .. server, .. client]);
            for (var i = 0; i < proof.Length; i++)
                proof[i] ^= saltedHash[i];
            return proof;
        }

        /// <summary>
        /// Two-byte field count, high byte first, then each field as a length byte and its bytes.
        /// </summary>
        private static byte[] Record(byte[][] fields)
        {
            var record = new List<byte> { (byte)(fields.Length >> 8), (byte)fields.Length };
            foreach (var field in fields)
            {
                record.Add((byte)field.Length);
                record.AddRange(field);
            }

            return record.ToArray();
        }

        private async Task<(int MessageClass, int PacketSize, byte[] Data)> ReadAsync(CancellationToken cancellationToken)
        {
            var header = new byte[HeaderSize];
            byte[] data = null;
            int received = 0, messageClass, packetSize;
            do
            {
                await stream.ReadExactlyAsync(header, cancellationToken);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header) - HeaderSize;
                data ??= new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                messageClass = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8));
                packetSize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(16));
                if (length < 0 || received + length > data.Length)
                    throw new InvalidDataException("bad packet");
                await stream.ReadExactlyAsync(data, received, length, cancellationToken);
                received += length;
            } while (received < data.Length);

            return (messageClass, packetSize, data);
        }

        private async Task SendAsync(int messageClass, int returnCode, byte[] data, CancellationToken cancellationToken)
        {
            var offset = 0;
            do
            {
                var length = Math.Min(data.Length - offset, _packetSize - HeaderSize);
                var packet = new byte[HeaderSize + length];
                int[] fields = [HeaderSize + length, data.Length, messageClass, returnCode, _packetSize, reference];
                for (var i = 0; i < fields.Length; i++)
                    BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4 * i), fields[i]);
                data.AsSpan(offset, length).CopyTo(packet.AsSpan(HeaderSize));
                await stream.WriteAsync(packet, cancellationToken);
                offset += length;
            } while (offset < data.Length);
        }
    }
}
