using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

#nullable enable

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     Thaws the writer after a snapshot backup.
/// </summary>
[WriterCommand(WriterCommands.Thaw)]
public class ThawCommand : SessionCommand, IVssBackupCommand
{
}
