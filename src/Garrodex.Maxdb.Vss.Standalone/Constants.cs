/// <summary>
/// Names of session log operations and sub types, and the backup metadata file name.
/// </summary>
internal static class Constants
{
    public const string MetadataFileName = "dbm.vsswriter.metadata.json";
    public const string HandlesSubTypeStandardRestore = "StandardRestore";
    public const string HintUnmanagedRestore = "Unmanaged restore: the metadata comes from a file, not from a VSS requester.";
    public const string OperationCreateRestoreSession = "Create restore session";
    public const string OperationGettingMetaData = "Getting metadata";
    public const string OperationExecutingPreCommand = "Executing pre-restore commands";
    public const string OperationCancellingSnapshotBackup = "Cancelling snapshot backup";
    public const string OperationStartingSnapshotBackup = "Starting snapshot backup";
}
