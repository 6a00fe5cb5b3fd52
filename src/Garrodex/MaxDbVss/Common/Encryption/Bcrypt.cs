/*
 * Turns CNG status codes into exceptions and wraps provider and key handles so that disposal or
 * finalization frees them through NCryptFreeObject.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MaxDbVss.Common.Encryption
{
    internal static partial class Bcrypt
    {
        private const uint ERROR_SUCCESS = 0;

        /// <summary>
        /// Any nonzero status throws, with the code written as a decimal string for the message.
        /// </summary>
        public static void ThrowIfNCryptError(uint status)
        {
            if (status == ERROR_SUCCESS) return;
            throw new InvalidOperationException(status.ToString());
        }

        [DllImport("ncrypt.dll")]
        public static extern uint NCryptFreeObject(IntPtr hObject);


        [System.Security.SecurityCritical]
        public sealed partial class SafeNCryptKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeNCryptKeyHandle() : base(true) { }
            /// <summary>
            /// Only zero counts as invalid here, so a handle of -1 would still be passed to
            /// NCryptFreeObject.
            /// </summary>
            public override bool IsInvalid => handle == IntPtr.Zero;

            /// <summary>
            /// Returning false tells the runtime that the release failed.
            /// </summary>
            protected override bool ReleaseHandle()
            {
                return NCryptFreeObject(handle) == ERROR_SUCCESS;
            }
        }

        [System.Security.SecurityCritical]
        public sealed partial class SafeNCryptProviderHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeNCryptProviderHandle() : base(true) { }
            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                return NCryptFreeObject(handle) == ERROR_SUCCESS;
            }
        }
    }
}
