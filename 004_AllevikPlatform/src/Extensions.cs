/*
 * Converts passwords between SecureString and plain string in both directions; FileAccessor uses
 * the first conversion to pass a passphrase to key derivation.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Allevik.Platform {
    public static class Extensions {
        public static string ConvertToUnsecureString(this SecureString securePassword) {
            if (securePassword == null) {
                throw new ArgumentNullException(nameof(securePassword));
            }
            var unmanagedString = IntPtr.Zero;
            try {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
                return Marshal.PtrToStringUni(unmanagedString);
            } finally {
                // The finally zeroes and frees the unmanaged copy even if building the managed
                // string fails; the returned string itself remains ordinary managed memory.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
        public static unsafe SecureString ConvertToSecureString(this string password) {
            if (password == null) {
                throw new ArgumentNullException(nameof(password));
            }
            // Pinning lets the SecureString constructor copy the characters straight from the
            // string's buffer, and MakeReadOnly then blocks later changes.
            fixed (char* passwordChars = password) {
                SecureString securePassword = new SecureString(passwordChars, password.Length);
                securePassword.MakeReadOnly();
                return securePassword;
            }
        }
    }
}
