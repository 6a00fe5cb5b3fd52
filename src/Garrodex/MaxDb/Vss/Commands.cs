namespace Garrodex.MaxDb.Vss
{


    /// <summary>
    /// The attribute ties each command type to the writer command it carries.
    /// </summary>
    [WriterCommand(WriterCommands.PrepareForSnapshot)]

    public class PrepareSnapshotCommand: SessionCommand, IVvsBackupCommand
    {
    }

    [WriterCommand(WriterCommands.PrepareForBackup)]
    public class PrepareBackupCommand : BackupMetadataCommand, IVvsBackupCommand
    {
    }


    [WriterCommand(WriterCommands.PostSnapshot)]
    public class PostSnapshotCommand : BackupMetadataCommand, IVvsBackupCommand
    {
    }
}
