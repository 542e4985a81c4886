using System.Security;

namespace EvtaNia.Services
{
    /// <summary>
    /// A pair of operations: a string from EncryptString is the input DecryptString expects, so a
    /// secret leaves its SecureString only in encrypted form.
    /// </summary>
    public interface ISecurityService
    {
        /// <summary>
        /// Encrypts <see cref="SecureString"/> into an encrypted <see cref="string"/>.
        /// </summary>
        /// <param name="decryptedString"></param>
        /// <returns></returns>
        string EncryptString(SecureString decryptedString);

        /// <summary>
        /// Decrypts an encrypted <see cref="string"/> into a <see cref="SecureString"/>.
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <returns></returns>
        SecureString DecryptString(string encryptedString);
    }
}
