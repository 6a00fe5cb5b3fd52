/*
 * Declares bindings to the Windows CNG key storage functions in ncrypt.dll, plus safe handles that
 * free provider and key handles through NCryptFreeObject. A caller opens a storage provider,
 * imports a key blob into it to get a key handle, then encrypts with that key. Each call returns a
 * status, and ThrowOnError turns any nonzero status into an exception.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Garrodex.Interop3;

internal static class NCryptNative {
    /// <summary>
    /// Sequential layout keeps the six four-byte fields in declaration order, 24 bytes in all.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct CngKeyHeader {
        public uint Flags;
        public int Length;
        public int Offset;
        public int Count;
        public int Size;
        public int Capacity;
    }

    [DllImport( "ncrypt.dll", EntryPoint = "NCryptFreeObject", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Winapi )]
    public static extern uint NCryptFreeObject( IntPtr hObject );

    /// <summary>
    /// pcbResult receives the byte count written; with a null pbOutput and zero cbOutput, CNG
    /// reports the size needed instead.
    /// </summary>
    [DllImport( "ncrypt.dll", EntryPoint = "NCryptEncrypt", CharSet = CharSet.None, ExactSpelling = false, CallingConvention = CallingConvention.Winapi )]
    public static extern uint NCryptEncrypt(
        SafeNCryptKeyHandle hKey, [MarshalAs( UnmanagedType.LPArray )] byte[] pbInput,
        int cbInput, IntPtr pPaddingInfo, [MarshalAs( UnmanagedType.LPArray )] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags );

    /// <summary>
    /// The returned key handle is owned by SafeNCryptKeyHandle, which frees it when disposed or
    /// finalized.
    /// </summary>
    [DllImport( "ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Winapi )]
    public static extern uint NCryptImportKey( SafeNCryptProviderHandle hProvider, IntPtr hImportKey, String pszBlobType, IntPtr pParameterList, out SafeNCryptKeyHandle phKey, [MarshalAs( UnmanagedType.LPArray )] byte[] pbData, int cbData, uint dwFlags );

    [DllImport( "ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode, ExactSpelling = false, CallingConvention = CallingConvention.Winapi )]
    public static extern uint NCryptOpenStorageProvider( out SafeNCryptProviderHandle phProvider, string pszProviderName, uint dwFlags );

    /// <summary>
    /// Zero means success; for example, status 0x80090016 throws with the message 2148073494.
    /// </summary>
    public static void ThrowOnError( uint status ) {
        if (status != 0) throw new InvalidOperationException(status.ToString());
    }

    [System.Security.SecurityCritical]
    public sealed class SafeNCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid {
        public SafeNCryptKeyHandle()
            : base(true) {
        }

        /// <summary>
        /// Only zero counts as invalid, so a handle of -1 would still be passed to
        /// NCryptFreeObject.
        /// </summary>
        public override bool IsInvalid {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle() {
            return NCryptFreeObject(handle) == 0;
        }
    }

    [System.Security.SecurityCritical]
    public sealed class SafeNCryptProviderHandle : SafeHandleZeroOrMinusOneIsInvalid {
        public SafeNCryptProviderHandle()
            : base(true) {
        }

        public override bool IsInvalid {
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// Release succeeds only when NCryptFreeObject returns a zero status, as for key handles.
        /// </summary>
        protected override bool ReleaseHandle() {
            return NCryptFreeObject(handle) == 0;
        }
    }
};
