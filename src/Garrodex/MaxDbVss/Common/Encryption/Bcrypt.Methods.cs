/*
 * Declares ncrypt.dll entry points that chain together: opening a storage provider yields the
 * handle that key import needs, and import yields the key handle that encryption needs. Each
 * returns a status code for ThrowIfNCryptError.
 */
using System;
using System.Runtime.InteropServices;

namespace MaxDbVss.Common.Encryption
{
    internal static partial class Bcrypt
    {
        /// <summary>
        /// pcbResult receives the number of bytes produced; cbInput and cbOutput must not exceed
        /// the array lengths, because the arrays are passed as raw buffers.
        /// </summary>
        [DllImport("ncrypt.dll")]
        public static extern uint NCryptEncrypt(
            SafeNCryptKeyHandle hKey,
            [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput,
            int cbInput,
            IntPtr pPaddingInfo, // void* pPaddingInfo
            [MarshalAs(UnmanagedType.LPArray)]  byte[] pbOutput,
            int cbOutput,
            out int pcbResult,
            int dwFlags);


        /// <summary>
        /// pszBlobType names the format of pbData, and phKey owns the imported key.
        /// </summary>
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern uint NCryptImportKey(
            SafeNCryptProviderHandle hProvider,
            IntPtr hImportKey, // NCRYPT_KEY_HANDLE hImportKey
            string pszBlobType,
            IntPtr pParameterList, // NCryptBufferDesc* pParameterList
            out SafeNCryptKeyHandle phKey, // NCRYPT_KEY_HANDLE* phKey
            [MarshalAs(UnmanagedType.LPArray)]  byte[] pbData,
            int cbData,
            uint dwFlags);


        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        public static extern uint NCryptOpenStorageProvider(
            out SafeNCryptProviderHandle phProvider,
            string pszProviderName,
            uint dwFlags);
    }
}
