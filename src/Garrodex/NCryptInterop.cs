/*
 * Binds the Windows CNG key storage functions in ncrypt.dll and wraps provider and key handles so
 * that NCryptFreeObject frees them when they are disposed or finalized. A caller opens a storage
 * provider into a SafeProviderHandle, imports a key blob through it into a SafeKeyHandle, and
 * encrypts with that key, checking each returned status with ThrowOnError.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

internal static class NCryptInterop
{
    [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint NCryptFreeObject(IntPtr hObject);

    /// <summary>
    /// The native side reads cbInput bytes and writes up to cbOutput bytes, so neither count may
    /// exceed its array's length; pcbResult receives the byte count actually produced.
    /// </summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint NCryptEncrypt(SafeKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    [DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(SafeProviderHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out SafeKeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle phProvider, string pszProviderName, uint dwFlags);

    /// <summary>
    /// Any nonzero status fails, and the message holds only the status as decimal text, not hex.
    /// </summary>
    public static void ThrowOnError(uint status)
    {
        if (status != 0)
        {
            throw new InvalidOperationException(status.ToString());
        }
    }

    [System.Security.SecurityCritical]
    public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle() : base(true) { }

        /// <summary>
        /// Only zero counts as invalid, so a handle of -1 is treated as live and passed to
        /// NCryptFreeObject.
        /// </summary>
        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;
        }
    }


    [System.Security.SecurityCritical]
    public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProviderHandle() : base(true) { }

        public override bool IsInvalid
        {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;
        }
    }

    public struct CryptBufferHeader
    {
        public uint Version;

        public int Flags;

        public int Count;

        public int Offset;

        public int Length;

        public int Capacity;
    }
}
