/*
 * Wraps a library X509 certificate and exposes its usage flags, validity dates, names, identifiers
 * and revocation lists through ISignatureCertificate. The certificate can be set directly or from
 * a .NET X509Certificate2. Setting it from X509Certificate2 converts it, loads an RSA private key
 * when the library conversion did not pick one up, and adds the result to the lazily created
 * SignatureStorage reached through Storage. Several string properties are computed on first read
 * and cached in private fields. GetSignatureCertificate turns any ISignatureCertificate into this
 * type so signers can reach the library certificate.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class SignatureCertificate : ISignatureCertificate
    {
        #region Private declarations
        /// <summary>
        /// Compared as a dotted string against each extension in the OtherExtensions list in
        /// IsQualified.
        /// </summary>
        public const string QualifiedOID = @"1.3.6.1.5.5.7.1.3";
        private SBX509.TElX509Certificate _certificate;
        private IList<object> _crls;
        private IList<object> _oCSPResponses;
        private SignatureStorage _storage;
        #endregion

        #region Properties
        public SBX509.TElX509Certificate Certificate
        {
            get
            {
                return _certificate;
            }
            set
            {
                _certificate = value;
            }
        }
        public X509Certificate2 X509Certificate
        {
            get
            {
                // The conversion runs on every read, which is why Owner and Issuer cache the
                // strings they take from it.
                return _certificate.ToX509Certificate2(true);
            }
            set
            {
                // Besides converting, the setter adds the certificate to Storage, which creates
                // and initializes a storage if none was set.
                _certificate = X509CertificateToSignerCertificate(value);
            }
        }
                
        /// <summary>
        /// Возращает True если сертификат выпущен для УЦ.
        /// </summary>
        public bool IsForCA
        {
            get
            {
                // These flag properties read Certificate without a null check, so they throw when
                // no certificate has been set.
                return Certificate.Extensions.BasicConstraints.CA;
            }
        }

        /// <summary>
        /// Возращает True если сертификат выпущен с возможностью аутификации клиента.
        /// </summary>
        public bool IsForAuthentication
        {
            get
            {
                return Certificate.Extensions.ExtendedKeyUsage.ClientAuthentication;
            }
        }

        /// <summary>
        /// Возращает True если сертификат выпущен с возможностью использовать для подписи времени.
        /// </summary>
        public bool IsForTimeStamping
        {
            get
            { 
                return Certificate.Extensions.ExtendedKeyUsage.TimeStamping;
            }
        }
        
        /// <summary>
        /// Возращает True если сертификат выпущен с возможностью использовать для электронной подписи.
        /// </summary>
        public bool IsForDigitalSignature
        {
            get
            {
                return Certificate.Extensions.KeyUsage.DigitalSignature;
            }
        }

        /// <summary>
        /// Возращает True если сертификат выпущен с возможностью использовать для подписи.
        /// </summary>
        public bool IsForSign
        {
            get
            {
                return Certificate.CanSign;
            }
        }

        /// <summary>
        /// Возращает True если сертификат выпущен с возможностью использовать для шифрования.
        /// </summary>
        public bool IsForEncrypt
        {
            get
            {
                return Certificate.CanEncrypt;
            }
        }

        /// <summary>
        /// Возращает True если сертификат квалифицированный.
        /// </summary>
        public bool IsQualified
        {
            get
            {
                // Only the extensions the library keeps in the OtherExtensions list are scanned.
                // The first one whose OID string equals QualifiedOID returns true, and a
                // certificate with no match returns false.
                for (int i = 0; i < Certificate.Extensions.OtherCount; i++)
                {
                    SBX509Ext.TElCustomExtension extension = Certificate.Extensions.get_OtherExtensions(i);
                    string oid = SBStrUtils.__Global.OIDToStr(extension.OID);
                    if (!string.IsNullOrEmpty(oid) && QualifiedOID.Equals(oid)) return true;
                }
                return false;    
            }
        }

        /// <summary>
        /// Дата и время начала действия сертификата.
        /// </summary>
        public System.DateTime ValidFrom
        {
            get
            {
                return Certificate.ValidFrom;
            }
        }

        /// <summary>
        /// Дата и время окончания срока действия сертификата.
        /// </summary>
        public System.DateTime ValidTo
        {
            get
            {
                return Certificate.ValidTo;
            }
        }

        /// <summary>
        /// Владелец сертификата.
        /// </summary>
        private string _owner = string.Empty;
        public string Owner
        {
            get
            {
                // An empty string marks a value not yet computed, so a certificate whose value
                // really is empty is recomputed on each read; the same holds for every cached
                // property below.
                if (string.IsNullOrEmpty(_owner)) _owner = X509Certificate.Subject;
                return _owner;
            }
        }

        /// <summary>
        /// Имя владельца сертификата.
        /// </summary>
        private string _ownerName = string.Empty;
        public string OwnerName
        {
            get
            {
                // This returns a display name rather than the full subject string that Owner
                // returns; see GetSubjectName for the fallback order.
                if (string.IsNullOrEmpty(_ownerName)) _ownerName = GetSubjectName(Certificate.SubjectName);
                return _ownerName;
            }
        }

        /// <summary>
        /// Издатель сертификата.
        /// </summary>
        private string _issuer = string.Empty;
        public string Issuer
        {
            get
            {
                if (string.IsNullOrEmpty(_issuer)) _issuer = X509Certificate.Issuer;
                return _issuer;
            }
        }

        /// <summary>
        /// Имя издателя сертификата.
        /// </summary>
        private string _issuerName = string.Empty;
        public string IssuerName
        {
            get
            {
                if (string.IsNullOrEmpty(_issuerName)) _issuerName = GetSubjectName(Certificate.IssuerName);
                return _issuerName;
            }
        }

        /// <summary>
        /// Возвращает состояние наличия приватного ключа для сертификата.
        /// </summary>
        public bool HasPrivateKey
        {
            get
            {
                return Certificate.PrivateKeyExists;
            }
        }

        /// <summary>
        /// Возвращает состояние наличия приватного ключа для сертификата с возможностью экспорта.
        /// </summary>
        public bool HasExportablePrivateKey
        {
            get
           {
                return Certificate.PrivateKeyExtractable;
            }
        }

        /// <summary>
        /// Отпечаток сертификата.
        /// </summary>
        
        private string _certificateHash = string.Empty;
        public string CertificateHash
        {
            get
            {
                // The SHA-1 hash of the certificate is rendered as a string by DigestToStr160 and
                // cached.
                if (string.IsNullOrEmpty(_certificateHash)) _certificateHash = SBUtils.__Global.DigestToStr160(Certificate.GetHashSHA1(), false);
                return _certificateHash;
            }
        }

        /// <summary>
        /// Возвращает серийный номер сертификата.
        /// </summary>
        /// <value>
        /// Серийный номер сертификата.
        /// </value>
        private string _serialNumber = string.Empty;
        public string SerialNumber
        {
            get
            {
                // Upper-cased after conversion, so comparisons against this value see a single
                // letter case.
                if (string.IsNullOrEmpty(_serialNumber)) _serialNumber = SBUtils.__Global.BinaryToString(Certificate.SerialNumber).ToUpper();
                return _serialNumber;
            }
        }

        /// <summary>
        /// Возвращает идентификатор ключя.
        /// </summary>
        /// <value>
        /// Идентификатор ключя.
        /// </value>
        private string _keyIdentifier = string.Empty;
        public string KeyIdentifier
        {
            get
            {
                // SignatureCertificateChain matches this value and CAKeyIdentifier to link a
                // certificate to its issuer.
                if (string.IsNullOrEmpty(_keyIdentifier)) _keyIdentifier = SBUtils.__Global.BinaryToString(Certificate.Extensions.SubjectKeyIdentifier.KeyIdentifier);
                return _keyIdentifier;
            }
        }

        /// <summary>
        /// Возвращает серийный номер центра сертификации.
        /// </summary>
        /// <value>
        /// Cерийный номер центра сертификации.
        /// </value>
        private string _caSerialNumber = string.Empty;
        public string CASerialNumber
        {
            get
            {
                // Taken from the authority key identifier extension of this certificate, not from
                // the issuer's own certificate.
                if (string.IsNullOrEmpty(_caSerialNumber)) _caSerialNumber = SBUtils.__Global.BinaryToString(Certificate.Extensions.AuthorityKeyIdentifier.AuthorityCertSerial);
                return _caSerialNumber;
            }
        }

        /// <summary>
        /// Возвращает идентификатор ключя центра сертификации.
        /// </summary> 
        /// <value>
        /// Идентификатор ключя центра сертификации.
        /// </value>
        private string _caKeyIdentifier = string.Empty;
        public string CAKeyIdentifier
        {
            get
            {
                if (string.IsNullOrEmpty(_caKeyIdentifier)) _caKeyIdentifier = SBUtils.__Global.BinaryToString(Certificate.Extensions.AuthorityKeyIdentifier.KeyIdentifier);
                return _caKeyIdentifier;
            }
        }

        /// <summary>
        /// Возвращает True если сертификат создан на указанный субьект и подписан им.
        /// </summary>
        public bool IsSelfSigned
        {
            get
            {
                return Certificate.SelfSigned;
            }
        }

        /// <summary>
        /// Возвращает цепочку сертификров.
        /// </summary>
        public IList<object> CertificateChain { get; set; }
        #endregion

        public void AddCRL(object crl)
        {
            
        }

        /// <summary>
        /// Возвращает хранилище сертификатов.
        /// </summary>
        public SignatureStorage GetStorage()
        {
            if (_storage == null)
            {
                // Initialize runs only when the storage is created here; a storage assigned
                // through the Storage setter is used as given.
                _storage = new SignatureStorage();
                _storage.Initialize();
            }
            return _storage;
        }
        private void AddEldosCertificate(SBX509.TElX509Certificate cert, bool withChain = true)
        {
            ((SignatureStorage)Storage).Storage.Add(cert, cert.PrivateKeyExists);
        }

        public void AddCertificate(byte[] cert, bool withChain = true)
        {
            SBX509.TElX509Certificate certificate = new SBX509.TElX509Certificate();
            // Both overloads convert the input to a library certificate and add it to the storage;
            // they do not change Certificate.
            certificate.LoadFromBuffer(cert);
            AddEldosCertificate(certificate, withChain);
        }

        public void AddCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, bool withChain = true)
        {
            SBX509.TElX509Certificate certificate = new SBX509.TElX509Certificate();
            certificate.FromX509Certificate2(cert);
            AddEldosCertificate(certificate, withChain);
        }
        public SignatureCertificate()
        {
            // The three lists are non-null right after construction, so callers can add to them
            // directly.
            CertificateChain = new List<object>();
            CRLs = new List<object>();
            OCSPResponses = new List<object>();
        }
        public IList<object> CRLs
        {
            get
            {
                return _crls;
            }
            set
            {
                _crls = value;
            }
        }

        public IList<object> OCSPResponses
        {
            get
            {
                return _oCSPResponses;
            }
            set
            {
                _oCSPResponses = value;
            }
        }

        public ISignatureStorage Storage
        {
            get
            {
                return GetStorage();
            }
            set
            {
                // A value that is not a SignatureStorage becomes null here, so the next read of
                // Storage creates and initializes a fresh one.
                _storage = value as SignatureStorage;
            }
        }

        public static SignatureCertificate GetSignatureCertificate(ISignatureCertificate certificate)
        {
            if (certificate == null) throw new ArgumentNullException("Certificate may not be null");
            // An existing SignatureCertificate is returned as the same instance, not copied.
            if (certificate is SignatureCertificate) return certificate as SignatureCertificate;
            else
            {
                SignatureCertificate eCert = new SignatureCertificate();
                // Storage must be set before X509Certificate, because that setter adds the
                // converted certificate to Storage. Assigning it first puts the certificate into
                // this fresh storage, and GetStorage then does not create and Initialize one.
                eCert.Storage = new SignatureStorage();
                eCert.X509Certificate = certificate.X509Certificate;
                // The chain, CRL and OCSP lists are assigned by reference, so the new wrapper and
                // the source share the same list objects.
                eCert.CertificateChain = certificate.CertificateChain;
                eCert.CRLs = certificate.CRLs;
                eCert.OCSPResponses = certificate.OCSPResponses;
                return eCert;

            }
        }
        private SBX509.TElX509Certificate X509CertificateToSignerCertificate(X509Certificate2 x509Certificate)
        {
            SBX509.TElX509Certificate certificate = new SBX509.TElX509Certificate();
            certificate.FromX509Certificate2(x509Certificate);
            // This branch runs when .NET reports a private key but the converted library
            // certificate has none; the RSA parameters are then exported and loaded into the
            // library certificate.
            if (!certificate.PrivateKeyExists && x509Certificate.HasPrivateKey)
            {
                try
                {
                    // The cast succeeds only for keys exposed as RSACryptoServiceProvider, and
                    // ExportParameters(true) needs an exportable private key. Either failure lands
                    // in the catch below and leaves the certificate without a key, but it is still
                    // added to the storage.
                    System.Security.Cryptography.RSACryptoServiceProvider rsa = (System.Security.Cryptography.RSACryptoServiceProvider)x509Certificate.PrivateKey;
                    System.Security.Cryptography.RSAParameters p = rsa.ExportParameters(true);
                    Int32 count = 0;
                    byte[] bt = null;
                    // The first call passes a null buffer only to learn the required size in
                    // count. The buffer is then allocated to that size and the second call fills
                    // it. Example: if count comes back as 1190, bt becomes a 1190-byte array and
                    // LoadKeyFromBuffer reads all 1190 bytes.
                    SBRSA.__Global.EncodePrivateKey(p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ, ref bt, ref count);
                    bt = new byte[count];
                    SBRSA.__Global.EncodePrivateKey(p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ, ref bt, ref count);
                    certificate.LoadKeyFromBuffer(bt, 0, count);
                }
                catch
                { }
            }
            ((SignatureStorage)Storage).Storage.Add(certificate, certificate.PrivateKeyExists);
            return certificate;
        }
        private string GetSubjectName(SBX509.TName name)
        {
            string result = string.Empty;
            // Falls back in order: common name, then organizational unit, then organization.
            // Example: a name with an empty CN and OU "Sales" yields "Sales". If all three are
            // empty, the result is empty and the caching properties recompute it on each read.
            if (string.IsNullOrEmpty(result)) result = name.CommonName;
            if (string.IsNullOrEmpty(result)) result = name.OrganizationUnit;
            if (string.IsNullOrEmpty(result)) result = name.Organization;
            return result;
        }
    }
}
