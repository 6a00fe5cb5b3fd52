using DbmServerStub;
using Garrodex.MaxDb.Dbm;
using Garrodex.MaxDb.Vss;
using SimpleInjector;

namespace Backend.Tests.Plugin;

/// <summary>
/// A database served by the DBM stand-in where the plug-in looks for it (this machine, port 7210), with the
/// writer's credentials in the database's data path: two data volumes and two log media, LOG1 (AUTOLOG) and
/// LOG2 (in use by a running autolog).
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string Collection = "DBM stand-in on port 7210";
    private readonly DbmServer _server;

    public StandIn()
    {
        Directory.CreateDirectory(DataPath);
        File.WriteAllText(Path.Combine(DataPath, WriterConfigurationService.CredentialsFileName),
            "<credentials><Username>DBADMIN</Username><Password>secret</Password></credentials>");
        State = new DbmState
        {
            Database = Database, User = "DBADMIN", Password = "secret", State = "ONLINE", RootDirectory = Root,
            RunDirectory = Directory.CreateDirectory(Path.Combine(Root, "run")).FullName,
            Volumes = [Volume(1, "DISKD0001"), Volume(2, "DISKD0002")],
            Media = [new() { Name = "LOG1", BackupType = "AUTO" }, new() { Name = "LOG2", AutologInUse = true }]
        };
        _server = new DbmServer(State, DbAdminClientSettings.DefaultPort).Start();
    }

    public string Database { get; } = "PT" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
    public string Root { get; } = Directory.CreateTempSubdirectory("plugin-tests").FullName;
    public string DataPath => new FileSystemService().GetDataPath(Database);
    public DbmState State { get; }

    public DbmState.Volume Volume(int number, string name) =>
        new() { Number = number, Size = 1000, Path = Path.Combine(Root, Database, name) };

    /// <summary>
    /// The writer service's container in normal mode, after the database's own settings file is written.
    /// </summary>
    public Container Container(string commandsJson = null)
    {
        if (commandsJson != null)
            File.WriteAllText(Path.Combine(DataPath, "dbm.vsswriter.json"),
                """{"maxdb-vss-writer":{"commands":""" + commandsJson + "}}");
        return WriterHost.BuildContainer(Database, false);
    }

    public string SentCommands() => State.Execute("msg userdiag");

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(Root, true);
        Directory.Delete(DataPath, true);
    }
}

[CollectionDefinition(StandIn.Collection)]
public class StandInCollection;
