namespace Garrodex.MaxDb.Vss;

/// <summary>
/// Session log options of the writer.
/// </summary>
public interface ISessionLogSettings
{
    bool Enabled { get; }
    int MaxFiles { get; }
    int CleanupTime { get; }
}
