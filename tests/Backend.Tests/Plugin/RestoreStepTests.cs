/*
 * Runs the restore handlers against StandIn. The tests check the stub's volumes and recorded
 * commands, files on disk, and the restore session log the handlers write as JSON under the data
 * path. Metadata builds the JSON backup description that UnmanagedRestoreCommand reads from a file
 * and PreRestoreCommand takes from a component's BackupMetadata. The unmanaged tests vary whether
 * the described volumes match the database's, where the file is found and which database it names.
 * The pre-restore tests cover the DbDataVolumes component.
 */
using System.Data;
using System.Text.Json;
using Garrodex.MaxDb.Dbm.Exceptions;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Session;
using Garrodex.MaxDb.Vss.Session.Logging;
using Garrodex.Vss;
using SimpleInjector;

using static WriterHost;

namespace Backend.Tests.Plugin;

[Collection(StandIn.Collection)]
public class RestoreStepTests
{
    private static readonly Guid Id = Guid.NewGuid();

    /// <summary>
    /// Serializes an anonymous object, so the JSON property names are exactly the member names
    /// shown. MediaName is fixed to BACKUP_VSS, and snapshot sets Options.SnapshotBackup.
    /// </summary>
    private static string Metadata(string database, bool snapshot, params MetadataVolume[] volumes) =>
        JsonSerializer.Serialize(new
        {
            DatabaseName = database, Options = new { SnapshotBackup = snapshot, MediaName = "BACKUP_VSS" },
            Volumes = volumes.Select(v => new { v.Number, v.Path, v.Size, v.Type })
        });

    /// <summary>
    /// Size 1000 matches the size StandIn gives its own volumes, so Volumes(standIn) describes them
    /// exactly.
    /// </summary>
    private record MetadataVolume(int Number, string Path, long Size = 1000, string Type = "F");

    private static MetadataVolume[] Volumes(StandIn standIn) =>
        standIn.State.Volumes.Select(v => new MetadataVolume(v.Number, v.Path)).ToArray();

    /// <summary>
    /// The path is where the file session log writer puts restore logs. A missing file makes
    /// File.ReadAllText throw, failing the test.
    /// </summary>
    private static SessionLogData SessionFile(StandIn standIn) => JsonSerializer.Deserialize<SessionLogData>(
        File.ReadAllText(Path.Combine(standIn.DataPath, "sessions", "restore", Id + ".json")), SessionLogData.JsonOptions)!;

    /// <summary>
    /// Keeps only DATA volumes, sorted by number and rendered as "number path", so lists compare by
    /// value whatever order the stub holds them in.
    /// </summary>
    private static string[] DataVolumes(StandIn standIn) =>
        standIn.State.Volumes.Where(v => v.Kind == "DATA").OrderBy(v => v.Number).Select(v => $"{v.Number} {v.Path}").ToArray();

