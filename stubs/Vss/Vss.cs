// Stand-in for the Windows VSS layer the writer service runs on (not available here): the enums, the writer,
// its components and the metadata object that the plug-in's commands carry. The metadata records what is added.
namespace Garrodex.Vss
{
    public enum VssBackupType { Undefined, Full, Incremental, Differential, Log, Copy, Other }

    public enum VssComponentType { Undefined, Database, FileGroup }

    [Flags]
    public enum VssComponentFlags { None = 0, BACKUP_RECOVERY = 1 }

    public enum VssRestoreMethod { Undefined, RESTORE_IF_CAN_REPLACE }

    public enum VssWriterRestore { Undefined, ALWAYS }

    [Flags]
    public enum VssFileSpecificationBackupType { None = 0, ALL_BACKUP_REQUIRED = 1, ALL_SNAPSHOT_REQUIRED = 2 }

    /// <summary>
    /// The writer as the requester drives it: whether components were selected, and the backup type.
    /// </summary>
    public class VssWriter
    {
        public bool ComponentsSelected { get; set; }
        public VssBackupType BackupType { get; set; } = VssBackupType.Full;

        public bool AreComponentsSelected() => ComponentsSelected;

        public VssBackupType GetBackupType() => BackupType;
    }

    public class VssComponent
    {
        public string ComponentName { get; set; } = "";
        public string? LogicalPath { get; set; }
        public IReadOnlyList<string>? BackupOptions { get; set; }
        public bool BackupSucceeded { get; set; }
        public string? BackupMetadata { get; set; }
    }

    public class VssWriterComponents
    {
        public IList<VssComponent> Components { get; set; } = new List<VssComponent>();
    }

    /// <summary>
    /// Writer metadata of an identify: every call is recorded as one readable line.
    /// </summary>
    public class VssWriterMetadata
    {
        public List<string> Entries { get; } = new();

        public void AddComponent(VssComponentType type, string? logicalPath, string componentName, string caption,
            bool restoreMetadata, bool notifyOnBackupComplete, bool selectable, bool selectableForRestore,
            VssComponentFlags flags) =>
            Entries.Add($"Component {type} {logicalPath}\\{componentName} '{caption}' {flags}");

        public void SetRestoreMethod(VssRestoreMethod method, string? service, VssWriterRestore writerRestore,
            bool rebootRequired) => Entries.Add($"RestoreMethod {method} {writerRestore}");

        public void AddDatabaseFiles(string? logicalPath, string databaseName, string path, string filespec,
            VssFileSpecificationBackupType backupType) =>
            Entries.Add($"DatabaseFiles {databaseName}: {Path.Combine(path, filespec)} {backupType}");

        public void AddDatabaseLogFiles(string? logicalPath, string databaseName, string path, string filespec,
            VssFileSpecificationBackupType backupType) =>
            Entries.Add($"DatabaseLogFiles {databaseName}: {Path.Combine(path, filespec)} {backupType}");

        public void AddFilesToFileGroup(string? logicalPath, string groupName, string path, string filespec,
            bool recursive, string alternateLocation, VssFileSpecificationBackupType backupType) =>
            Entries.Add($"FileGroupFiles {groupName}: {Path.Combine(path, filespec)} {backupType}");
    }
}
