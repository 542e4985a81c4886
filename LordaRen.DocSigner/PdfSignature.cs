/*
 * Signs and validates PDF documents with the SecureBlackbox PDF and PAdES components by overriding
 * the parameter check, signing and validation hooks of the Signature base class. Signing copies
 * the input bytes to a temporary file and adds a signature field. It then sets up a public-key
 * security handler with the PAdES level, hash, optional timestamp client and certificate storage,
 * and puts the signed file back into the parameter's InputBytes. The certificate comes either from
 * a local user certificate storage or, in external mode, from a ProIDQseal instance. In external
 * mode that instance also produces the signature value through the handler's remote-sign callback.
 * Validation walks every signature in the document and reports one signer per signature, plus an
 * error for each one that fails to validate.
 */
using System;
using System.IO;
using SBPDF;
using System.Net.Http;
using LordaRen.DocSigner.Properties;
using SBCertValidator;
using SBHTTPTSPClient;
using SBX509;
using SBCustomCertStorage;
using System.Threading.Tasks;
using SBPAdES;
using static SBPAdES.__Global;
using static SBPDFSecurity.__Global;

namespace LordaRen.DocSigner
{
    using System.Runtime.ExceptionServices;

    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using SBHTTPSClient;


    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class PdfSignature : Signature
    {
        /// <summary>
        /// The static constructor runs Initialize, so the PDF libraries and the base Signature
        /// setup are in place before any instance is used.
        /// </summary>
        static PdfSignature()
        {
            Initialize();
        }

        /// <summary>
        /// Set by Initialize after the three PDF library initializers have run; later Initialize
        /// calls return early when it is true.
        /// </summary>
        public static bool IsPdfInitialized { get; private set; } = false;
        /// <summary>
        /// Created on the first external signing and kept for later calls on the same instance, so
        /// the URI and credentials of that first parameter are reused afterwards.
        /// </summary>
        private ProIDQseal _ProIDQSeal = null;

        public PdfSignature()
        {
        }

        /// <summary>
        /// Called by the security handler in remote signing mode with the hash to sign; the signed
        /// bytes go back to the library through the ref argument. It blocks on the task's Result,
        /// so a failure in the ProIDQseal call surfaces as an AggregateException inside the
        /// library's signing step.
        /// </summary>
        protected void RemoteSignEvent(Object Sender, Byte[] Hash, ref Byte[] SignedHash)
        {
            Task<Byte[]> task = _ProIDQSeal.Sig(Hash);
            SignedHash = task.Result;
        }

        /// <summary>
        /// Rejects non-PDF parameters before the base check runs parameter.Validate, so
        /// IntSignDocument can cast with "as" and rely on a non-null result.
        /// </summary>
        protected override void IntCheckSignatureParameter(ISignatureParameter parameter)
        {
            if (!(parameter is IPdfSignatureParameter))
                throw new ArgumentException("Argument must implement IPdfSignatureParameter");
            base.IntCheckSignatureParameter(parameter);
        }

        /// <summary>
        /// The document is opened on a read-write file stream, and the signed version is saved into
        /// that same file. result becomes true only after the handler and every signature property
        /// are set. Any earlier exception or early return leaves it false, so the finally block
        /// leaves InputBytes null, which IntSign reports as its IntSignError.
        /// </summary>
        protected override void IntSignDocument(ISignatureParameter parameter)
        {
            IPdfSignatureParameter pdfParameter = parameter as IPdfSignatureParameter;

            base.IntSignDocument(pdfParameter);

            string tempFileName = Path.GetTempFileName();
            bool result = false;
            try
            {
                // GetTempFileName creates an empty file; it is overwritten here with the unsigned
                // input.
                File.WriteAllBytes(tempFileName, parameter.InputBytes);

                using (FileStream io = new FileStream(tempFileName, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite))
                {
                    using (TElPDFDocument pdfDoc = new TElPDFDocument())
                    {
                        pdfDoc.Open(io);
                        // AddSignature returns the index of the new signature field, which is then
                        // used to fetch the signature object configured below.
                        int signatureIndex = pdfDoc.AddSignature();
                        TElPDFSignature signature = pdfDoc.get_Signatures(signatureIndex);

                        TElPDFAdvancedPublicKeySecurityHandler secHandler = new TElPDFAdvancedPublicKeySecurityHandler();
                        // Starts at the basic level, and only PdfSignatureType.PAdES raises it to
                        // enhanced. Only the enhanced level gets a timestamp client, and only when
                        // TimeStampServerUri is set. For example, PAdES with an empty URI signs at
                        // the enhanced level without a TSPClient.
                        secHandler.PAdESSignatureType = TSBPAdESSignatureType.pastBasic;

                        if (pdfParameter.SignatureType.Equals(PdfSignatureType.PAdES))
                            secHandler.PAdESSignatureType = TSBPAdESSignatureType.pastEnhanced;

                        if (secHandler.PAdESSignatureType.Equals(TSBPAdESSignatureType.pastEnhanced))
                        {
                            if (!string.IsNullOrEmpty(parameter.TimeStampServerUri))
                                secHandler.TSPClient = GetTSAClient(pdfParameter);
                        }

                        // Uses the base class mapping; any hash value not listed there falls back
                        // to its default code.
                        secHandler.HashAlgorithm = GetSignatureHashAlgorithmDigest(pdfParameter.SignatureHashAlgorithm);

                        #region OrganizeStorage
                        TElMemoryCertStorage outStore;
                        TElX509Certificate certificate = null;

                        // External mode: the certificate comes from the parameter's
                        // ExternalCertBytes or, if those are null, from calling Sig with a null
                        // hash. The signature value itself is produced later through
                        // RemoteSignEvent.
                        if (parameter.ExternalSignature)
                        {
                            if (_ProIDQSeal == null)
                                _ProIDQSeal = new ProIDQseal(parameter.ExternalSignerUri, parameter.ExtSigDefaultCredentials, parameter.ExtSigUserName, parameter.ExtSigPassword, parameter.ExtSigDomain);

                            byte[] externalCertBytes = null;
                            if (parameter.ExternalCertBytes == null)
                            {
                                // If fetching the certificate throws or yields null, the method
                                // returns without signing. The finally block still runs, so
                                // InputBytes ends up null and the temp file is deleted.
                                try
                                {
                                    Task<Byte[]> task = _ProIDQSeal.Sig(null);
                                    externalCertBytes = task.Result;
                                }
                                catch
                                {
                                    return;
                                }
                                if (externalCertBytes == null)
                                    return;
                            }
                            else
                                externalCertBytes = parameter.ExternalCertBytes;

                            // With the event wired and RemoteSigningMode on, the handler obtains
                            // the signature value from RemoteSignEvent instead of a local private
                            // key.
                            secHandler.OnRemoteSign += new TSBPDFRemoteSignEvent(RemoteSignEvent);
                            secHandler.RemoteSigningMode = true;
                            outStore = new TElMemoryCertStorage();
                            certificate = new TElX509Certificate();
                            certificate.LoadFromBuffer(externalCertBytes);
                            // In external mode the store holds only this one certificate, and
                            // certificate already points to it for the author, location and
                            // contact fallbacks.
                            outStore.Add(certificate, true);
                        }
                        else
                        {
                            // Local mode: ReOrganizeStorage copies the user's certificate into a
                            // new memory store, together with its full chain only for the PAdES
                            // type.
                            SignatureCertificate userCertificate = SignatureCertificate.GetSignatureCertificate(pdfParameter.UserCertificate);
                            outStore = ReOrganizeStorage(userCertificate, userCertificate.Storage, pdfParameter.SignatureType.Equals(PdfSignatureType.PAdES));
                        }

                        secHandler.CertStorage = outStore;
                        #endregion

                        // Adobe.PPKLite is the standard PDF signature handler name that readers
                        // use to pick a verifier.
                        secHandler.CustomName = "Adobe.PPKLite";
                        secHandler.IgnoreChainValidationErrors = true;
                        // Chain validation errors are ignored, but timestamp failures are not.
                        secHandler.IgnoreTimestampFailure = false;

                        // In local mode certificate is still null here, so the first certificate
                        // in the storage that reports CanSign is taken. It is used only to fill in
                        // missing author, location and contact.
                        if (!parameter.ExternalSignature)
                        {
                            for (int i = 0; i < secHandler.CertStorage.Count; i++)
                            {
                                TElX509Certificate currentCertificate = secHandler.CertStorage.get_Certificates(i);
                                if (currentCertificate.CanSign)
                                {
                                    certificate = currentCertificate;
                                    break;
                                }
                            }
                        }

                        // Author, location and contact each fall back to the certificate subject
                        // (common name, locality, e-mail) only when the parameter value is null or
                        // empty; without a certificate they keep the parameter value.
                        string author = pdfParameter.Author;
                        if (string.IsNullOrEmpty(author) && certificate != null)
                            author = certificate.SubjectName.CommonName;

                        string location = pdfParameter.Location;
                        if (string.IsNullOrEmpty(location) && certificate != null)
                            location = certificate.SubjectName.Locality;

                        string contact = pdfParameter.Contact;
                        if (string.IsNullOrEmpty(contact) && certificate != null)
                            contact = certificate.SubjectName.EMailAddress;

                        signature.Handler = secHandler;
                        signature.Invisible = pdfParameter.Invisible;
                        signature.SigningTime = DateTime.UtcNow;
                        signature.AuthorName = author;
                        signature.Location = location;
                        signature.ContactInfo = contact;
                        signature.Reason = pdfParameter.Reason;

                        // The widget settings are applied only when a widget parameter is given;
                        // otherwise the library's defaults for the appearance stay in place.
                        if (pdfParameter.SignatureWidget != null)
                            SetWidgetProperties(signature.WidgetProps, pdfParameter.SignatureWidget);

                        result = true;
                        // Passing true saves the signed document into the temp file stream;
                        // outStore is disposed only after this save.
                        pdfDoc.Close(result);
                        outStore.Dispose();
                    }
                }
            }
            finally
            {
                // InputBytes is cleared first, so a failed run never hands back the unsigned
                // input; on success it is replaced by the signed file's contents.
                parameter.InputBytes = null;
                if (result)
                    parameter.InputBytes = File.ReadAllBytes(tempFileName);
                File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Works in memory on InputBytes and adds one signer per signature in document order. A
        /// signature whose Validate returns false also gets a PdfSignatureCorrupted error tied to
        /// its signer, and the loop goes on with the next one. A document without signatures yields
        /// an info with no signers.
        /// </summary>
        protected override ISignatureInfo IntValidateDocument(IValidateParameter parameter)
        {
            PdfSignatureInfo signatureInfo = new PdfSignatureInfo();

            using (MemoryStream io = new MemoryStream(parameter.InputBytes))
            {
                using (TElPDFDocument pdfDoc = new TElPDFDocument())
                {
                    pdfDoc.Open(io);
                    for (int i = 0; i < pdfDoc.SignatureCount; i++)
                    {
                        TElPDFSignature signature = pdfDoc.get_Signatures(i);
                        bool valid = signature.Validate();

                        PdfSignatureSigner signer = new PdfSignatureSigner();
                        signer.SigningTime = signature.SigningTime;
                        signer.Reason = signature.Reason;
                        signer.AuthorName = signature.AuthorName;

                        // The advanced handler is checked first. Only the plain public-key handler
                        // branch attaches a certificate, and only when exactly one certificate ID
                        // is present, so signers in other cases have no Certificate set.
                        TElPDFAdvancedPublicKeySecurityHandler padesHandler = signature.Handler as TElPDFAdvancedPublicKeySecurityHandler;
                        if (padesHandler != null)
                        {
                            int count = padesHandler.TimestampCount;
                        }
                        else
                        {
                            SBPDFSecurity.TElPDFPublicKeySecurityHandler handler = signature.Handler as SBPDFSecurity.TElPDFPublicKeySecurityHandler;
                            SignatureCertificate certificate = new SignatureCertificate();
                            if (handler != null && handler.CertIDCount == 1)
                            {
                                certificate.Certificate = handler.Certificates.get_Certificates(0);
                                signer.Certificate = certificate;
                            }
                        }
                        if (!valid) signatureInfo.ValidationResult.AddError("PdfSignatureCorrupted", "PDF signature is corrupted or the signed content was changed.", signer);
                        signatureInfo.AddSigner(signer);
                    }
                }
            }
            return signatureInfo;
        }

        /// <summary>
        /// Maps the widget parameter onto the library's widget properties. Visible is inverted into
        /// NoView, and the custom background takes the parameter's image bytes typed as JPEG 2000.
        /// StretchX and StretchY come from SizeX and SizeY, and the caption texts are fixed
        /// literals while HideDefaultText is set.
        /// </summary>
        private void SetWidgetProperties(TElPDFSignatureWidgetProps widget, IPdfSignatureWidgetParameter parameter)
        {
            widget.NoView = !parameter.Visible;//Viditelný podpis
            widget.Print = parameter.Print;
            widget.ShowOnAllPages = parameter.ShowOnAllPages;
            widget.ShowTimestamp = parameter.ShowTimeStamp;

            widget.AutoText = true;
            widget.AutoSize = false;
            widget.AutoFontSize = false;
            widget.AlgorithmCaption = "Algoritmus podpisu:";
            widget.AlgorithmInfo = "Info o algoritmu";
            widget.SignerCaption = "Podepsal:";
            widget.SignerInfo = "Info o podepisujícím";
            widget.Header = "Hlavička";

            widget.AutoStretchBackground = false;
            widget.BackgroundStyle = TSBPDFWidgetBackgroundStyle.pbsCustom;
            widget.Background.Data = parameter.BackgroundImage;
            widget.Background.ImageType = TSBPDFImageType.pitJPEG2000;
            // Chained assignment: the background height and width and the widget height and width
            // all become 64.
            widget.Background.Height = widget.Background.Width = widget.Height = widget.Width = 64;
            widget.OffsetX = parameter.PosX;
            widget.OffsetY = parameter.PosY;
            widget.AutoPos = parameter.AutoPos;
            widget.StretchX = Convert.ToDouble(parameter.SizeX);
            widget.StretchY = Convert.ToDouble(parameter.SizeY);
            widget.HideDefaultText = true;
        }

        private void secHandler_OnCertValidatorPrepared(Object Sender, ref TElX509CertificateValidator CertValidator,
            TElX509Certificate Cert)
        {
        }

        #region Initialize
        /// <summary>
        /// Runs the base Signature setup if it has not happened yet, then the three PDF library
        /// initializers once. Later calls return at the IsPdfInitialized check.
        /// </summary>
        public static void Initialize()
        {
            if (!Signature.IsInitialize)
                Signature.Initialize();

            if (IsPdfInitialized)
                return;

            SBPDF.__Global.Initialize();
            SBPAdES.__Global.Initialize();
            SBPDFSecurity.__Global.Initialize();

            IsPdfInitialized = true;
        }
        #endregion

        #region Get Assets
        /// <summary>
        /// Returns the Signature image stored in the assembly resources.
        /// </summary>
        public static byte[] WidgetIcon()
        {
            return Resources.Signature;
        }
        #endregion
    }
}
