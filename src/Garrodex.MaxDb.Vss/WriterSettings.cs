/*
 * Top-level writer configuration: scalar options plus nested sections for log, session log, backup
 * monitor and free-space monitor settings. Where the C# property name differs from the stored key,
 * the same key is given to Option, JsonPropertyName and ConfigurationKeyName so all readers agree.
 * IWriterSettings sees the log sections through explicit members, and DumpSettings renders a
 * dotted text view.
 */
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;

namespace Garrodex.MaxDb.Vss;

public class WriterSettings : IWriterSettings
{
    /// <summary>
    /// Carries no Option attribute, unlike the settings below it.
    /// </summary>
    public bool NeedsConfigUpgrade { get; set; }

    [Option]
    public ConfigSet ConfigSet { get; set; }

    [Option]
    public string? MediaName { get; set; }

    [Option]
    public bool EnableAutoRecovery { get; set; }

    /// <summary>
    /// Renaming the C# property leaves the key CopyDataVolumeBehaviour unchanged, but the three
    /// attribute names must stay identical.
    /// </summary>
    [Option("CopyDataVolumeBehaviour")]
    [JsonPropertyName("CopyDataVolumeBehaviour")]
    [ConfigurationKeyName("CopyDataVolumeBehaviour")]
    public CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; set; }

    [Option("CopyAutorecoveryBehaviour")]
    [JsonPropertyName("CopyAutorecoveryBehaviour")]
    [ConfigurationKeyName("CopyAutorecoveryBehaviour")]
    public CopyBackupAutoRecoveryBehaviour CopyBackupAutoRecoveryBehaviour { get; set; }

    [Option]
    public AutoBoolean IgnoreComponentModeBackupResult { get; set; }

    [Option]
    public AzureBackupCopyModeCheckSettings AzureBackupCopyModeCheck { get; set; }

    [Option(IsSection = true)]
    public LogSettings? LogSettings { get; set; }

    [Option("SessionLogging", IsSection = true)]
    [JsonPropertyName("SessionLogging")]
    [ConfigurationKeyName("SessionLogging")]
    public SessionLogSettings? SessionLogSettings { get; set; }

    [Option]
    public string? InstanceName { get; set; }

    [Option("BackupMonitor", IsSection = true)]
    [JsonPropertyName("BackupMonitor")]
    [ConfigurationKeyName("BackupMonitor")]
    public BackupMonitorSettings? BackupMonitorSettings { get; set; }

    [Option("FreeSpaceMonitor", IsSection = true)]
    [JsonPropertyName("FreeSpaceMonitor")]
    [ConfigurationKeyName("FreeSpaceMonitor")]
    public FreeSpaceMonitorSettings? FreeSpaceMonitorSettings { get; set; }

    /// <summary>
    /// These explicit implementations hand out the concrete sections typed as their interfaces and
    /// return null when a section is absent.
    /// </summary>
    ILogSettings? IWriterSettings.LogSettings => LogSettings;

    ISessionLogSettings? IWriterSettings.SessionLogSettings => SessionLogSettings;

    public void DumpSettings(StringBuilder sb)
    {
        sb.AppendLine($".{nameof(ConfigSet)}: {ConfigSet}");
        sb.AppendLine($".{nameof(MediaName)}: {MediaName}");

        sb.AppendLine($".{nameof(EnableAutoRecovery)}: {EnableAutoRecovery}");
        sb.AppendLine($".{nameof(CopyBackupDataVolumeBehaviour)}: {CopyBackupDataVolumeBehaviour}");
        sb.AppendLine($".{nameof(CopyBackupAutoRecoveryBehaviour)}: {CopyBackupAutoRecoveryBehaviour}");
        sb.AppendLine($".{nameof(IgnoreComponentModeBackupResult)}: {IgnoreComponentModeBackupResult}");

        sb.AppendLine($".{nameof(InstanceName)}: {InstanceName}");

        // Section headers are always written, so a null section leaves just its header. Child
        // lines get two dots through deep 2.
        sb.AppendLine(".LogSettings:");
        LogSettings?.DumpSettings(sb, 2);
        sb.AppendLine(".SessionLogSettings:");
        SessionLogSettings?.DumpSettings(sb, 2);
    }
}

public enum AutoBoolean
{
    Auto,
    /// <summary>
    /// The @ escapes the keywords, so these members are named true and false.
    /// </summary>
    @true,
    @false
}
