namespace Garrodex.MaxDb.Vss;

/// <summary>
/// Log backup options of the writer.
/// </summary>
public interface ILogSettings
{
    string? MediaName { get; }
    bool BackupBeforeSnapshot { get; }
    bool BackupOnBackupComplete { get; }
    LogTruncateMode TruncateOnBackupComplete { get; }
}
