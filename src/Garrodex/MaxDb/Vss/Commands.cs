/*
 * Declares three command classes with no members of their own, each bound by its WriterCommand
 * attribute to one writer step.
 */
namespace Garrodex.MaxDb.Vss
{


    /// <summary>
    /// Derives from SessionCommand, unlike the two below.
    /// </summary>
    [WriterCommand(WriterCommands.PrepareForSnapshot)]

    public class PrepareSnapshotCommand: SessionCommand, IVssBackupCommand
    {
    }

    [WriterCommand(WriterCommands.PrepareForBackup)]
    public class PrepareBackupCommand : BackupMetadataCommand, IVssBackupCommand
    {
    }


    [WriterCommand(WriterCommands.PostSnapshot)]
    public class PostSnapshotCommand : BackupMetadataCommand, IVssBackupCommand
    {
    }
}
