/*
 * Declares the public contract of a document signing library: enums for formats and options,
 * parameter interfaces that carry input, output, signer certificate and time stamp settings, and
 * result interfaces that describe signers and validation findings. A caller fills a parameter
 * object and passes it to ISignature.Sign, SignBytes or Validate. Validate returns an
 * ISignatureInfo whose signers and ISignatureValidationResult items report what was found.
 * Certificates are listed by ISignatureStorage variants (file, LDAP, Windows store, token), which
 * can ask for passwords through PasswordEvent and report token changes through SlotEvent.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace LordaRen.DocSigner
{
    #region Enums

    /// <summary>
    /// Marked as flags, but its only member is Ok with value 0, so no non-empty combination has a
    /// name; compare with Ok directly, because HasFlag(Ok) returns true for every value.
    /// </summary>
    [Flags]
    public enum CertificateResult
    {
        Ok = 0
    }

    /// <summary>
    /// Enum members carry explicit numbers, so reordering names never changes the integer each maps
    /// to; this matters wherever values cross COM or are stored as numbers.
    /// </summary>
    public enum CmsSignatureType
    {
        CMS = 0,
        CAdES = 1
    }

    /// <summary>
    /// Shared by ISignatureParameter.SignatureHashAlgorithm and
    /// ITimeStampParameter.TimeStampHashAlgorithm, so one choice list serves both the signature
    /// digest and the time stamp request.
    /// </summary>
    public enum HashSignatureAlgorithm
    {
        SHA1 = 0,
        SHA256 = 1,
        SHA386 = 2,
        SHA512 = 3
    }

    public enum PdfSignatureType
    {
        PDF = 0,
        PAdES = 1
    }

    /// <summary>
    /// Used both for the overall ISignatureInfo.ValidationState and for each
    /// ISignatureValidationItem.State.
    /// </summary>
    public enum SignatureValidationState
    {
        Ok = 0,
        Unknown = 1,
        Error = 2
    }

    /// <summary>
    /// Container format of an ISignatureFileStorage, whose data is given either by FileName or by
    /// Content.
    /// </summary>
    public enum StorageFileType
    {
        DER = 0,
        PEM = 1,
        PKCS7 = 2,
        PFX = 3,
        JKS = 4
    }

    public enum StorageTokenType
    {
        Aladdin = 0,
        ProID = 1,
        ProIDQsealService = 2,
        ProIDQsealCard = 3,
        MiniLector = 4,
        AladdinCA = 5
    }

    public enum StorageWindowsType
    {
        System = 0,
        LDAP = 1,
        Memory = 2,
        Registry = 3
    }

    /// <summary>
    /// Selects which ITimeStampParameter credentials apply: none, the TimeStampUserName and
    /// TimeStampUserPassword pair, or TimeStampAuthCertificate.
    /// </summary>
    public enum TimeStampAuthType
    {
        None = 0,
        Password = 1,
        Certificate = 2
    }

    /// <summary>
    /// Combinable flags: Corrupted (1) with Unknown (2) gives 3, and Ok (0) means no flag is set;
    /// test bits with a mask, since HasFlag(Ok) is true for any value.
    /// </summary>
    [Flags]
    public enum ValidResult
    {
        Ok = 0,
        Corrupted = 1,
        Unknown = 2
    }

    public enum XadesType
    {
        XAdES = 0,
        XAdES_BES = 1,
        XAdES_EPES = 2,
        XAdES_T = 3,
        XAdES_C = 4,
        XAdES_X = 5,
        XAdES_XL = 6,
        XAdES_A = 7
    }

    public enum XmlCharsetEncoding
    {
        UTF8 = 0,
        UTF16 = 1,
        UTF16BE = 2,
        UTF16LE = 3,
        WINDOWS1250 = 4,
        ISO88591 = 5,
        ISO88592 = 6
    }

    public enum XmlSignatureCanonicalization
    {
        None = 0,
        Minimal = 1,
        Canonical = 2,
        WithComment = 3,
        Exclusive = 4,
        ExclusiveWithComment = 5
    }

    /// <summary>
    /// Detached pairs with the InputDetachedPath, InputDetachedBytes and InputDetachedXml members
    /// that IXmlValidateParameter gets through IDetachedParameter.
    /// </summary>
    public enum XmlSignatureType
    {
        Enveloped = 0,
        Enveloping = 1,
        Detached = 2
    }

    public enum XmlSignatureUsage
    {
        XML = 0,
        XAdES = 1,
        DASTA3 = 2
    }

    #endregion Enums


    #region Delegates

    /// <summary>
    /// The handler receives the alias that needs a password and supplies it by writing to the ref
    /// argument; ISignatureStorage.OnNeedPassword uses this type.
    /// </summary>
    public delegate bool PasswordEvent(string alias, ref string password);

    /// <summary>
    /// Signature of ISignatureTokenStorage.OnTokenInsert and OnTokenRemove, which pass the affected
    /// slot.
    /// </summary>
    public delegate void SlotEvent(ISignatureTokenSlot slot);

    #endregion Delegates


    #region Parameters

    /// <summary>
    /// IDispatch exposure lets late-bound COM clients call members by name; input can be given as a
    /// file path or as bytes, and Validate reports problems with the parameter object as an
    /// ISignatureValidationResult.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IParameter
    {
        string InputPath { get; set; }
        byte[] InputBytes { get; set; }
        ISignatureValidationResult Validate();
    }

    /// <summary>
    /// Adds the separately supplied content that a detached signature refers to, again as path or
    /// bytes.
    /// </summary>
    public interface IDetachedParameter : IParameter
    {
        string InputDetachedPath { get; set; }
        byte[] InputDetachedBytes { get; set; }
    }

    public interface ITimeStampParameter
    {
        string TimeStampServerUri { get; set; }
        TimeStampAuthType TimeStampAuthType { get; set; }
        HashSignatureAlgorithm TimeStampHashAlgorithm { get; set; }
        string TimeStampUserName { get; set; }
        string TimeStampUserPassword { get; set; }
        ISignatureCertificate TimeStampAuthCertificate { get; set; }
    }

    /// <summary>
    /// The fixed Guid is the COM identity of this interface, so COM clients built against it stop
    /// finding it if it changes; it joins input, output, signer and time stamp settings in one
    /// object.
    /// </summary>
    [ComVisible(true)]
    [Guid("DD75E9D5-E6B4-481A-A80C-147D502E3915")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISignatureParameter : IParameter, ITimeStampParameter
    {
        string OutputPath { get; set; }
        HashSignatureAlgorithm SignatureHashAlgorithm { get; set; }
        ISignatureCertificate UserCertificate { get; set; }
        /// <summary>
        /// ExternalSignature and the Ext* members describe a remote signer: its URI, its
        /// certificate bytes, and either default credentials or user name, password and domain.
        /// </summary>
        bool ExternalSignature { get; set; }
        string ExternalSignerUri { get; set; }
        byte[] ExternalCertBytes { get; set; }
        bool ExtSigDefaultCredentials { get; set; }
        string ExtSigUserName { get; set; }
        string ExtSigPassword { get; set; }
        string ExtSigDomain { get; set; }
        string OCSPServerUri { get; set; }
    }

    public interface IValidateParameter : IParameter, ITimeStampParameter
    {
        bool CanValidate { get; set; }
    }

    /// <summary>
    /// IsDetached chooses whether the CMS signature is kept apart from its content, which then
    /// comes through the inherited InputDetachedPath or InputDetachedBytes.
    /// </summary>
    public interface ICmsParameter : IDetachedParameter
    {
        bool IsDetached { get; set; }
    }

    public interface ICmsSignatureParameter : ISignatureParameter, ICmsParameter
    {
        string ContentType { get; set; }
    }

    public interface ICmsValidateParameter : IValidateParameter, ICmsParameter
    {
    }

    /// <summary>
    /// Invisible and SignatureWidget together describe whether and how the signature appears on the
    /// page; Contact, Reason, Location and Author are descriptive fields.
    /// </summary>
    public interface IPdfSignatureParameter : ISignatureParameter
    {
        PdfSignatureType SignatureType { get; set; }
        bool Invisible { get; set; }
        IPdfSignatureWidgetParameter SignatureWidget { get; set; }
        string Contact { get; set; }
        string Reason { get; set; }
        string Location { get; set; }
        string Author { get; set; }
    }

    public interface IPdfValidateParameter : IValidateParameter
    {
    }

    /// <summary>
    /// SizeX and SizeY are bytes, so they range from 0 to 255, while PosX and PosY are ints;
    /// AutoPos, Visible, Print and ShowOnAllPages are independent switches.
    /// </summary>
    public interface IPdfSignatureWidgetParameter
    {
        bool Visible { get; set; }
        bool Print { get; set; }
        bool ShowOnAllPages { get; set; }
        bool ShowTimeStamp { get; set; }
        byte SizeX { get; set; }
        byte SizeY { get; set; }
        int PosX { get; set; }
        int PosY { get; set; }
        bool AutoPos { get; set; }
        byte[] BackgroundImage { get; set; }
    }

    /// <summary>
    /// InputXml is a third input form beside path and bytes; DTDs is read-only as a sequence and
    /// changes only through AddDTD, RemoveDTD and ClearDTDs.
    /// </summary>
    public interface IXmlParameter : IParameter
    {
        XmlDocument InputXml { get; set; }
        XmlSignatureUsage SignatureUsage { get; set; }
        XmlSignatureType SignatureType { get; set; }
        XmlSignatureCanonicalization SignatureCanonicalization { get; set; }
        XmlCharsetEncoding CharsetEncoding { get; set; }
        IEnumerable<string> DTDs { get; }
        void AddDTD(string dtd);
        bool RemoveDTD(string dtd);
        void ClearDTDs();
    }

    /// <summary>
    /// COM-visible with its own Guid; XPaths follows the same pattern as DTDs, a read-only sequence
    /// edited only through AddXPath, RemoveXPath and ClearXPaths.
    /// </summary>
    [ComVisible(true)]
    [Guid("FC0C63B4-673E-47F1-9D71-5D6EA25148C5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IXmlSignatureParameter : ISignatureParameter, IXmlParameter
    {
        string XmlPrefix { get; set; }
        IEnumerable<string> XPaths { get; }
        void AddXPath(string xPath);
        bool RemoveXPath(string xPath);
        void ClearXPaths();
    }

    public interface IXadesSignatureParameter : IXmlSignatureParameter
    {
        string XadesPrefix { get; set; }
        XadesType XadesType { get; set; }
    }

    /// <summary>
    /// Inherits IParameter through three paths; C# interfaces merge these, so InputPath, InputBytes
    /// and Validate exist once on an implementing object.
    /// </summary>
    public interface IXmlValidateParameter : IValidateParameter, IDetachedParameter, IXmlParameter
    {
        XmlDocument InputDetachedXml { get; set; }
    }

    /// <summary>
    /// Repeats a subset of ISignatureParameter members without inheriting from it or IParameter, so
    /// an object typed only by this interface cannot be passed to ISignature.Sign.
    /// </summary>
    public interface IBrirerixXmlSignatureParameter
    {
        string InputPath { get; set; }
        byte[] InputBytes { get; set; }
        ISignatureValidationResult Validate();
        string OutputPath { get; set; }
        HashSignatureAlgorithm SignatureHashAlgorithm { get; set; }
        ISignatureCertificate UserCertificate { get; set; }
    }

    #endregion Parameters


    #region Signatures

    /// <summary>
    /// Sign returns nothing, whereas SignBytes returns the signed result as a byte array; Validate
    /// takes the validation side of the parameter hierarchy and returns ISignatureInfo.
    /// </summary>
    public interface ISignature
    {
        void Sign(ISignatureParameter parameter);
        byte[] SignBytes(ISignatureParameter parameter);
        ISignatureInfo Validate(IValidateParameter parameter);
    }

    /// <summary>
    /// Adds XML-only operations: signing into an XmlDocument, removing signatures, merging two
    /// detached signatures as bytes or as documents, and adding a time stamp.
    /// </summary>
    public interface IXmlSignature : ISignature
    {
        XmlDocument SignXml(IXmlSignatureParameter parameter);
        void RemoveSignatures(IXmlSignatureParameter parameter);
        byte[] MergeDetachedSignaturesBytes(byte[] firstSignature, byte[] secondSignature);
        XmlDocument MergeDetachedSignaturesXml(XmlDocument firstSignature, XmlDocument secondSignature);
        XmlDocument AddTimeStampXml(IXmlValidateParameter parameter);
    }

    #endregion Signatures


    #region Signature info

    /// <summary>
    /// Signers is a read-only sequence edited through AddSigner, RemoveSigner and ClearSigners;
    /// ValidationResult holds the itemized findings behind ValidationState.
    /// </summary>
    public interface ISignatureInfo
    {
        SignatureValidationState ValidationState { get; }
        bool IsValidated { get; }
        IEnumerable<ISignatureSigner> Signers { get; }
        void AddSigner(ISignatureSigner signer);
        bool RemoveSigner(ISignatureSigner signer);
        void ClearSigners();
        ISignatureValidationResult ValidationResult { get; }
    }

    public interface ICmsSignatureInfo : ISignatureInfo
    {
        byte[] Content { get; }
    }

    public interface IXmlSignatureInfo : ISignatureInfo
    {
        bool IsReferencesValid { get; }
    }

    /// <summary>
    /// Order is the only settable member, so callers can renumber signers; FirstTimeStamp and
    /// LastTimeStamp hold the earliest and latest time stamp dates.
    /// </summary>
    public interface ISignatureSigner
    {
        int Order { get; set; }
        X509Certificate2 X509Certificate { get; }
        ISignatureCertificate Certificate { get; }
        DateTime SigningTime { get; }
        string SignerName { get; }
        string SerialNumber { get; }
        DateTime FirstTimeStamp { get; }
        DateTime LastTimeStamp { get; }
    }

    public interface IPdfSignatureSigner : ISignatureSigner
    {
        string AuthorName { get; }
        string SignatureName { get; }
        string Reason { get; }
    }

    /// <summary>
    /// References maps each reference string to whether it validated; AddReference and
    /// ChangeReference take the same arguments.
    /// </summary>
    public interface IXmlSignatureSigner : ISignatureSigner
    {
        IEnumerable<KeyValuePair<string, bool>> References { get; }
        XmlSignatureType SignatureType { get; }
        XmlSignatureCanonicalization SignatureCanonicalization { get; }
        void AddReference(string reference, bool validation);
        void ChangeReference(string reference, bool validation);
        bool RemoveReference(string reference);
        void ClearReferences();
    }

    public interface IXadesSignatureSigner : IXmlSignatureSigner
    {
        string XadesVersion { get; }
        XadesType XadesType { get; }
    }

    public interface ISignatureValidationItem
    {
        SignatureValidationState State { get; }
        ISignatureSigner Signer { get; }
        string ResultCode { get; }
        string ResultText { get; }
    }

    /// <summary>
    /// Each Add* overload creates one item of that severity; the shorter overloads leave out text
    /// or signer, and HasError and HasWarning summarize the items.
    /// </summary>
    public interface ISignatureValidationResult : IEnumerable<ISignatureValidationItem>
    {
        bool HasError { get; }
        bool HasWarning { get; }
        void Add(ISignatureValidationItem item);
        void AddError(string resultCode, string resultText, ISignatureSigner signer);
        void AddError(string resultCode, string resultText);
        void AddError(string resultCode);
        void AddWarning(string resultCode, string resultText, ISignatureSigner signer);
        void AddWarning(string resultCode, string resultText);
        void AddWarning(string resultCode);
        void AddInfo(string resultCode, string resultText, ISignatureSigner signer);
        void AddInfo(string resultCode, string resultText);
        void AddInfo(string resultCode);
        void Clear();
    }

    #endregion Signature info


    #region Certificates

    public interface ISignatureCertificate
    {
        string OwnerName { get; }
        string Issuer { get; }
        string Owner { get; }
        string IssuerName { get; }
        DateTime ValidFrom { get; }
        DateTime ValidTo { get; }
        string CertificateHash { get; }
        string SerialNumber { get; }
        string KeyIdentifier { get; }
        string CASerialNumber { get; }
        string CAKeyIdentifier { get; }
        bool IsForSign { get; }
        bool IsForEncrypt { get; }
        bool IsForDigitalSignature { get; }
        bool IsForAuthentication { get; }
        bool IsForCA { get; }
        bool IsForTimeStamping { get; }
        bool IsSelfSigned { get; }
        bool IsQualified { get; }
        bool HasPrivateKey { get; }
        bool HasExportablePrivateKey { get; }
        ISignatureStorage Storage { get; set; }
        X509Certificate2 X509Certificate { get; set; }
        /// <summary>
        /// CertificateChain, CRLs and OCSPResponses are typed IList&lt;object&gt;, so the contract
        /// does not fix the element type of these lists.
        /// </summary>
        IList<object> CertificateChain { get; set; }
        IList<object> CRLs { get; set; }
        IList<object> OCSPResponses { get; set; }
        void AddCRL(object crl);
        void AddCertificate(X509Certificate2 certificate, bool withChain);
        void AddCertificate(byte[] certificate, bool withChain);
    }

    /// <summary>
    /// Child and Parent step one level down or up between RootCertificate and EndCertificate;
    /// IsComplete tells whether the whole path is present.
    /// </summary>
    public interface ISignatureCertificateChain
    {
        ISignatureCertificate RootCertificate { get; }
        ISignatureCertificate EndCertificate { get; }
        ISignatureCertificate Child(ISignatureCertificate parent);
        ISignatureCertificate Parent(ISignatureCertificate child);
        bool IsComplete { get; }
    }

    public interface ISignatureCrl
    {
        DateTime ValidFrom { get; set; }
        DateTime NextUpdate { get; set; }
        ICollection<ISignatureCrlItem> Items { get; set; }
    }

    public interface ISignatureCrlItem
    {
        DateTime RevocationDate { get; set; }
    }

    #endregion Certificates


    #region Storages

    /// <summary>
    /// Disposable, so a storage should be disposed once its certificates are no longer needed;
    /// Initialize returns a string and IsInitialize is settable from outside.
    /// </summary>
    public interface ISignatureStorage : IDisposable
    {
        string Name { get; set; }
        string Password { get; set; }
        bool IsInitialize { get; set; }
        event PasswordEvent OnNeedPassword;
        IEnumerable<ISignatureCertificate> GetCertificates();
        ISignatureCertificate FindCertificateBySerialNumber(string serialNumber);
        ISignatureCertificate FindCertificateByKeyIdentifier(string identifier);
        bool AddCertificate(ISignatureCertificate certificate);
        bool AddCrl(ISignatureCrl crl);
        bool RemoveCrl(ISignatureCrl crl);
        bool ClearCrl();
        List<ISignatureCertificateChain> GetChains();
        string Initialize();
    }

    public interface ISignatureFileStorage : ISignatureStorage
    {
        string FileName { get; set; }
        byte[] Content { get; set; }
        StorageFileType FileType { get; set; }
    }

    public interface ISignatureLdapStorage : ISignatureStorage
    {
        string Server { get; set; }
        string Tree { get; set; }
    }

    public interface ISignatureWindowsStorage : ISignatureStorage
    {
        StorageWindowsType StorageType { get; set; }
        IEnumerable<string> StoragesName { get; set; }
        void AddStorageName(string name);
    }

    public interface ISignatureTokenSlot
    {
        string SlotName { get; set; }
        string TokenName { get; set; }
        string TokenSerial { get; set; }
        string Password { get; set; }
        bool IsActive { get; }
        bool Login();
        bool Logout();
    }

    /// <summary>
    /// Tokens lists the slots; InitializeToken prepares one slot, with an overload that also takes
    /// a password, and DeInitializeTokens releases them all.
    /// </summary>
    public interface ISignatureTokenStorage : ISignatureStorage
    {
        StorageTokenType TokenType { get; set; }
        ICollection<ISignatureTokenSlot> Tokens { get; }
        event SlotEvent OnTokenInsert;
        event SlotEvent OnTokenRemove;
        string DeInitializeTokens();
        string InitializeToken(ISignatureTokenSlot slot);
        string InitializeToken(ISignatureTokenSlot slot, string password);
    }

    /// <summary>
    /// Offers lookup and Initialize like ISignatureStorage but does not derive from it, so it has
    /// no events, certificate listing or disposal.
    /// </summary>
    public interface IBrirerixSignatureWindowsStorage
    {
        ISignatureCertificate FindCertificateBySerialNumber(string serialNumber);
        ISignatureCertificate FindCertificateByKeyIdentifier(string identifier);
        string Initialize();
    }

    #endregion Storages
}
