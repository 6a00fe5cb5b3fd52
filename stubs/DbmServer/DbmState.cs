// DBM server stand-in: the served database's state (loaded from a JSON file) and the DBM commands it answers.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DbmServerStub;

public class DbmState
{
    private readonly List<string> _log = [];

    public string Database { get; set; } = "DB1";
    public string User { get; set; } = "DBADMIN";
    public string Password { get; set; } = "";
    /// <summary>OFFLINE, ADMIN or ONLINE.</summary>
    public string State { get; set; } = "OFFLINE";
    public string Version { get; set; } = "7.9.10.12";
    public string RootDirectory { get; set; } = "";
    public string RunDirectory { get; set; } = "";
    public bool PidFilesLocked { get; set; }
    public bool Dropped { get; set; }
    /// <summary>Log-on methods in the server's order of preference; empty: plain USER_LOGON only.</summary>
    public List<string> AuthMethods { get; set; } = ["SCRAMSHA256", "SCRAMMD5", "SCRAMMD5V1"];
    public bool Compression { get; set; } = true;
    /// <summary>The connect reply's ENCODING: 0 Latin-1, 1 UTF-8, for commands and replies.</summary>
    public int Encoding { get; set; } = 1;
    public int PacketSize { get; set; } = 16384;
    public List<Volume> Volumes { get; set; } = [];
    public List<Medium> Media { get; set; } = [];
    /// <summary>Medium parameters set with MEDIar_put, as "name parameter" = value.</summary>
    public Dictionary<string, string> MediumParameters { get; set; } = new();
    public string AutologMedium { get; set; }
    /// <summary>Lines that msg userdiag shows before the stand-in's own log.</summary>
    public List<string> Diagnostics { get; set; } = [];

    [JsonIgnore]
    public TextWriter LogWriter { get; set; }

    public static DbmState Load(string path)
    {
        return JsonSerializer.Deserialize<DbmState>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip });
    }

    public static string Error(int code, string id, string text) => $"ERR\n{code},{id}: {text}";

    public void Log(string line)
    {
        line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}";
        lock (_log)
            _log.Add(line);
        LogWriter?.WriteLine(line);
    }

    /// <summary>
    /// Runs one command (command words in any case) and returns the reply: "OK\n" and the text, or an
    /// error reply.
    /// </summary>
    public string Execute(string command)
    {
        Log("command " + command);
        var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string Arg(int i) => i < words.Length ? words[i].ToUpperInvariant() : "";
        lock (this)
        {
            switch (Arg(0))
            {
                case "INFO" when Arg(1) == "INSTANCE":
                    return Ok($"Name\t{Database}\nState\t{State}\nVersion\t{Version}\nRootDirectory\t{RootDirectory}");
                // State commands only overwrite the State string here, with no check of the
                // current state. A real DBM server changes the database kernel's operational state
                // and can refuse the change.
                case "DB_STANDBY":
                    return SetState("ADMIN");
                case "DB_ONLINE":
                    return SetState("ONLINE");
                case "DB_OFFLINE":
                    return SetState("OFFLINE");
                case "X_USER_SPEC_VERSION":
                    return Ok(Version);
                case "MSG" when Arg(1) == "USERDIAG":
                    return Ok(UserDiag());
                case "MEDIAR_PUT" when words.Length == 4:
                    MediumParameters[$"{words[1]} {words[2]}"] = words[3];
                    return Ok();
                case "PAUSE_OFF":
                case "UTIL_CONNECT":
                case "UTIL_RELEASE":
                    return Ok();
                case "AUTOLOG_CONFIG" when Arg(1) == "MEDIA" && words.Length >= 3:
                    return AutologConfig(words[2]);
                case "BACKUP_PREPARE":
                    return Ok(RunDirectory);
                case "PARAM_GETVOLSALL":
                    return Ok(string.Join("\n", Volumes.OrderBy(v => v.Kind).ThenBy(v => v.Number)
                        .Select(v => $"{v.Kind}\t{v.Number}\t{v.Type}\t{v.Size}\t{v.Path}")));
                case "MEDIUM_GETALL":
                    return Ok(string.Join("\n", Media.Select(m => $"{m.Name}\t{m.Path}\t{m.DeviceType}\t{m.BackupType}")));
                case "DBM_CONFIGGET" when Arg(1) == "ROOTDIRECTORY":
                    return Ok(RootDirectory);
                case "STATE":
                    return Ok(State);
                case "START":
                    if (Dropped || !Volumes.Any(v => v.Kind == "DATA"))
                        return Ok("OFFLINE");
                    State = "ONLINE";
                    return Ok("RUNNING");
                case "INIT" when Arg(1) == "CONFIG":
                    Volumes.RemoveAll(v => v.Kind == "DATA");
                    return Ok();
                case "UTIL_EXECUTE" when Arg(1) == "CLEAR" && Arg(2) == "CACHE":
                    return Ok();
                case "UTIL_EXECUTE" when Arg(1) == "ADD" && Arg(2) == "VOLUME" && words.Length >= 7
                                         && int.TryParse(words[3], out var number) && long.TryParse(words[^1], out var size):
                    Volumes.RemoveAll(v => v.Kind == "DATA" && v.Number == number);
                    Volumes.Add(new Volume { Kind = "DATA", Number = number, Path = string.Join(' ', words[4..^2]), Type = words[^2], Size = size });
                    return Ok();
                case "UTIL_EXECUTE" when Arg(1) == "DROP" && Arg(2) == "VOLUME" && int.TryParse(Arg(3), out var number):
                    return Volumes.RemoveAll(v => v.Kind == "DATA" && v.Number == number) > 0
                        ? Ok()
                        : Error(-24960, "ERR_VOLNOTFOUND", $"Data volume {number} not found");
                case "DROP" when Arg(1) == "DATABASE":
                    Dropped = true;
                    return Ok();
            }
        }

        return Error(40559, "ERR_COMMAND", "Unknown DBM command " + command);
    }

    private static string Ok(string text = "") => "OK\n" + text;

    private string SetState(string state)
    {
        State = state;
        return Ok();
    }

    private string AutologConfig(string name)
    {
        var medium = Media.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (medium == null)
            return Error(-24920, "ERR_AUTOLOG", $"Medium {name} not found");
        if (medium.AutologInUse)
            return Error(-24920, "ERR_AUTOLOG", "AUTOLOG configuration failed\n" +
                                                $"-24926,ERR_AUTOLOGINUSE: Medium {name} is in use by a running autolog");
        if (medium.AutologConfigured)
            return Error(-24920, "ERR_AUTOLOG", "AUTOLOG config already exists for at least one of the volumes");
        medium.AutologConfigured = true;
        AutologMedium = medium.Name;
        return Ok();
    }

    private string UserDiag()
    {
        lock (_log)
            return string.Join("\n", Diagnostics.Concat(_log).Append(PidFilesLocked
                ? $"PID files of {Database} are locked by other processes"
                : $"PID files of {Database} are free"));
    }

    public class Volume
    {
        /// <summary>DATA or LOG.</summary>
        public string Kind { get; set; } = "DATA";
        public int Number { get; set; }
        public string Type { get; set; } = "F";
        public long Size { get; set; }
        public string Path { get; set; } = "";
    }

    public class Medium
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string DeviceType { get; set; } = "FILE";
        /// <summary>DATA, LOG or AUTO (an AUTOLOG medium).</summary>
        public string BackupType { get; set; } = "LOG";
        public bool AutologInUse { get; set; }
        public bool AutologConfigured { get; set; }
    }
}
