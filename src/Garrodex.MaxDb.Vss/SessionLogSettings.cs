/*
 * Session-logging options exposed through ISessionLogSettings, with a text dump.
 */
using System.Text;

namespace Garrodex.MaxDb.Vss;

public class SessionLogSettings : ISessionLogSettings
{
    [Option]
    public bool Enabled { get; set; }
    [Option]
    public int MaxFiles { get; set; }
    [Option]
    public int CleanupTime { get; set; }
    [Option]
    public bool WriteIndented { get; set; }

    public void DumpSettings(StringBuilder sb, int deep)
    {
        // Each line is prefixed with deep dots. The last two lines put a space before the colon,
        // for example "..MaxFiles: 10" but "..CleanupTime : 30".
        var delimiter = new string('.', deep);

        sb.AppendLine($"{delimiter}{nameof(Enabled)}: {Enabled}");
        sb.AppendLine($"{delimiter}{nameof(MaxFiles)}: {MaxFiles}");
        sb.AppendLine($"{delimiter}{nameof(CleanupTime)} : {CleanupTime}");
        sb.AppendLine($"{delimiter}{nameof(WriteIndented)} : {WriteIndented}");
    }
}
