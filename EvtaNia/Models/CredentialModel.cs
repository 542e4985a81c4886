using System.Security;

namespace EvtaNia.Models
{
    /// <summary>
    /// Password is kept as a SecureString; this model never holds it as a plain string.
    /// </summary>
    public class CredentialModel
    {
        /// <summary>
        /// Username used for credentials.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Password used for credentials.
        /// </summary>
        public SecureString Password { get; set; }
    }
}
