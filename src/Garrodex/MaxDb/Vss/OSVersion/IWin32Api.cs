namespace Garrodex.MaxDb.Vss.OSVersion
{
    /// <summary>
    /// The native calls OSVersion makes, so they can be reached through an instance.
    /// </summary>
    public interface IWin32Api
    {
        NtStatus RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        int GetSystemMetrics(SystemMetric smIndex);
    }

    public enum NtStatus : uint
    {
        StatusSuccess = 0,
    }
}
