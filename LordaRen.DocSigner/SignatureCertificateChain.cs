using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    /// <summary>
    /// Certificates in order from the end certificate (index 0) up to the root (last index).
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class SignatureCertificateChain : ISignatureCertificateChain
    {
        private List<ISignatureCertificate> _certificates = new List<ISignatureCertificate>();
        #region Properties
        /// <summary>
        /// Возвращает состояние цепочки сертификатов.
        /// </summary>
        /// <value>
        /// true - если цепочка сертификатов полная.
        /// </value>
        private bool _isComplete = false;
        public bool IsComplete
        {
            get
            {
                return _isComplete;
            }
            internal set
            {
                _isComplete = value;
            }
        }

        /// <summary>
        /// Возвращает корневой сертификат.
        /// </summary>
        /// <value>
        /// Корневой сертификат.
        /// </value>
        public ISignatureCertificate RootCertificate
        {
            get
            {
                return _certificates.Count == 0 ? null : _certificates[_certificates.Count - 1];
            }
        }

        /// <summary>
        /// Возвращает конечный сертификат.
        /// </summary>
        /// <value>
        /// Конечный сертификат.
        /// </value>
        public ISignatureCertificate EndCertificate
        {
            get
            {
                return _certificates.Count == 0 ? null : _certificates[0];
            }
        }
        #endregion

        /// <summary>
        /// Construct a new instance of wrapper.
        /// </summary>
        public SignatureCertificateChain() { }
        /// <summary>
        /// Walks upward by looking up CAKeyIdentifier in certificatesByKey, which is keyed by KeyIdentifier.
        /// Example: E (issuer key A), I (key A, issuer key R), R (key R, issuer key R) gives [E, I,
        /// R]. The walk stops at R because R names itself. It also stops after adding a certificate
        /// whose own key or issuer key is absent from the dictionary.
        /// </summary>
        internal SignatureCertificateChain(System.Collections.Generic.Dictionary<string, ISignatureCertificate> certificatesByKey, ISignatureCertificate cert)
        {
            do
            {
                _certificates.Add(cert);
                if (!certificatesByKey.Keys.Contains(cert.KeyIdentifier) || !certificatesByKey.Keys.Contains(cert.CAKeyIdentifier)) return;
                cert = certificatesByKey[cert.CAKeyIdentifier];
            }
            while (!_certificates.Contains(cert));
        }

        /// <summary>
        /// Возвращает дочерний сертификат.
        /// </summary> 
        /// <param name="parent">Сертификат издателя.</param>
        /// <returns>
        /// Дочерний сертификат.
        /// </returns>
        public ISignatureCertificate Child(ISignatureCertificate parent)
        {
            // A parent not found gives -2 here and null is returned. The end certificate has no
            // child.
            int indx = Index(parent) - 1;
            if (indx >= 0) return _certificates[indx];
            else return null;
        }

        /// <summary>
        /// Возвращает родительский сертификат.
        /// </summary> 
        /// <param name="child">Дочерний сертификат.</param>
        /// <returns>
        /// Родительский сертификат.
        /// </returns>
        public ISignatureCertificate Parent(ISignatureCertificate child)
        {
            int indx = Index(child) + 1;
            if (indx > 0 && indx < _certificates.Count) return _certificates[indx];
            else return null;
        }

        /// <summary>
        /// Matches by KeyIdentifier, not by reference, so a separate wrapper of the same
        /// certificate is found.
        /// </summary>
        private int Index(ISignatureCertificate certificate)
        {
            if (certificate == null) return -1;
            else return _certificates.FindIndex(t => t.KeyIdentifier == certificate.KeyIdentifier);
        }
        internal void Add(ISignatureCertificate certificate) { _certificates.Add(certificate); }
    }
}
