using EvtaNia.Shared.Helpers;
using System;
using System.Security;
using System.Text;
using System.Security.Cryptography;

namespace EvtaNia.Services
{
    public sealed class SecurityService : ISecurityService
    {
        /// <summary>
        /// Decryption must use these exact bytes. If they change, every stored value fails to
        /// decrypt and DecryptString returns an empty SecureString.
        /// </summary>
        private readonly byte[] Entropy = System.Text.Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        public SecurityService() { }

        /// <summary>
        /// Encrypt a SecureString to a base64 encoded string
        /// </summary>
        /// <param name="decryptedString">The SecureString to encrypt</param>
        /// <returns>The base64 encoded string</returns>
        public string EncryptString(SecureString decryptedString)
        {
            if (decryptedString == null)
                return null;

            // With CurrentUser scope, only the same Windows user can decrypt. The text is UTF-16
            // on both sides.
            byte[] encrypted = ProtectedData.Protect(Encoding.Unicode.GetBytes(decryptedString.UnsecureString()), Entropy, DataProtectionScope.CurrentUser);
            return System.Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Decrypt a base64 encoded string encrypted using EncryptString(SecureString) and back to a SecureString
        /// </summary>
        /// <param name="encryptedString">The base64 encoded string</param>
        /// <returns>The SecureString</returns>
        public SecureString DecryptString(string encryptedString)
        {
            // Null passes through as null. Any failure, such as bad base64, another user or
            // different entropy, gives an empty SecureString, which cannot be told apart from an
            // empty secret.
            if (encryptedString == null)
                return null;

            try
            {
                byte[] decrypted = ProtectedData.Unprotect(System.Convert.FromBase64String(encryptedString), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.Unicode.GetString(decrypted).SecureString();
            }
            catch
            {
                return new SecureString();
            }
        }
    }
}
