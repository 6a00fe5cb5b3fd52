#nullable enable

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     Truncates the log files.
/// </summary>
public class TruncateLogFilesCommand : SessionCommand
{
}
