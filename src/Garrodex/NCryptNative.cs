/*
 * Declares bindings to the Windows CNG key storage functions in ncrypt.dll for opening a storage
 * provider, importing a key blob and encrypting with the resulting key. Handles from the open and
 * import calls are wrapped in safe handle classes whose release calls NCryptFreeObject, so the
 * provider and key are freed when disposed or finalized. Each call returns a status that callers
 * can pass to ThrowOnError. The key import needs an open provider handle, and encryption needs the
 * imported key handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

internal static class NCryptNative
{
    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    public static extern uint OpenStorageProvider(
        out SafeProviderHandle phProvider,
        string pszProviderName,
        uint dwFlags);
    [DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
    public static extern uint ImportKey(
        SafeProviderHandle hProvider,
        IntPtr hImportKey,
        string pszBlobType,
        IntPtr pParameterList,
        out SafeKeyHandle phKey,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pbData,
        int cbData,
        uint dwFlags);
    [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint Encrypt(
        SafeKeyHandle hKey,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
        int cbInput,
        IntPtr pPaddingInfo,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);
    [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint FreeObject(
        IntPtr hObject);

    /// <summary>
    /// Any nonzero status throws, with the raw status number as the message text; zero passes
    /// silently.
    /// </summary>
    public static void ThrowOnError(uint status)
    {
        if (status != 0u)
            throw new InvalidOperationException(status.ToString());
    }
    [SecurityCritical]
    public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeProviderHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Overrides the base check so only zero counts as invalid; a handle of -1 would be treated
        /// as valid and released.
        /// </summary>
        public override bool IsInvalid
        {
            get
            {
                return (base.handle == IntPtr.Zero);
            }
        }

        /// <summary>
        /// Reports success only when NCryptFreeObject returns status zero.
        /// </summary>
        protected override bool ReleaseHandle()
        {
            return FreeObject(base.handle) == 0;
        }
    }
    [SecurityCritical]
    public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle()
            : base(true)
        {
        }

        public override bool IsInvalid
        {
            get
            {
                return (base.handle == IntPtr.Zero);
            }
        }

        protected override bool ReleaseHandle()
        {
            return FreeObject(base.handle) == 0;
        }
    }
    /// <summary>
    /// A struct's fields are laid out sequentially by default, in declaration order.
    /// </summary>
    public struct KeyBlobHeader
    {
        public uint Magic;
        public int Version;
        public int Length;
        public int KeyLength;
        public int Flags;
        public int Reserved;
    }
}
