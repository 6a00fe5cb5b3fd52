/*
 * Declares the enumerations used by the settings, licensing and notification types. The three
 * marked with JsonStringEnumConverter are read and written by System.Text.Json as member names
 * instead of numbers.
 */
using System.Text.Json.Serialization;

namespace Garrodex.MaxDb.Vss;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConfigSet
{
    VSS,
    Veeam,
    AzureBackup,
    /// <summary>
    /// This member is lower-case, so with the string converter its JSON name is "common".
    /// </summary>
    common,
}

/// <summary>
/// Members take values in declaration order from 0, so DisableBackup is 1, and reordering changes
/// any stored number.
/// </summary>
public enum CopyBackupDataVolumeBehaviour
{
    Default,
    DisableBackup,
    CancelAfterSnapshot
}

public enum CopyBackupAutoRecoveryBehaviour
{
    Disabled,
    Enabled,
}

public enum AzureBackupCopyModeCheckSettings
{
    Disabled,
    Enabled,
}

public enum FileSizeType
{
    Mb,
    Gb
}

public enum LogTruncateMode
{
    Disabled,
    FullBackup,
    Always
}

public enum LicenseState
{
    Valid,
    Expired,
    Invalid,
    ActivationRequired
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NotificationEventType
{
    BackupCompleted,
    BackupWarning,
    BackupFailed,
    RestoreCompleted,
    RestoreWarning,
    RestoreFailed,
    MissingBackup,
    LicenseExpiring,
    LicenseExpired,
    LicenseMissing,
    LogDiskSpaceLow,
    LogDiskSpaceCritical,
    ServiceDown,
    ServiceRestartFailed
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NotificationSeverity
{
    Info,
    Warning,
    Error
}

public enum SmtpAuthMode
{
    None,
    Basic,
    OAuth2
}
