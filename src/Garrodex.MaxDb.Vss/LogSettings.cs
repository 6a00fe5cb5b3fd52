/*
 * Log backup options, marked as options and exposed through ILogSettings, with a method that
 * writes them out as text.
 */
using System.Text;

namespace Garrodex.MaxDb.Vss;

public class LogSettings : ILogSettings
{
    [Option]
    public string? MediaName { get; set; }

    [Option]
    public bool BackupBeforeSnapshot { get; set; }

    [Option]
    public bool BackupOnBackupComplete { get; set; }

    [Option]
    public LogTruncateMode TruncateOnBackupComplete { get; set; }

    public void DumpSettings(StringBuilder sb, int deep)
    {
        // deep sets how many dots prefix each line, so deep 2 gives "..MediaName: x". A negative
        // deep makes the string constructor throw ArgumentOutOfRangeException.
        var delimiter = new string('.', deep);

        sb.AppendLine($"{delimiter}{nameof(MediaName)}: {MediaName}");
        sb.AppendLine($"{delimiter}{nameof(BackupBeforeSnapshot)}: {BackupBeforeSnapshot}");
        sb.AppendLine($"{delimiter}{nameof(BackupOnBackupComplete)}: {BackupOnBackupComplete}");
        sb.AppendLine($"{delimiter}{nameof(TruncateOnBackupComplete)}: {TruncateOnBackupComplete}");
    }
}
