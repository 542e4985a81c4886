using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

using SBXMLCore;

namespace LordaRen.DocSigner
{
    /// <summary>
    /// Reference validity is recomputed from the signers on every read of IsReferencesValid.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class XmlSignatureInfo : SignatureInfo, IXmlSignatureInfo
    {
        #region Properties

        /// <summary>
        /// Stav validace reference 
        /// </summary>
        public bool IsReferencesValid
        {
            get
            {
                return IsValidReferences();
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Overi, zda jsou vsechny reference vsech signeru platne.
        /// </summary>
        /// <returns>True - vsechny reference jsou platne. False - nektera reference neni platna nebo neni zadny signer.</returns>
        private bool IsValidReferences()
        {
            // Starts false so that an empty Signers list reports the references as not valid.
            bool result = false;
            foreach (IXmlSignatureSigner signer in Signers)
            {
                // Assumes each signer keeps its references in a Dictionary<string, bool>, as
                // XmlSignatureSigner does.
                System.Collections.Generic.Dictionary<string, bool> list = signer.References as System.Collections.Generic.Dictionary<string, bool>;
                if (list.ContainsValue(false)) return false;
                // A signer with no references still counts as valid.
                result = true;
            }
            return result;
        }

        #endregion Methods

        #region Internal Properties

        internal TElXMLDOMDocument Document { get; set; }

        #endregion Internal Properties

    }
}
