using System;
using System.Runtime.InteropServices;
using System.Security;

namespace EvtaNia.Shared.Helpers
{
    public static class SecurityHelper
    {
        /// <summary>
        /// Creates a <see cref="SecureString"/> from an unsecure <see cref="string"/>.
        /// </summary>
        /// <param name="unsecuredString"></param>
        /// <param name="readOnly">Defines whether the resulting instance should be read-only or not.</param>
        /// <returns></returns>
        public static SecureString SecureString(this string unsecuredString, bool readOnly = true)
        {
            // Convert String to SecureString.
            var ss = new SecureString();

            foreach (char c in unsecuredString)
                ss.AppendChar(c);

            if (readOnly)
                ss.MakeReadOnly();

            return ss;
        }

        /// <summary>
        /// Converts a <see cref="SecureString"/> to an unsecure string.
        /// </summary>
        /// <param name="securedString"></param>
        /// <returns></returns>
        public static string UnsecureString(this SecureString securedString)
        {
            // Convert SecureString to String.
            if (securedString == null)
                return null;

            string result = string.Empty;
            IntPtr stringPointer = Marshal.SecureStringToBSTR(securedString);
            try
            {
                result = Marshal.PtrToStringBSTR(stringPointer);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(stringPointer);
            }

            return result;
        }
    }
}
