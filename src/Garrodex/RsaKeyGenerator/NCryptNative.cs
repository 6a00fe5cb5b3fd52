/*
 * Declares the CNG functions in ncrypt.dll used to open a storage provider, import a key blob and
 * encrypt with the resulting key. It also declares safe handles that free those objects through
 * NCryptFreeObject. Each function returns a status code, and ThrowIfFailed turns any nonzero
 * status into an exception. The handles own their native objects and release them on dispose or
 * finalization.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Garrodex.RsaKeyGenerator;

#nullable disable

internal static class NCryptNative
{
    [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint NCryptFreeObject(IntPtr hObject);

    /// <summary>
    /// The caller sizes pbOutput and passes its length as cbOutput. pcbResult receives the number
    /// of bytes written.
    /// </summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint NCryptEncrypt(SafeKeyHandle hKey,
        [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
        int cbInput,
        IntPtr pPaddingInfo,
        [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    /// <summary>
    /// Unicode marshaling passes the blob type as a wide string. The new key handle comes back
    /// through phKey.
    /// </summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(SafeProviderHandle hProvider, IntPtr hImportKey,
        string pszBlobType, IntPtr pParameterList,
        out SafeKeyHandle phKey, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle phProvider,
        string pszProviderName, uint dwFlags);

    /// <summary>
    /// The message is the status in decimal, so it must be converted to hexadecimal to match
    /// documented codes.
    /// </summary>
    public static void ThrowIfFailed(uint status)
    {
        if (status != 0)
            throw new InvalidOperationException(status.ToString());
    }

    [SecurityCritical]
    public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProviderHandle() : base(ownsHandle: true)
        {
        }

        /// <summary>
        /// This overrides the base check, so only zero counts as invalid and -1 is treated as a
        /// live handle.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            // Release counts as successful only when NCryptFreeObject returns zero.
            return NCryptFreeObject(handle) == 0;
        }
    }

    [SecurityCritical]
    public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle() : base(ownsHandle: true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;
        }
    }

    /// <summary>
    /// Six 4-byte fields in the default sequential layout, 24 bytes in all.
    /// </summary>
    public struct KeyBlobHeader
    {
        public uint Flags;
        public int Length;
        public int Offset;
        public int Capacity;
        public int Reserved;
        public int Version;
    }
}
