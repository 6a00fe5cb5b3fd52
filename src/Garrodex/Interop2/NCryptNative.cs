/*
 * Binds the Windows CNG key storage functions in ncrypt.dll and wraps their handles. A caller
 * opens a provider, passes its SafeProviderHandle to NCryptImportKey to get a SafeKeyHandle, then
 * encrypts with that key. Both handle classes free their object through NCryptFreeObject on
 * release, and ThrowOnError turns a status code into an exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Garrodex.Interop2;

internal static class NCryptNative
{
	/// <summary>
	/// Sequential layout keeps these six 4-byte fields in declared order, 24 bytes in all.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct KeyBlobHeader
	{
		public uint Version;

		public int Length;

		public int Offset;

		public int Count;

		public int Flags;

		public int Reserved;
	}

	[SecurityCritical]
	public sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeKeyHandle()
			: base(ownsHandle: true)
		{
		}

		/// <summary>
		/// Only zero counts as invalid here, replacing the base check that also rejects minus one.
		/// </summary>
		public override bool IsInvalid => handle == IntPtr.Zero;

		protected override bool ReleaseHandle()
		{
			// Returning false when the free call reports a non-zero status tells the runtime the
			// release failed.
			return NCryptNative.NCryptFreeObject(handle) == 0;
		}
	}

	[SecurityCritical]
	public sealed class SafeProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeProviderHandle()
			: base(ownsHandle: true)
		{
		}

		public override bool IsInvalid => handle == IntPtr.Zero;

		protected override bool ReleaseHandle()
		{
			return NCryptNative.NCryptFreeObject(handle) == 0;
		}
	}

	[DllImport("ncrypt.dll", EntryPoint = "NCryptOpenStorageProvider", CharSet = CharSet.Unicode)]
	public static extern uint NCryptOpenStorageProvider(out SafeProviderHandle phProvider, string pszProviderName, uint dwFlags);

	[DllImport("ncrypt.dll", EntryPoint = "NCryptImportKey", CharSet = CharSet.Unicode)]
	public static extern uint NCryptImportKey(SafeProviderHandle hProvider, IntPtr hImportKey, string pszBlobType, IntPtr pParameterList, out SafeKeyHandle phKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbData, int cbData, uint dwFlags);

	[DllImport("ncrypt.dll", EntryPoint = "NCryptEncrypt")]
	public static extern uint NCryptEncrypt(SafeKeyHandle hKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pbInput, int cbInput, IntPtr pPaddingInfo, [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

	[DllImport("ncrypt.dll", EntryPoint = "NCryptFreeObject")]
	public static extern uint NCryptFreeObject(IntPtr hObject);

	/// <summary>
	/// Any non-zero status throws with the number in decimal as the message, so status 5 yields
	/// "5".
	/// </summary>
	public static void ThrowOnError(uint status)
	{
		if (status != 0)
		{
			throw new InvalidOperationException(status.ToString());
		}
	}
}
