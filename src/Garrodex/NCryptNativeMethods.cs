/*
 * Declares the Windows CNG key storage calls in ncrypt.dll that open a storage provider, import a
 * key blob into it and encrypt with the resulting key. The provider handle from
 * NCryptOpenStorageProvider is what NCryptImportKey needs, and the imported key handle is what
 * NCryptEncrypt uses. Both handle types free their objects through NCryptFreeObject when released.
 */
using System;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

internal static class NCryptNativeMethods {

    [DllImport("ncrypt.dll")]
    public static extern uint NCryptFreeObject(IntPtr hObject);

    [DllImport("ncrypt.dll")]
    public static extern uint NCryptEncrypt(KeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptImportKey(ProviderHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out KeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern uint NCryptOpenStorageProvider(out ProviderHandle phProvider, string pszProviderName, uint dwFlags);

    /// <summary>
    /// Zero returns quietly; any other status throws, with the status number as decimal text in the
    /// message.
    /// </summary>
    public static void ThrowOnError(uint status) {
        if (status != 0) {
            throw new InvalidOperationException(status.ToString());
        }
    }

    [System.Security.SecurityCritical]
    public sealed class ProviderHandle : SafeHandleZeroOrMinusOneIsInvalid {
        public ProviderHandle()
            : base(true) {}

        /// <summary>
        /// Unlike the base class, only zero counts as invalid here, so minus one is still released.
        /// </summary>
        public override bool IsInvalid {
            get { return handle == IntPtr.Zero; }
        }

        /// <summary>
        /// Release succeeds only when NCryptFreeObject returns status zero.
        /// </summary>
        protected override bool ReleaseHandle() {
            return NCryptNativeMethods.NCryptFreeObject(handle) == 0;
        }
    }

    [System.Security.SecurityCritical]
    public sealed class KeyHandle : SafeHandleZeroOrMinusOneIsInvalid {
        public KeyHandle()
            : base(true) {}

        public override bool IsInvalid {
            get { return handle == IntPtr.Zero; }
        }

        protected override bool ReleaseHandle() {
            return NCryptNativeMethods.NCryptFreeObject(handle) == 0;
        }
    }

    /// <summary>
    /// Header fields laid out in declaration order; the length fields are plain integers for the
    /// key parts.
    /// </summary>
    public struct RsaKeyBlob {
        public uint Magic;
        public int BitLength;
        public int PublicExponentLength;
        public int ModulusLength;
        public int Prime1Length;
        public int Prime2Length;
    }
}
