/*
 * Answers a VSS identify request by describing a test database and a file group in the writer
 * metadata. It registers a database component and sets the restore method. It makes sure the data
 * file, the log file and the test directory's files exist on disk. Each path is then passed
 * through PathResolver.LinuxCheck and added as a database, log or file-group entry. Every metadata
 * call is skipped when Metadata is null, but the files and directory are still created.
 */
using System.IO;
using System.Threading.Tasks;
using Garrodex.MaxDb.Vss;
using Garrodex.Vss;

// ReSharper disable once CheckNamespace
internal sealed class VssIdentifyCommandHandler
    : IAsyncCommandHandler<IdentifyCommand>
{
    private readonly IAsyncCommandHandler<IdentifyCommand> _coreIdentifyCommandHandler;

    public VssIdentifyCommandHandler(IAsyncCommandHandler<IdentifyCommand> coreIdentifyCommandHandler)
    {
        _coreIdentifyCommandHandler = coreIdentifyCommandHandler;
    }

    public Task HandleAsync(IdentifyCommand command)
    {
        // This registers the Database component "testdb"; the later AddDatabaseFiles and
        // AddDatabaseLogFiles calls name the same component.
        command.Metadata?.AddComponent(VssComponentType.Database, null, "testdb", @"F:\DEV\garrodex\VssWriter\TestVssWriter\", false,
            true, true, true,
            VssComponentFlags.BACKUP_RECOVERY);

        command.Metadata?.SetRestoreMethod(VssRestoreMethod.RESTORE_IF_CAN_REPLACE, null, VssWriterRestore.ALWAYS, false);

        // File.Create returns an open FileStream, disposed at once so the empty file is not held.
        if (!File.Exists(@"F:\DEV\DB_ZCZ\DATA\DATA_000001"))
        {
            File.Create(@"F:\DEV\DB_ZCZ\DATA\DATA_000001").Dispose();
        }

        if (!File.Exists(@"F:\DEV\DB_ZCZ\LOGBACKUP\LOGBACKUP_WRIT_VSS"))
        {
            File.Create(@"F:\DEV\DB_ZCZ\LOGBACKUP\LOGBACKUP_WRIT_VSS").Dispose();
        }

        // FullName gives an absolute path that LinuxCheck may rewrite through its ref argument, so
        // the FileInfo is rebuilt to make DirectoryName and Name match the result.
        var dataFile = new FileInfo(@"F:\DEV\DB_ZCZ\DATA\DATA_000001");
        var fname = dataFile.FullName;
        PathResolver.LinuxCheck(ref fname, null);
        dataFile = new FileInfo(fname);

        // The data file is marked as needing both a backup and a snapshot, with the two flags
        // combined by bitwise OR.
        command.Metadata?.AddDatabaseFiles(
            null,
            "testdb",
            dataFile.DirectoryName,
            dataFile.Name,
            VssFileSpecificationBackupType.ALL_BACKUP_REQUIRED | VssFileSpecificationBackupType.ALL_SNAPSHOT_REQUIRED);

        // The log file goes through the same resolve-and-rebuild steps as the data file before it
        // is added.
        var logInfo = new FileInfo(@"F:\DEV\DB_ZCZ\LOGBACKUP\LOGBACKUP_WRIT_VSS");
        fname = logInfo.FullName;
        PathResolver.LinuxCheck(ref fname, null);
        logInfo = new FileInfo(fname);

        command.Metadata?.AddDatabaseLogFiles(
            null,
            "testdb",
            logInfo.DirectoryName,
            logInfo.Name,
            VssFileSpecificationBackupType.ALL_BACKUP_REQUIRED | VssFileSpecificationBackupType.ALL_SNAPSHOT_REQUIRED);

        // The directory has to exist before MAXFILE and MINFILE can be created inside it.
        if (!Directory.Exists(@"F:\DEV\DB_ZCZ\TESTDIR"))
        {
            Directory.CreateDirectory(@"F:\DEV\DB_ZCZ\TESTDIR");
        }

        if (!File.Exists(@"F:\DEV\DB_ZCZ\TESTDIR\MAXFILE"))
        {
            File.Create(@"F:\DEV\DB_ZCZ\TESTDIR\MAXFILE").Dispose();
        }

        if (!File.Exists(@"F:\DEV\DB_ZCZ\TESTDIR\MINFILE"))
        {
            File.Create(@"F:\DEV\DB_ZCZ\TESTDIR\MINFILE").Dispose();
        }

        var maxInfo = new DirectoryInfo(@"F:\DEV\DB_ZCZ\TESTDIR");
        var dname = maxInfo.FullName;
        PathResolver.LinuxCheck(ref dname, null);
        maxInfo = new DirectoryInfo(dname);

        // This registers a FileGroup component; AddFilesToFileGroup below passes the same first
        // two arguments, which tie its files to this component.
        command.Metadata?.AddComponent(VssComponentType.FileGroup,
            @"F:\DEV\DB_ZCZ\TESTDIR", "MILESTONE", "GROUP", false, true, true, true,
            VssComponentFlags.BACKUP_RECOVERY);
        // The *.* pattern matches every file name in the directory, including MAXFILE and MINFILE;
        // unlike the database files, only backup is required here, not snapshot.
        command.Metadata?.AddFilesToFileGroup(
            @"F:\DEV\DB_ZCZ\TESTDIR",
            "MILESTONE",
            maxInfo.FullName,
            "*.*",
            false,
            maxInfo.FullName,
            VssFileSpecificationBackupType.ALL_BACKUP_REQUIRED);

        // All the work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }
}
