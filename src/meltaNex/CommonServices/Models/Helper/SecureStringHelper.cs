using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace IXVIVAN.meltaNex.CommonServices.Models.Helper
{
    /// <summary>
    /// Conversions of the passwords that are handed around as SecureString.
    /// </summary>
    internal static class SecureStringHelper
    {
        internal static SecureString ConvertToSecureString(string value)
        {
            var secureString = new SecureString();
            // A null value throws here.
            foreach (char character in value)
            {
                secureString.AppendChar(character);
            }

            // It is made read-only so whoever receives it cannot append to it or clear it.
            secureString.MakeReadOnly();
            return secureString;
        }

        internal static bool IsNullOrEmpty(this SecureString value)
        {
            return value == null || value.Length == 0;
        }

        /// <summary>
        /// The UTF-8 bytes of the text, as they go into a Basic authorization header.
        /// </summary>
        internal static byte[] GetAsByteArray(this SecureString value)
        {
            return Encoding.UTF8.GetBytes(value.ConvertToUnsecureString());
        }

        internal static bool IsEqual(this SecureString value, SecureString other)
        {
            // The comparison is exact, character by character. Either side being null throws.
            return string.Equals(value.ConvertToUnsecureString(), other.ConvertToUnsecureString(), StringComparison.Ordinal);
        }

        internal static string ConvertToUnsecureString(this SecureString value)
        {
            IntPtr unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // The unmanaged copy is zeroed before it is freed, whether or not the read
                // succeeded.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
