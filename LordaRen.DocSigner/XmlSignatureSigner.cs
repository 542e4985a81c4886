/*
 * Holds the XML-specific facts of one signer: a map from each reference string to its validation
 * outcome, plus the signature type and canonicalization. Each mutator raises the inherited
 * OnPropertyChanged with the affected property name. The type and canonicalization setters are
 * internal, so only this assembly assigns them.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class XmlSignatureSigner : SignatureSigner, IXmlSignatureSigner
    {
        #region Properties

        /// <summary>
        /// Returns the backing dictionary itself; XmlSignatureInfo.IsValidReferences casts it back
        /// to Dictionary&lt;string, bool&gt;, so returning another type would leave that cast null.
        /// </summary>
        public IEnumerable<KeyValuePair<string, bool>> References
        {
            get
            {
                return _references;
            }
        }
        public XmlSignatureType SignatureType
        {
            get
            {
                return _signatureType;
            }
            internal set
            {
                _signatureType = value;
                OnPropertyChanged("SignatureType");
            }
        }
        public XmlSignatureCanonicalization SignatureCanonicalization
        {
            get
            {
                return _signatureCanonicalization;
            }
            internal set
            {
                _signatureCanonicalization = value;
                OnPropertyChanged("SignatureCanonicalization");
            }
        }

        /// <summary>
        /// A plain auto-property that, unlike the other settable members here, raises no change
        /// notification.
        /// </summary>
        public string Stav { get; set; }

        #endregion Properties


        #region Variables

        protected Dictionary<string, bool> _references = new Dictionary<string, bool>();
        protected XmlSignatureType _signatureType;
        protected XmlSignatureCanonicalization _signatureCanonicalization;

        #endregion Variables


        #region Methods

        /// <summary>
        /// Delegates to ChangeReference, so adding an existing reference overwrites it instead of
        /// throwing as Dictionary.Add would.
        /// </summary>
        public void AddReference(string reference, bool validation)
        {
            ChangeReference(reference, validation);
        }
        /// <summary>
        /// Inserts or updates: AddReference("#a", true) then ChangeReference("#a", false) leaves
        /// one entry "#a" set to false; a null reference throws from the dictionary.
        /// </summary>
        public void ChangeReference(string reference, bool validation)
        {
            if (_references.ContainsKey(reference))
                _references[reference] = validation;
            else
                _references.Add(reference, validation);
            OnPropertyChanged("References");
        }
        /// <summary>
        /// Returns false when the reference was absent, but the notification is raised either way.
        /// </summary>
        public bool RemoveReference(string reference)
        {
            bool result = _references.Remove(reference);
            OnPropertyChanged("References");
            return result;
        }
        public void ClearReferences()
        {
            _references.Clear();
            OnPropertyChanged("References");
        }

        #endregion Methods

    }
}
