namespace Garrodex.MaxDb.Vss.Session.Logging;

using System;
using System.Text.Json.Serialization;

/// <summary>
///     One entry of a session log; Level is its depth below the session, ParentId the operation it belongs to.
/// </summary>
public abstract class SessionLogEntry
{
    public int Sequence { get; set; }
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }
    public int Level { get; set; }
    public string Message { get; set; } = "";
    public object? Data { get; set; }
    public virtual bool IsOperation => false;
}

/// <summary>
///     An information, warning or error; its type is written as "@type", which marks event entries.
/// </summary>
public class SessionEventLogEntry : SessionLogEntry
{
    [JsonPropertyName("@type")]
    [Newtonsoft.Json.JsonProperty("@type")]
    public SessionEventLogEntryType Type { get; set; }
}

/// <summary>
///     An operation: its entries follow with a deeper level, and it ends with a result.
/// </summary>
public class SessionLogOperationEntry : SessionLogEntry
{
    public override bool IsOperation => true;
    public DateTime Started { get; set; }
    public DateTime Finisched { get; set; }
    public bool Running { get; set; }
    public SessionOperationResult Result { get; set; }
}
