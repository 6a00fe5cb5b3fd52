namespace Garrodex.MaxDb.Vss.Session.Logging;

using System;
using System.Collections.Generic;
using System.Text.Json;
using Newtonsoft.Json.Linq;

/// <summary>
///     The session log file the writer writes and the log viewer reads.
/// </summary>
public class SessionLogData
{
    public const string CurrentVersion = "2.0";

    /// <summary>
    ///     Options that read and write entries through SessionLogEntryConverter.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new SessionLogEntryConverter() } };

    public string Version { get; set; } = CurrentVersion;
    public string DbName { get; set; } = "";
    public Guid SessionId { get; set; }
    public SessionLogType LogType { get; set; }
    public string? SubType { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public SessionResult Result { get; set; }

    [Newtonsoft.Json.JsonProperty(ItemConverterType = typeof(NewtonsoftEntryConverter))]
    public List<SessionLogEntry> Entries { get; set; } = new();

    /// <summary>
    ///     Lets Json.NET readers, such as the log viewer, take each entry through SessionLogEntryConverter.
    /// </summary>
    private class NewtonsoftEntryConverter : Newtonsoft.Json.JsonConverter<SessionLogEntry>
    {
        public override bool CanWrite => false;

        public override SessionLogEntry? ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType,
            SessionLogEntry? existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer) =>
            JsonSerializer.Deserialize<SessionLogEntry>(JToken.Load(reader).ToString(), JsonOptions);

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, SessionLogEntry? value,
            Newtonsoft.Json.JsonSerializer serializer) => throw new NotSupportedException();
    }
}
