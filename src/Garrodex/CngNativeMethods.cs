/*
 * Declares bindings into ncrypt.dll for opening a key storage provider, importing a key blob into
 * it, and encrypting with the imported key. The ProviderHandle from NCryptOpenStorageProvider is
 * passed to NCryptImportKey, and the KeyHandle it yields is passed to NCryptEncrypt. Both handle
 * types free their native object through NCryptFreeObject, and CheckStatus turns any nonzero
 * status into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

internal static class CngNativeMethods
{
    [SecurityCritical]
    public sealed class KeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public KeyHandle()
            : base(ownsHandle: true)
        {
        }
        /// <summary>
        /// Only a zero handle counts as invalid, because this override replaces the base check that
        /// also rejects -1.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// Release succeeds only when NCryptFreeObject returns status 0.
        /// </summary>
        protected override bool ReleaseHandle() => NCryptFreeObject(handle) == 0;
    }

    [SecurityCritical]
    public sealed class ProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public ProviderHandle()
            : base(ownsHandle: true)
        {
        }
        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => NCryptFreeObject(handle) == 0;
    }

    /// <summary>
    /// Sequential layout keeps the fields in declared order when the struct is marshalled.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyBlobHeader
    {
        public uint Magic;
        public int BitLength;
        public int PublicExponentLength;
        public int ModulusLength;
        public int Prime1Length;
        public int Prime2Length;
    }

    [DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(
        out ProviderHandle providerHandle,
        string providerName,
        uint flags
    );

    [DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(
        ProviderHandle providerHandle,
        IntPtr importKey,
        string blobType,
        IntPtr parameterList,
        out KeyHandle keyHandle,
        [MarshalAs(UnmanagedType.LPArray)] byte[] data,
        int dataLength,
        uint flags
    );

    /// <summary>
    /// The output buffer's size is passed as outputLength, and resultLength receives the number of
    /// bytes written.
    /// </summary>
    [DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
    public static extern uint NCryptEncrypt(
        KeyHandle keyHandle,
        [MarshalAs(UnmanagedType.LPArray)] byte[] input,
        int inputLength,
        IntPtr paddingInfo,
        [MarshalAs(UnmanagedType.LPArray)] byte[] output,
        int outputLength,
        out int resultLength,
        int flags
    );

    [DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
    public static extern uint NCryptFreeObject(IntPtr handle);

    public static void CheckStatus(uint status)
    {
        // A failing status becomes the message text in decimal form, so status 5 yields the
        // message "5".
        if (status != 0)
            throw new InvalidOperationException(status.ToString());
    }
}
