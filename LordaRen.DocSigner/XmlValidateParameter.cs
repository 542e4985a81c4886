/*
 * Holds validation settings for XML signatures and keeps XmlDocument views of the input and the
 * detached input in step with the byte and path inputs kept by the base ValidateParameter. Setting
 * an XmlDocument serializes it into the matching byte field and clears the path. Changing bytes or
 * path through the base drops the cached XmlDocument, and any detached input change forces
 * SignatureType to Detached. Each change raises OnPropertyChanged for the affected names, and
 * IntAllChanged raises all of them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class XmlValidateParameter : ValidateParameter, IXmlValidateParameter
    {
        #region Private fields

        protected XmlSignatureUsage _signatureUsage = XmlSignatureUsage.XML;
        protected XmlSignatureType _signatureType = XmlSignatureType.Enveloped;
        protected XmlCharsetEncoding _charsetEncoding = XmlCharsetEncoding.UTF8;
        protected XmlSignatureCanonicalization _signatureCanonicalization = XmlSignatureCanonicalization.Canonical;
        /// <summary>
        /// Duplicates are allowed; DTDs returns this same list object, typed as IEnumerable.
        /// </summary>
        private List<string> _dTDs = new List<string>();
        #endregion

        public XmlValidateParameter()
        {
        }

        #region Protected fields

        protected System.Xml.XmlDocument _inputXml;
        protected System.Xml.XmlDocument _inputDetachedXml;

        #endregion


        #region IXmlValidateParameter Members

        public System.Xml.XmlDocument InputXml
        {
            get
            {
                return _inputXml;
            }
            set
            {
                _inputXml = value;
                // The change handler saves the document to bytes at once; null clears them.
                ChangeInputXml();
            }
        }

        public System.Xml.XmlDocument InputDetachedXml
        {
            get
            {
                return _inputDetachedXml;
            }
            set
            {
                _inputDetachedXml = value;
                ChangeInputDetachedXml();
            }
        }

        public XmlSignatureUsage SignatureUsage
        {
            get
            {
                return _signatureUsage;
            }
            set
            {
                _signatureUsage = value;
                OnPropertyChanged("SignatureUsage");
            }
        }

        public XmlSignatureType SignatureType
        {
            get
            {
                return _signatureType;
            }
            set
            {
                _signatureType = value;
                OnPropertyChanged("SignatureType");
            }
        }

        public XmlCharsetEncoding CharsetEncoding
        {
            get
            {
                return _charsetEncoding;
            }
            set
            {
                _charsetEncoding = value;
                OnPropertyChanged("CharsetEncoding");
            }
        }

        public XmlSignatureCanonicalization SignatureCanonicalization
        {
            get
            {
                return _signatureCanonicalization;
            }
            set
            {
                _signatureCanonicalization = value;
                OnPropertyChanged("SignatureCanonicalization");
            }
        }

        public IEnumerable<string> DTDs
        {
            get
            {
                return _dTDs;
            }
        }

        public void AddDTD(string dtd)
        {
            _dTDs.Add(dtd);
            OnPropertyChanged("DTDs");
        }

        public bool RemoveDTD(string dtd)
        {
            bool result = _dTDs.Remove(dtd);
            // The notification is raised even when nothing was removed; Remove drops only the
            // first matching entry.
            OnPropertyChanged("DTDs");
            return result;
        }

        public void ClearDTDs()
        {
            _dTDs.Clear();
            OnPropertyChanged("DTDs");
        }

        #endregion

        #region IValidateParameter Members

        protected virtual void IntChangeInputDetachedXml()
        {
            _inputDetachedPath = string.Empty;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // PreserveWhitespace is set on the caller's document before Save because
                // XmlDocument.Save indents the output when it is false, which would change the
                // bytes being validated.
                if (_inputDetachedXml != null) _inputDetachedXml.PreserveWhitespace = true;
                _inputDetachedXml?.Save(ms);
                // A null document yields null bytes, and the empty stream is discarded.
                _inputDetachedBytes = _inputDetachedXml == null ? null : ms.ToArray();
            }
            // This runs for null as well as non-null values, so clearing the detached document
            // still leaves SignatureType at Detached.
            SignatureType = XmlSignatureType.Detached;
            OnPropertyChanged("IsDetached");
            OnPropertyChanged("SignatureType");
            OnPropertyChanged("InputDetachedBytes");
            OnPropertyChanged("InputDetachedPath");
            OnPropertyChanged("InputDetachedXml");
        }

        protected virtual void IntChangeInputXml()
        {
            // The path is cleared so that the bytes serialized from the XmlDocument are the only
            // current input.
            _inputPath = string.Empty;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                if (_inputXml != null) _inputXml.PreserveWhitespace = true;
                _inputXml?.Save(ms);
                _inputBytes = _inputXml == null ? null : ms.ToArray();
            }
            OnPropertyChanged("InputPath");
            OnPropertyChanged("InputBytes");
            OnPropertyChanged("InputXml");
        }

        protected override void IntChangeInputBytes()
        {
            base.IntChangeInputBytes();
            // The field is cleared directly rather than through InputXml, because the property
            // setter would run IntChangeInputXml and overwrite the new bytes with null.
            _inputXml = null;
            OnPropertyChanged("InputXml");
        }

        protected override void IntChangeInputPath()
        {
            base.IntChangeInputPath();
            // Cleared through the field for the same reason, which keeps the newly set path intact
            // instead of blanking it and the bytes.
            _inputXml = null;
            OnPropertyChanged("InputXml");
        }

        protected override void IntChangeInputDetachedPath()
        {
            base.IntChangeInputDetachedPath();
            _inputDetachedXml = null;
            SignatureType = XmlSignatureType.Detached;
            OnPropertyChanged("InputDetachedXml");
        }

        protected override void IntChangeInputDetachedBytes()
        {
            base.IntChangeInputDetachedBytes();
            // Cleared through the field so the detached bytes just set stay in place; the type is
            // switched to Detached as in the other detached handlers.
            _inputDetachedXml = null;
            SignatureType = XmlSignatureType.Detached;
            OnPropertyChanged("InputDetachedXml");
        }

        protected override void IntAllChanged()
        {
            base.IntAllChanged();
            // Base notifications go first, then one for each XML-specific property.
            OnPropertyChanged("InputXml");
            OnPropertyChanged("InputDetachedXml");
            OnPropertyChanged("SignatureUsage");
            OnPropertyChanged("SignatureType");
            OnPropertyChanged("SignatureCanonicalization");
            OnPropertyChanged("CharsetEncoding");
            OnPropertyChanged("DTDs");
        }

        protected void ChangeInputXml()
        {
            // Callers use this non-virtual entry point, while subclasses change the behaviour by
            // overriding IntChangeInputXml; the detached pair below follows the same pattern.
            IntChangeInputXml();
        }

        protected void ChangeInputDetachedXml()
        {
            IntChangeInputDetachedXml();
        }
        #endregion
    }
}
