/*
 * Reads a session log entry by checking whether the JSON object has an "@type" property and
 * deserializing to the matching concrete type; writes using the value's runtime type.
 */
namespace Garrodex.MaxDb.Vss.Session.Logging;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
///     Converts polymorphic session log entries to and from JSON.
/// </summary>
public class SessionLogEntryConverter : JsonConverter<SessionLogEntry>
{
    /// <inheritdoc cref="JsonConverter.Read" />
    public override SessionLogEntry? Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing the whole value first lets the property check look ahead before choosing a type.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Only the presence of "@type" matters, not its value.
        if (root.TryGetProperty("@type", out _))
            return JsonSerializer.Deserialize<SessionEventLogEntry>(root.GetRawText(), options);

        return JsonSerializer.Deserialize<SessionLogOperationEntry>(root.GetRawText(), options);
    }

    /// <inheritdoc cref="JsonConverter.Write" />
    public override void Write(Utf8JsonWriter writer, SessionLogEntry value, JsonSerializerOptions options)
    {
        // Passing the runtime type keeps the subclass's own members in the output.
        JsonSerializer.Serialize(writer, value, value.GetType(), options);
    }
}
