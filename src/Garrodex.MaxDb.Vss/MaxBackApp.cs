/*
 * Names the VssWriter, LogViewer and Watchdog applications, plus a common value.
 */
namespace Garrodex.MaxDb.Vss;

public enum MaxBackApp
{
    VssWriter,
    LogViewer,
    Watchdog,
    common
}
