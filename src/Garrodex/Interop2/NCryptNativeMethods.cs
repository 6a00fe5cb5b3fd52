/*
 * Declares P/Invoke bindings to ncrypt.dll for opening a key storage provider, importing a key
 * blob and encrypting with the resulting key, plus safe handle types for those objects. Callers
 * open a provider handle, import a key through it, then encrypt with the key handle; each handle
 * is freed through NCryptFreeObject when released.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Garrodex.Interop2;

internal static class NCryptNativeMethods
{
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(out SafeNCryptProviderHandle phProvider, string pszProviderName, uint dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(SafeNCryptProviderHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out SafeNCryptKeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

    /// <summary>
    /// cbInput and cbOutput must not exceed their array lengths; pcbResult receives the count of
    /// bytes written.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern uint NCryptEncrypt(SafeNCryptKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    [DllImport("ncrypt.dll")]
    public static extern uint NCryptFreeObject(IntPtr hObject);

    public static void ThrowIfFailed(uint status)
    {
        // Zero means success; any other status becomes an exception whose message is that status
        // in decimal.
        if (status != 0)
            throw new InvalidOperationException(status.ToString());
    }

    /// <summary>
    /// Sequential layout matches the native RSA key blob header of six 32-bit fields (24 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BCryptRsaKeyBlob
    {
        public uint Magic;
        public int BitLength;
        public int cbPublicExp;
        public int cbModulus;
        public int cbPrime1;
        public int cbPrime2;
    }

    [SecurityCritical]
    public sealed class SafeNCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeNCryptKeyHandle() : base(true) { }
        /// <summary>
        /// Only zero counts as invalid here, so a handle of -1 would still be passed to
        /// NCryptFreeObject.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => NCryptFreeObject(handle) == 0;
    }

    [SecurityCritical]
    public sealed class SafeNCryptProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeNCryptProviderHandle() : base(true) { }
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle() => NCryptNativeMethods.NCryptFreeObject(handle) == 0;
    }
}
