namespace Garrodex.MaxDb.Vss;

/// <summary>
/// Writer settings as the handlers read them, from the JSON model or the legacy configuration section.
/// </summary>
public interface IWriterSettings
{
    string? MediaName { get; }
    CopyBackupDataVolumeBehaviour CopyBackupDataVolumeBehaviour { get; }
    CopyBackupAutoRecoveryBehaviour CopyBackupAutoRecoveryBehaviour { get; }
    AutoBoolean IgnoreComponentModeBackupResult { get; }
    ILogSettings? LogSettings { get; }
    ISessionLogSettings? SessionLogSettings { get; }
}