    [Fact]
    public async Task UnmanagedRestoreWithMatchingVolumesReleasesTheDatabase()
    {
        using var standIn = new StandIn();
        var file = Path.Combine(standIn.Root, "metadata.json");
        File.WriteAllText(file, Metadata(standIn.Database, false, Volumes(standIn)));
        var before = DataVolumes(standIn);

        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id, MetadataPath = file });

        // With matching metadata the file is consumed, the volumes stay as they were, util_connect
        // is never sent and the database is released. The security step only logs a warning, which
        // makes the result CompletedWithWarnings.
        Assert.False(File.Exists(file));
        Assert.Equal(before, DataVolumes(standIn));
        Assert.DoesNotContain("command util_connect", standIn.SentCommands());
        Assert.True(standIn.State.Dropped);
        var log = SessionFile(standIn);
        Assert.NotEqual(DateTime.MinValue, log.EndTime);
        Assert.Contains(log.Entries, e => e.Message == "The database security could not be fixed.");
        Assert.Equal(SessionResult.CompletedWithWarnings, log.Result);
    }

    [Fact]
    public async Task UnmanagedRestoreResolvesRelativeVolumesUnderARootDirectoryNamedWithOk()
    {
        using var standIn = new StandIn();
        // The stub's volume path is relative while the metadata gives the absolute path under
        // RootDirectory. Resolving one against the other makes them match, so nothing is
        // reconfigured.
        standIn.State.RootDirectory = Path.Combine(standIn.Root, "BOOKS");
        standIn.State.Volumes = [new() { Number = 1, Size = 1000, Path = "DISKD0001" }];
        var file = Path.Combine(standIn.Root, "metadata.json");
        File.WriteAllText(file, Metadata(standIn.Database, false, new MetadataVolume(1, Path.Combine(standIn.State.RootDirectory, "DISKD0001"))));

        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id, MetadataPath = file });

        Assert.DoesNotContain("command util_connect", standIn.SentCommands());
        Assert.True(standIn.State.Dropped);
    }

    [Fact]
    public async Task UnmanagedRestoreWithOtherVolumesDropsAndAddsThem()
    {
        using var standIn = new StandIn();
        var file = Path.Combine(standIn.Root, "metadata.json");
        // Path and size differ from the stub's two volumes, so the restore replaces them with the
        // one described volume and sends util_connect to do it.
        File.WriteAllText(file, Metadata(standIn.Database, false, new MetadataVolume(1, "/restored/DISKD0001", 2000)));

        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id, MetadataPath = file });

        Assert.Equal(["1 /restored/DISKD0001"], DataVolumes(standIn));
        Assert.Contains("command util_connect", standIn.SentCommands());
    }

    [Fact]
    public async Task UnmanagedRestoreWithAMissingMetadataFileEndsAndClosesItsLog()
    {
        using var standIn = new StandIn();
        var before = DataVolumes(standIn);

        // Missing metadata ends the restore without touching volumes or releasing the database,
        // but the log is still closed with an end time.
        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id, MetadataPath = "/no/such/metadata.json" });

        Assert.Equal(before, DataVolumes(standIn));
        Assert.False(standIn.State.Dropped);
        Assert.NotEqual(DateTime.MinValue, SessionFile(standIn).EndTime);
    }

    [Fact]
    public async Task MetadataComesFromTheFirstDataVolumeFolderBeforeTheDataPathAndBothAreDeleted()
    {
        using var standIn = new StandIn();
        // Without MetadataPath the handler looks in the first data volume's folder before the data
        // path. The two files describe different volumes, so matching volumes prove the
        // volume-folder file won.
        var inVolumeFolder = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(standIn.State.Volumes[0].Path)!).FullName, "dbm.vsswriter.metadata.json");
        var inDataPath = Path.Combine(standIn.DataPath, "dbm.vsswriter.metadata.json");
        File.WriteAllText(inVolumeFolder, Metadata(standIn.Database, false, Volumes(standIn)));
        File.WriteAllText(inDataPath, Metadata(standIn.Database, false, new MetadataVolume(1, "/old")));

        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id });

        Assert.False(File.Exists(inVolumeFolder) || File.Exists(inDataPath));
        Assert.DoesNotContain("command util_connect", standIn.SentCommands());
        Assert.True(standIn.State.Dropped);
    }

    [Fact]
    public async Task VolumesOfAnotherDatabaseAreRenamedAndASnapshotErrorLandsInTheLog()
    {
        using var standIn = new StandIn();
        var old = new MetadataVolume(1, Path.Combine(standIn.Root, "OLDDB", "DISKD0001"));
        Directory.CreateDirectory(Path.GetDirectoryName(old.Path)!);
        File.WriteAllText(old.Path, "data");
        var file = Path.Combine(standIn.Root, "metadata.json");
        // The metadata names OLDDB and asks for a snapshot. The volume's path contains OLDDB and
        // is renamed to the current database name.
        File.WriteAllText(file, Metadata("OLDDB", true, old));

        await Handle(standIn.Container(), new UnmanagedRestoreCommand { SessionId = Id, MetadataPath = file });

        var renamed = old.Path.Replace("OLDDB", standIn.Database);
        Assert.True(File.Exists(renamed) && !File.Exists(old.Path));
        Assert.Equal([$"1 {renamed}"], DataVolumes(standIn));
        var log = SessionFile(standIn);
        Assert.Equal(SessionResult.Failed, log.Result);
        // The stub rejects the snapshot step's command as unknown. The error entry fails the log,
        // and the database is not released.
        Assert.Contains(log.Entries, e => e is SessionEventLogEntry { Type: SessionEventLogEntryType.Error } error && error.Message.Contains("Unknown DBM command"));
        Assert.False(standIn.State.Dropped);
    }

    /// <summary>
    /// Builds a component-mode pre-restore for the given components under the shared Id.
    /// </summary>
    private static PreRestoreCommand PreRestore(params VssComponent[] components) => new()
    {
        SessionId = Id, Writer = new VssWriter { ComponentsSelected = true },
        WriterComponents = new VssWriterComponents { Components = components }
    };

    [Fact]
    public async Task PrepareRestoreOfAHaltedServerConfiguresTheDataVolumeComponentsVolumes()
    {
        using var standIn = new StandIn();
        (standIn.State.State, standIn.State.Volumes) = ("OFFLINE", []);
        // The database starts OFFLINE with no volumes. The DbDataVolumes metadata makes the
        // handler send INIT CONFIG, add the described volume and bring the database ONLINE.
        var metadata = Metadata(standIn.Database, false, new MetadataVolume(1, "/restored/DISKD0001"));

        await Handle(standIn.Container(), PreRestore(new VssComponent { ComponentName = "DbDataVolumes", BackupMetadata = metadata }));

        Assert.Equal(["1 /restored/DISKD0001"], DataVolumes(standIn));
        Assert.Contains("command INIT CONFIG", standIn.SentCommands());
        Assert.Equal("ONLINE", standIn.State.State);
    }

    [Fact]
    public async Task PrepareRestoreWithoutTheDataVolumeComponentSkipsAndClosesItsLog()
    {
        using var standIn = new StandIn();
        var container = standIn.Container();

        await Handle(container, PreRestore(new VssComponent { ComponentName = "Other" }));

        // Without DbDataVolumes the handler never queries the state, yet still closes its log.
        Assert.DoesNotContain("command STATE", standIn.SentCommands());
        Assert.NotEqual(DateTime.MinValue, SessionFile(standIn).EndTime);
        var withoutMetadata = PreRestore(new VssComponent { ComponentName = "DbDataVolumes" });
        // A fresh id gives the second command a session of its own.
        withoutMetadata.SessionId = Guid.NewGuid();
        // DbDataVolumes without BackupMetadata has nothing to restore from and throws
        // DataException.
        await Assert.ThrowsAsync<DataException>(() => Handle(container, withoutMetadata));
    }
}
