using Garrodex.Vss;

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     A writer command that belongs to one session, the VSS backup components id.
/// </summary>
public class SessionCommand
{
    public Guid SessionId { get; set; }
}

/// <summary>
///     A session command that carries the writer and its selected components.
/// </summary>
public class BackupMetadataCommand : SessionCommand
{
    public VssWriter Writer { get; set; } = new();

    public VssWriterComponents? WriterComponents { get; set; }
}

/// <summary>
///     Marks the commands that drive a VSS backup.
/// </summary>
public interface IVssBackupCommand
{
}

/// <summary>
///     Ties a command type to the writer command it carries.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class WriterCommandAttribute(WriterCommands command) : Attribute
{
    public WriterCommands Command { get; } = command;
}
