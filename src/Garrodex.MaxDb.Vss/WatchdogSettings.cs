/*
 * Watchdog check interval, startup delay and grace period in minutes, plus a retry count; the
 * defaults are 2, 2, 5 and 3.
 */
namespace Garrodex.MaxDb.Vss;

public class WatchdogSettings
{
    [Option]
    public int CheckIntervalMinutes { get; set; } = 2;

    [Option]
    public int StartupDelayMinutes { get; set; } = 2;

    [Option]
    public int GracePeriodMinutes { get; set; } = 5;

    [Option]
    public int MaxRetries { get; set; } = 3;
}
