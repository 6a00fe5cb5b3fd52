/*
 * Implements IWin32Api by forwarding each call to a P/Invoke import, RtlGetVersion from ntdll.dll
 * and GetSystemMetrics from user32.dll, with no added logic.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Garrodex.MaxDb.Vss.OSVersion
{
    public class Win32ApiProvider : IWin32Api
    {
        [SecurityCritical]
        [DllImport("ntdll.dll", CharSet=CharSet.Unicode, SetLastError=true, EntryPoint="RtlGetVersion")]
        internal static extern NtStatus NativeRtlGetVersion([In, Out] ref OSVERSIONINFOEX versionInfo);

        [DllImport("user32.dll", EntryPoint="GetSystemMetrics")]
        internal static extern int NativeGetSystemMetrics(SystemMetric smIndex);

        /// <summary>
        /// The caller sets the structure's size field first; RtlGetVersion fills the rest in place
        /// and returns an NTSTATUS.
        /// </summary>
        public NtStatus RtlGetVersion(ref OSVERSIONINFOEX versionInfo)
        {
            return NativeRtlGetVersion(ref versionInfo);
        }

        /// <summary>
        /// Returns 0 for a metric index the system does not recognise.
        /// </summary>
        public int GetSystemMetrics(SystemMetric smIndex)
        {
            return NativeGetSystemMetrics(smIndex);
        }
    }
}
