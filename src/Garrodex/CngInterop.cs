/*
 * Declares the Windows CNG functions in ncrypt.dll for opening a key storage provider, importing a
 * key blob, encrypting and freeing objects, together with safe handle types that free their native
 * handle through NCryptFreeObject. The provider handle from NCryptOpenStorageProvider is the input
 * to NCryptImportKey, whose key handle is then passed to NCryptEncrypt. ThrowOnError turns a
 * nonzero status from these calls into an exception.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

#pragma warning disable SA1649, SX1309, SA1303

// ReSharper disable once CheckNamespace
internal static class CngInterop
{
    /// <summary>
    /// The arrays are passed as pointers, so cbInput and cbOutput carry their lengths separately,
    /// and pcbResult receives the number of bytes produced.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint NCryptEncrypt(
        SafeKeyHandle hKey,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbInput,
        int cbInput,
        System.IntPtr pPaddingInfo,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint NCryptFreeObject(System.IntPtr hObject);

    /// <summary>
    /// CharSet.Unicode marshals the blob type name as UTF-16, and the imported key comes back
    /// already wrapped so it is freed when the handle is released.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern uint NCryptImportKey(
        SafeProviderHandle hProvider,
        System.IntPtr hImportKey,
        [System.Runtime.InteropServices.In] string pszBlobType,
        System.IntPtr pParameterList,
        out SafeKeyHandle phKey,
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPArray)] byte[] pbData,
        int cbData,
        uint dwFlags);

    [System.Runtime.InteropServices.DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(
        out SafeProviderHandle phProvider,
        [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszProviderName,
        uint dwFlags);

    /// <summary>
    /// Any nonzero status counts as failure, and the message is only the status in decimal.
    /// </summary>
    public static void ThrowOnError(uint status)
{
    if (status != 0)
        throw new InvalidOperationException(status.ToString());
}



    /// <summary>
    /// Sequential layout keeps the declared field order; six 4-byte fields give a 24-byte header.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyBlobHeader
    {
        public uint Version;


        public int Size;
        public int Offset;
        public int Length;
        public int Flags;
        public int Reserved;
    }

    [SecurityCritical]
    public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProviderHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Only zero is treated as invalid, so a handle value of -1 is still released.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// Release succeeds only when NCryptFreeObject returns a zero status.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;
        }
    }



    [SecurityCritical]
    public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle()
            : base(true)
        {
        }

        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// Frees the key the same way the provider handle is freed.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;
        }
    }

}
