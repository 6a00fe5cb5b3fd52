/*
 * Notification configuration: named channels that say where messages go and which events trigger
 * them, plus named credential entries holding the auth mode, username and token-endpoint data.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace Garrodex.MaxDb.Vss;

public class NotificationSettings
{
    /// <summary>
    /// Both arrays start empty rather than null when nothing sets them.
    /// </summary>
    public ChannelSettings[] Channels { get; set; } = System.Array.Empty<ChannelSettings>();
    public CredentialSettings[] Credentials { get; set; } = System.Array.Empty<CredentialSettings>();
}

public class CredentialSettings
{
    public string Name { get; set; } = "";
    public string AuthMode { get; set; } = "Basic";
    public string? Username { get; set; }
    public string? TokenEndpoint { get; set; }
    public string? ClientId { get; set; }
    public string? Scope { get; set; }
}

public class ChannelSettings
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Url { get; set; }
    public string? Host { get; set; }
    /// <summary>
    /// Port 587 with UseTls on are the defaults when a channel does not set them.
    /// </summary>
    public int Port { get; set; } = 587;
    public bool UseTls { get; set; } = true;
    public string? CredentialName { get; set; }
    public string From { get; set; } = "";
    public string[]? To { get; set; }

    /// <summary>
    /// Unless overridden, a channel reacts only to BackupFailed and RestoreFailed.
    /// </summary>
    public NotificationEventType[] Events { get; set; } =
    [
        NotificationEventType.BackupFailed,
        NotificationEventType.RestoreFailed
    ];
}
