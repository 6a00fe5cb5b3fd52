using System.Text.Json.Serialization;
using Garrodex.MaxDb.Vss.Session.Logging;

#nullable enable

namespace Garrodex.MaxDb.Vss;

/// <summary>
///     Records verify result events in the history table.
/// </summary>
public class VerifyHistoryCommand : SessionCommand
{
}
