/*
 * Declares the Windows CNG key storage calls in ncrypt.dll used to open a storage provider, import
 * a key blob into it and encrypt with the resulting key. Calls run in order: the provider handle
 * from NCryptOpenStorageProvider feeds NCryptImportKey, whose key handle feeds NCryptEncrypt. Both
 * handles are SafeHandle subclasses that free themselves through NCryptFreeObject. Status codes go
 * through ThrowOnError.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Garrodex.Interop2;

internal static class NCryptInterop
{
    /// <summary>
    /// Both handle classes call this from ReleaseHandle; a zero return means the object was freed.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern uint NCryptFreeObject(IntPtr hObject);

    /// <summary>
    ///     https://msdn.microsoft.com/en-us/library/windows/desktop/aa376209(v=vs.85).aspx
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle phProvider,
        string pszProviderName, uint dwFlags);


    /// <summary>
    ///     https://msdn.microsoft.com/en-us/library/windows/desktop/aa376247(v=vs.85).aspx
    /// </summary>
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(SafeProviderHandle hProvider, IntPtr hImportKey,
        string pszBlobType, IntPtr pParameterList, out SafeKeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)]byte[] pbData, int cbData, uint dwFlags);


    /// <summary>
    ///     https://msdn.microsoft.com/en-us/library/windows/desktop/aa376252(v=vs.85).aspx
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern uint NCryptEncrypt(SafeKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput,
            IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);



    /// <summary>
    /// Any nonzero status becomes an InvalidOperationException whose message is the code in
    /// decimal, not hex.
    /// </summary>
    public static void ThrowOnError(uint errorcode)
    {
        if (errorcode != 0) throw new InvalidOperationException(errorcode.ToString());
    }

    /// <summary>
    /// Six 4-byte fields in declared order give a 24-byte struct with no padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyBlobHeader
    {
        public uint Magic;
        public int Version;
        public int KeyLength;
        public int Flags;
        public int DataLength;
        public int Reserved;
    }



    [SecurityCritical]
    public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Passing true makes the handle own the pointer, so it is released on Dispose or
        /// finalization.
        /// </summary>
        public SafeProviderHandle() : base(true)
        {
        }
        /// <summary>
        /// Only zero counts as invalid, so a -1 handle would still be released.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle()
        {
            return NCryptFreeObject(handle) == 0;

        }
    }


    [SecurityCritical]
    public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeKeyHandle() : base(true)
        {
        }
        /// <summary>
        /// Same rule as the provider handle: only zero is treated as invalid.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;
        protected override bool ReleaseHandle()
        {
            // Release succeeds only when NCryptFreeObject returns zero.
            return NCryptFreeObject(handle) == 0;
        }
    }
}
