using Garrodex.Vss;
using SimpleInjector;

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     A writer plug-in: the writer service hands it its container to register its services and handlers.
/// </summary>
public interface IPlugin
{
    void Bootstrap(Container container, bool sandboxMode);
}

/// <summary>
///     Handles one kind of writer command.
/// </summary>
public interface IAsyncCommandHandler<TCommand>
{
    Task HandleAsync(TCommand command);
}

/// <summary>
///     Asks the writer for its metadata: its components and their files.
/// </summary>
public class IdentifyCommand
{
    public VssWriterMetadata Metadata { get; set; } = new();
}

public class PreRestoreCommand : BackupMetadataCommand
{
}

public class PostRestoreCommand : SessionCommand
{
}

/// <summary>
///     Restores the database from the metadata file a backup left, outside a VSS restore.
/// </summary>
public class UnmanagedRestoreCommand : SessionCommand
{
    public string? MetadataPath { get; set; }
}

public class BackupLogVolumesCommand : SessionCommand
{
    public bool RunsAfterDataBackup { get; set; }
}

public class CancelSnapshotBackupCommand : SessionCommand
{
}

public class FinishSnapshotBackupCommand : SessionCommand
{
    public bool DatabaseBackupCompleted { get; set; }
}
