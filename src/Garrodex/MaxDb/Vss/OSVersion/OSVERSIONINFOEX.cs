/*
 * Mirrors the Win32 OSVERSIONINFOEX structure for interop. Sequential layout and the Unicode
 * charset match the native wide-character version. OSVersionInfoSize must hold the struct's size
 * before a native call fills the rest.
 */
using System.Runtime.InteropServices;

namespace Garrodex.MaxDb.Vss.OSVersion
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public int OSVersionInfoSize;
        public int MajorVersion;
        public int MinorVersion;
        public int BuildNumber;
        public int PlatformId;

        /// <summary>
        /// Marshaled as an inline buffer of exactly 128 characters, matching the native fixed-size
        /// CSDVersion array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string CSDVersion;

        public ushort ServicePackMajor;
        public ushort ServicePackMinor;
        public SuiteMask SuiteMask;
        public ProductType ProductType;
        public byte Reserved;
    }
}
