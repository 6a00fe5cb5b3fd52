/*
 * Free-space monitor options: an on/off switch plus warning and critical thresholds in megabytes,
 * defaulting to 500 and 100.
 */
namespace Garrodex.MaxDb.Vss;

public class FreeSpaceMonitorSettings
{
    [Option]
    public bool Enabled { get; set; }

    [Option]
    public int WarningThresholdMb { get; set; } = 500;

    [Option]
    public int CriticalThresholdMb { get; set; } = 100;
}
