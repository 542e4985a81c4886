/*
 * Creates, validates, time-stamps, strips and merges XML digital signatures, including XAdES
 * forms, on top of the inherited Signature workflow. Public methods delegate to protected virtual
 * Int* methods. The XmlDocument variants take bytes from the inherited byte operations and reparse
 * them. Signing loads the input with GetDocument, builds references in CreateReferences,
 * configures a signer (and a XAdES processor when requested) in InternalSigned, and SaveDocument
 * writes the serialized result back into parameter.InputBytes. Validation and time-stamping share
 * InternalValidateManipulate, which builds one verifier per dsig:Signature element through
 * GetVerifier and returns an XmlSignatureInfo whose Document the caller must save or dispose.
 */
using SBUtils;
using SBStrUtils;
using SBRandom;
using SBCryptoProvWin32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using SBXMLCore;
using SBXMLSec;
using SBXMLSig;
using SBXMLTransform;
using SBXMLAdESIntf;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class XmlSignature : Signature, IXmlSignature
    {
        /// <summary>
        /// Tells InternalValidateManipulate what to do besides validating. Of these values, only
        /// AddTimeStamp causes a change, inside ManipulateWithXades.
        /// </summary>
        private enum SignatureAction
        {
            Signature,
            Validate,
            AddTimeStamp,
            Complete,
        }

        /// <summary>
        /// Numeric signature-type codes assigned to the signer's SignatureType through
        /// GetSignatureType.
        /// </summary>
        private const short SignatureTypeDetached = 1;
        private const short SignatureTypeEnveloping = 2;
        private const short SignatureTypeEnveloped = 4;

        /// <summary>
        /// Signature-method codes are numbered differently from the digest codes below (SHA-1 is 2
        /// here but 1 there), which is why two separate mapping helpers exist.
        /// </summary>
        private const short SignatureMethodRsaSha1 = 2;
        private const short SignatureMethodRsaSha256 = 3;
        private const short SignatureMethodRsaSha384 = 4;
        private const short SignatureMethodRsaSha512 = 5;

        private const short DigestMethodSha1 = 1;
        private const short DigestMethodSha256 = 3;
        private const short DigestMethodSha384 = 4;
        private const short DigestMethodSha512 = 5;

        /// <summary>
        /// Canonicalization codes passed to the signer and to SaveToStream. Code 0 is used for
        /// plain saves after removal and for DASTA3 output, and code 2 is used when merging.
        /// </summary>
        private const short CanonicalizationNone = 0;
        private const short CanonicalizationDefault = 1;
        private const short CanonicalizationWithComment = 2;
        private const short CanonicalizationExclusive = 3;
        private const short CanonicalizationExclusiveWithComment = 4;
        private const short CanonicalizationMinimal = 5;

        /// <summary>
        /// XAdES form codes read and written on the library's XAdES processors. GetXAdESForm and
        /// GetXAdESType convert between them and XadesType.
        /// </summary>
        private const short XAdESFormNone = 1;
        private const short XAdESFormBES = 2;
        private const short XAdESFormEPES = 3;
        private const short XAdESFormT = 4;
        private const short XAdESFormC = 5;
        private const short XAdESFormX = 6;
        private const short XAdESFormXL = 7;
        private const short XAdESFormA = 8;

        /// <summary>
        /// XAdES version codes; GetXAdESVersion turns them into version text, and signing always
        /// writes the 1.4.1 code.
        /// </summary>
        private const short XAdESVersion111 = 1;
        private const short XAdESVersion122 = 2;
        private const short XAdESVersion132 = 3;
        private const short XAdESVersion141 = 4;

        private const short SignatureMethodTypeDefault = 0;
        /// <summary>
        /// Value assigned unchanged to the XAdES signer's Included property.
        /// </summary>
        private const int XAdESIncludedProperties = 2;
        /// <summary>
        /// DOM node type code for element nodes, as in the W3C DOM. Signer_OnFormatElement uses it
        /// to tell child elements from text.
        /// </summary>
        private const int ElementNodeType = 1;

        public XmlSignature()
            : base()
        {
        }
        /// <summary>
        /// Add time stamp into the document
        /// </summary>
        /// <param name="parameter">Signature parameter</param>
        /// <returns>XmlDocument</returns>
        public XmlDocument AddTimeStampXml(IXmlValidateParameter parameter)
        {
            return this.IntAddTimeStampXml(parameter);
        }
        /// <summary>
        /// Signing the document
        /// </summary>
        /// <param name="parameter">Signature parameter</param>
        /// <returns>XmlDocument</returns>
        public XmlDocument SignXml(IXmlSignatureParameter parameter)
        {
            return this.IntSignXml(parameter);
        }
        /// <summary>
        /// Removes the document signature
        /// </summary>
        /// <param name="parameter">Signature parameter</param>
        public void RemoveSignatures(IXmlSignatureParameter parameter)
        {
            this.IntRemoveSignatures(parameter);
        }
        /// <summary>
        ///  Removes the document signature
        /// </summary>
        /// <param name="parameter">Signature parameter</param>
        /// <returns>Byte array</returns>
        public byte[] RemoveSignaturesBytes(IXmlSignatureParameter parameter)
        {
            return this.IntRemoveSignaturesBytes(parameter);
        }
        /// <summary>
        ///  Removes the document signature
        /// </summary>
        /// <param name="parameter">Signature parameter</param>
        /// <returns>XmlDocument</returns>
        public XmlDocument RemoveSignaturesXml(IXmlSignatureParameter parameter)
        {
            return this.IntRemoveSignaturesXml(parameter);
        }
        /// <summary>
        /// Merge two detached XML documents
        /// </summary>
        /// <param name="firstSignature">First signature</param>
        /// <param name="secondSignature">Second signature</param>
        /// <returns>Byte array</returns>
        public byte[] MergeDetachedSignaturesBytes(byte[] firstSignature, byte[] secondSignature)
        {
            return this.IntMergeDetachedSignaturesBytes(firstSignature, secondSignature);
        }
        /// <summary>
        /// Merge two detached XML documents
        /// </summary>
        /// <param name="firstSignature">First signature</param>
        /// <param name="secondSignature">Second signature</param>
        /// <returns>Byte XmlDocument</returns>
        public XmlDocument MergeDetachedSignaturesXml(XmlDocument firstSignature, XmlDocument secondSignature)
        {
            return this.IntMergeDetachedSignaturesXml(firstSignature, secondSignature);
        }
        /// <summary>
        /// AddTimeStampBytes is inherited. It runs the time-stamp path and returns the resulting
        /// bytes, which are parsed here into an XmlDocument.
        /// </summary>
        protected virtual XmlDocument IntAddTimeStampXml(IXmlValidateParameter parameter)
        {
            var doc = new XmlDocument();
            using (var stream = new MemoryStream(this.AddTimeStampBytes(parameter)))
            {
                stream.Position = 0;
                // Whitespace is part of the signed content, and dropping it on load would change
                // the canonical form and break digests.
                doc.PreserveWhitespace = true;
                doc.Load(stream);
            }
            return doc;
        }

        protected virtual XmlDocument IntSignXml(IXmlSignatureParameter parameter)
        {
            var doc = new XmlDocument();
            using (var stream = new MemoryStream(this.SignBytes(parameter)))
            {
                stream.Position = 0;
                doc.PreserveWhitespace = true;
                doc.Load(stream);
            }
            return doc;
        }

        protected virtual void IntRemoveSignatures(IXmlSignatureParameter parameter)
        {
            // The bytes come from the public RemoveSignaturesBytes, so an override of
            // IntRemoveSignaturesBytes also changes what is written to OutputPath.
            File.WriteAllBytes(parameter.OutputPath, this.RemoveSignaturesBytes(parameter));
        }

        protected virtual byte[] IntRemoveSignaturesBytes(IXmlSignatureParameter parameter)
        {
            return this.InternalRemoveSignatures(parameter);
        }

        protected virtual XmlDocument IntRemoveSignaturesXml(IXmlSignatureParameter parameter)
        {
            var doc = new XmlDocument();
            using (var stream = new MemoryStream(this.RemoveSignaturesBytes(parameter)))
            {
                stream.Position = 0;
                doc.PreserveWhitespace = true;
                doc.Load(stream);
            }
            return doc;
        }

        /// <summary>
        /// Collects every dsig:Signature element from both inputs, deep-copies them under a new
        /// Signatures root and serializes that document as UTF-8. Input that has no Signature
        /// element raises XmlException, and no partial result is returned. The first input's
        /// signatures come first, in document order.
        /// </summary>
        protected virtual byte[] IntMergeDetachedSignaturesBytes(byte[] firstSignature, byte[] secondSignature)
        {
            MemoryStream streamInput = null;
            var lstSignatures = new List<byte[]>();
            lstSignatures.Add(firstSignature);
            lstSignatures.Add(secondSignature);
            // Binds the prefix dsig to the XML-DSig namespace so the XPath matches Signature
            // elements whatever prefix the input itself uses.
            var nspMgr = new TElXMLNamespaceMap();
            nspMgr.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
            using (var docSignatures = new TElXMLDOMDocument())
            {
                var nodeSignatures = docSignatures.CreateElement("Signatures");
                foreach (byte[] signature in lstSignatures)
                {
                    using (var docSignature = new TElXMLDOMDocument())
                    {
                        using (streamInput = new MemoryStream(signature))
                        {
                            // Inputs are always decoded as UTF-8 here, unlike the other load
                            // paths, which use parameter.CharsetEncoding.
                            docSignature.LoadFromStream(streamInput, SignatureCommons.GetStringXmlDocumentEncoding(XmlCharsetEncoding.UTF8), true);
                            using (var nodes = docSignature.SelectNodes("//dsig:Signature", nspMgr))
                            {
                                if (nodes.Count == 0) throw new XmlException("Signature element not found");
                                // CloneNode is given docSignatures so the copies belong to the
                                // target document and stay valid after docSignature is disposed at
                                // the end of this iteration.
                                for (int i = 0; i < nodes.Count; i++)
                                    nodeSignatures.AppendChild(nodes[i].CloneNode(true, docSignatures));
                            }
                        }
                    }
                }
                docSignatures.AppendChild(nodeSignatures);
                using (streamInput = new MemoryStream())
                {
                    // Saved with the with-comments canonicalization code, so comments inside the
                    // copied signatures are kept.
                    docSignatures.SaveToStream(streamInput, CanonicalizationWithComment, SignatureCommons.GetStringXmlDocumentEncoding(XmlCharsetEncoding.UTF8));
                    return streamInput.ToArray();
                }
            }
        }
        /// <summary>
        /// Round-trips both documents through the byte merge. Like the other XmlDocument
        /// wrappers, the result is loaded with PreserveWhitespace.
        /// </summary>
        protected virtual XmlDocument IntMergeDetachedSignaturesXml(XmlDocument firstSignature, XmlDocument secondSignature)
        {
            using (var streamFirstSignature = new MemoryStream())
            using (var streamSecondSignature = new MemoryStream())
            {
                // Each XmlDocument is serialized with its own settings. The merge then goes
                // through the public byte method, so an override of
                // IntMergeDetachedSignaturesBytes applies here too.
                firstSignature.Save(streamFirstSignature);
                secondSignature.Save(streamSecondSignature);
                using (var streamSignatures = new MemoryStream(MergeDetachedSignaturesBytes(streamFirstSignature.ToArray(), streamSecondSignature.ToArray())))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.Load(streamSignatures);
                    return doc;
                }
            }
        }

        /// <summary>
        /// Runs the shared validation path in AddTimeStamp mode, so each XAdES signature gets a
        /// signature timestamp, then writes the changed DOM into param.InputBytes. The using
        /// disposes the document that InternalValidateManipulate hands over.
        /// </summary>
        protected override void IntAddTimeStampDocument(IValidateParameter parameter)
        {
            var param = parameter as IXmlValidateParameter;
            var signInfo = this.InternalValidateManipulate(param, SignatureAction.AddTimeStamp);
            using (signInfo.Document)
                this.SaveDocument(param, signInfo.Document);
        }

        protected override void IntCheckSignatureParameter(ISignatureParameter parameter)
        {
            // Rejects non-XML parameters before the base checks run, because the overrides below
            // cast with "as" and would otherwise receive null.
            if (!(parameter is IXmlSignatureParameter)) throw new ArgumentException("Argument must implement IXmlSignatureParameter");
            base.IntCheckSignatureParameter(parameter);

        }

        protected override void IntCheckValidateParameter(IValidateParameter parameter)
        {
            if (!(parameter is IXmlValidateParameter)) throw new ArgumentException("Argument must implement IXmlValidateParameter");
            base.IntCheckValidateParameter(parameter);
        }

        /// <summary>
        /// The base step runs first. The DOM is then built from InputBytes, signed, and serialized
        /// back into InputBytes. For non-detached types InternalSigned returns the same document it
        /// was given; for detached types it returns a new one.
        /// </summary>
        protected override void IntSignDocument(ISignatureParameter parameter)
        {
            var param = parameter as IXmlSignatureParameter;
            base.IntSignDocument(param);
            using (var document = this.GetDocument(param, param.InputBytes))
            using (var documentSignature = this.InternalSigned(param, document))
            {
                this.SaveDocument(param, documentSignature);
            }

        }

        /// <summary>
        /// Nothing is saved after validation, so the DOM is disposed here and only the collected
        /// results are returned.
        /// </summary>
        protected override ISignatureInfo IntValidateDocument(IValidateParameter parameter)
        {
            var param = parameter as IXmlValidateParameter;
            var signInfo = this.InternalValidateManipulate(param , SignatureAction.Validate);
            signInfo.Document.Dispose();
            return signInfo;
        }
        /// <summary>
        /// Verify document
        /// </summary>
        protected bool VerifyDocument(TElXMLDOMDocument FXMLDocument)
        {
            return false;
        }

        /// <summary>
        /// Enveloped and any value not listed fall through to the enveloped code, 4.
        /// </summary>
        protected short GetSignatureType(XmlSignatureType signatureType)
        {
            switch (signatureType)
            {
                case XmlSignatureType.Detached:
                    return SignatureTypeDetached;
                case XmlSignatureType.Enveloping:
                    return SignatureTypeEnveloping;
                default:
                    break;
            }
            return SignatureTypeEnveloped;
        }

        /// <summary>
        /// Values not listed, including SHA-1, give the RSA-SHA1 code. For example, SHA256 maps to
        /// 3.
        /// </summary>
        protected short GetSignatureHashAlgorithmMethod(HashSignatureAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case HashSignatureAlgorithm.SHA256:
                    return SignatureMethodRsaSha256;
                case HashSignatureAlgorithm.SHA386:
                    return SignatureMethodRsaSha384;
                case HashSignatureAlgorithm.SHA512:
                    return SignatureMethodRsaSha512;
                default:
                    break;
            }
            return SignatureMethodRsaSha1;

        }

        /// <summary>
        /// Same mapping as above but in the digest code set. For example, SHA512 maps to 5, and
        /// anything unlisted maps to 1.
        /// </summary>
        protected short GetSignatureReferenceHashAlgorithm(HashSignatureAlgorithm algorithm)
        {
            switch (algorithm)
            {
                case HashSignatureAlgorithm.SHA256:
                    return DigestMethodSha256;
                case HashSignatureAlgorithm.SHA386:
                    return DigestMethodSha384;
                case HashSignatureAlgorithm.SHA512:
                    return DigestMethodSha512;
                default:
                    break;
            }
            return DigestMethodSha1;
        }

        /// <summary>
        /// Default and any value not listed give the default code, 1. None maps to 0, which
        /// InternalSigned replaces before signing.
        /// </summary>
        protected short GetCanonicalizationMethod(XmlSignatureCanonicalization method)
        {
            switch (method)
            {
                case XmlSignatureCanonicalization.None:
                    return CanonicalizationNone;
                case XmlSignatureCanonicalization.Minimal:
                    return CanonicalizationMinimal;
                case XmlSignatureCanonicalization.WithComment:
                    return CanonicalizationWithComment;
                case XmlSignatureCanonicalization.Exclusive:
                    return CanonicalizationExclusive;
                case XmlSignatureCanonicalization.ExclusiveWithComment:
                    return CanonicalizationExclusiveWithComment;
                default:
                    break;
            }
            return CanonicalizationDefault;

        }

        /// <summary>
        /// Values not listed give XAdESFormNone (1).
        /// </summary>
        protected short GetXAdESForm(XadesType type)
        {
            switch (type)
            {
                case XadesType.XAdES_A:
                    return XAdESFormA;
                case XadesType.XAdES_XL:
                    return XAdESFormXL;
                case XadesType.XAdES_X:
                    return XAdESFormX;
                case XadesType.XAdES_C:
                    return XAdESFormC;
                case XadesType.XAdES_T:
                    return XAdESFormT;
                case XadesType.XAdES_EPES:
                    return XAdESFormEPES;
                case XadesType.XAdES_BES:
                    return XAdESFormBES;
                default:
                    break;
            }
            return XAdESFormNone;
        }

        /// <summary>
        /// Reverse of GetXAdESForm, except that XAdESFormNone and unknown codes become XAdES_BES.
        /// So a None form read back from a signature is reported as BES, code 2.
        /// </summary>
        protected XadesType GetXAdESType(short type)
        {
            switch (type)
            {
                case XAdESFormA:
                    return XadesType.XAdES_A;
                case XAdESFormXL:
                    return XadesType.XAdES_XL;
                case XAdESFormX:
                    return XadesType.XAdES_X;
                case XAdESFormC:
                    return XadesType.XAdES_C;
                case XAdESFormT:
                    return XadesType.XAdES_T;
                case XAdESFormEPES:
                    return XadesType.XAdES_EPES;
                case XAdESFormBES:
                    return XadesType.XAdES_BES;
                default:
                    break;
            }
            return XadesType.XAdES_BES;
        }

        /// <summary>
        /// Unknown codes, including the 1.4.1 code 4, yield "1.4.1".
        /// </summary>
        protected string GetXAdESVersion(short xadesVersion)
        {
            switch (xadesVersion)
            {
                case XAdESVersion111:
                    return "1.1.1";
                case XAdESVersion122:
                    return "1.2.2";
                case XAdESVersion132:
                    return "1.3.2";
                default:
                    break;
            }
            return "1.4.1";
        }

        /// <summary>
        /// Builds and runs a signer over document and returns the DOM holding the signature. For
        /// non-detached types, Save gets the root element as location and the input document itself
        /// is returned. For detached types the input is disposed and the document created by Save
        /// is returned. Crypto-provider errors are rethrown as SignatureValidationException with
        /// the code XmlSignatureCreateError.
        /// </summary>
        private TElXMLDOMDocument InternalSigned(IXmlSignatureParameter parameter, TElXMLDOMDocument document)
        {
            try
            {
                using (var userCert = new TElXMLKeyInfoX509Data(false))
                {
                    // ReOrganizeStorage is inherited. It is called with false for the KeyInfo
                    // certificates and with true for the XAdES signing certificates below.
                    var certificate = SignatureCertificate.GetSignatureCertificate(parameter.UserCertificate);
                    userCert.Certificate = certificate.Certificate;
                    userCert.CertStorage = this.ReOrganizeStorage(certificate, certificate.Storage, false);

                    var signer = new TElXMLSigner();
                    signer.SignatureType = this.GetSignatureType(parameter.SignatureType);
                    var canonMethod = this.GetCanonicalizationMethod(parameter.SignatureCanonicalization);
                    // None is never used for signing: it is replaced by the with-comments code, 2
                    // instead of 0.
                    if (parameter.SignatureCanonicalization == XmlSignatureCanonicalization.None)
                        canonMethod = this.GetCanonicalizationMethod(XmlSignatureCanonicalization.WithComment);
                    signer.CanonicalizationMethod = canonMethod;
                    signer.SignatureMethodType = SignatureMethodTypeDefault;
                    signer.SignatureMethod = this.GetSignatureHashAlgorithmMethod(parameter.SignatureHashAlgorithm);
                    // With an empty key name and IncludeKey set, KeyInfo carries the X.509 data
                    // from userCert.
                    signer.KeyName = string.Empty;
                    signer.IncludeKey = true;
                    signer.KeyData = userCert;
                    // подписываемая часть документа
                    signer.References = CreateReferences(parameter, document);
                    //При вычислении хэш значения элемента, Signer модифицирует форматирование элементов, чтобы гарантировать соответствие сформированной подписи, XML стандартам. Для этой цели используется обработчик события OnFormatElement. Сигнатурный процессор корректирует отступы элементов, таким образом что их дочерние элементы расположены с отступом относительно родительских элементов, а закрывающие теги расположены на отдельной строке. В случае задания пустым StartTagWhitespace и  EndTagWhitespace для избежания форматирования OnFormatElement обработчик не должен иметь корректировки форматирования, которые сомодействуют с XML.
                    signer.OnFormatElement += Signer_OnFormatElement;
                    // XAdES properties are added only when the parameter object also implements
                    // IXadesSignatureParameter; otherwise a plain XML signature is produced.
                    if (parameter is IXadesSignatureParameter)
                    {
                        var xadesParameter = parameter as IXadesSignatureParameter;
                        var xadesSigner = new TElXAdESSigner();
                        signer.XAdESProcessor = xadesSigner;
                        xadesSigner.XAdESVersion = XAdESVersion141; //Версия XAdes для подписи, иначе Signer сформирует XAdes 1.1.1 версию.
                        xadesSigner.XAdESForm = this.GetXAdESForm(xadesParameter.XadesType);
                        xadesSigner.Included = XAdESIncludedProperties;
                        // The signing time comes from the local clock, converted to UTC.
                        xadesSigner.SigningTime = DateTime.Now.ToUniversalTime();
                        // This compares the enum's numeric values. Forms at or above XAdES_T get a
                        // TSA client from the parameter; lower forms are signed without one.
                        if (xadesParameter.XadesType >= XadesType.XAdES_T)
                            xadesSigner.TSPClient = this.GetTSAClient(parameter);
                        xadesSigner.SigningCertificates = this.ReOrganizeStorage(certificate, certificate.Storage, true);
                        xadesSigner.IgnoreTimestampFailure = false;
                        xadesSigner.Generate();
                        // The prefix is applied after Generate, on the QualifyingProperties object
                        // read from the processor.
                        xadesSigner.QualifyingProperties.XAdESPrefix = xadesParameter.XadesPrefix;
                    }
                    // Reference digests must exist before GenerateSignature signs the SignedInfo
                    // that contains them.
                    signer.UpdateReferencesDigest();
                    signer.GenerateSignature();
                    // The prefix is set after the signature is generated and before Save writes it
                    // out.
                    signer.Signature.SignaturePrefix = parameter.XmlPrefix;
                    TElXMLDOMNode location = null;
                    if(parameter.SignatureType.Equals(XmlSignatureType.Detached)) document.Dispose();
                    else location = document.DocumentElement;
                    signer.Save(ref location);
                    if (parameter.SignatureType.Equals(XmlSignatureType.Detached)) document = location.OwnerDocument;
                    return document;
                }
            }
            catch (EElWin32CryptoProviderError e)
            {
                throw new SignatureValidationException("XmlSignatureCreateError", e.Message, e);
            }
        }

        /// <summary>
        /// Called for each element the signer writes. It puts a newline plus one tab per level
        /// after the first before the start tag, and the same indentation before the end tag when
        /// the element has a child element. For example, Level 3 with a child element gets start
        /// and end whitespace "\n\t\t"; a text-only element at Level 3 keeps its end tag on the
        /// same line.
        /// </summary>
        private void Signer_OnFormatElement(object Sender, TElXMLDOMElement Element, int Level, string Path, ref string StartTagWhitespace, ref string EndTagWhitespace)
        {
            StartTagWhitespace = "\n";
            string whitespace = new string('\t', Level - 1);

            StartTagWhitespace += whitespace;
            // An element with no children returns here, leaving EndTagWhitespace as the signer
            // passed it in.
            if (Element.FirstChild == null)
                return;

            bool needEndTagWhitespace = false;

            // Only element children count. Text, comment or other nodes alone do not move the end
            // tag to a new line.
            for (TElXMLDOMNode node = Element.FirstChild; node != null; node = node.NextSibling)
            {
                if (node.NodeType == ElementNodeType)
                {
                    needEndTagWhitespace = true;
                    break;
                }
            }

            if (needEndTagWhitespace)
                EndTagWhitespace = "\n" + whitespace;
        }

        /// <summary>
        /// With no XPaths, a single reference with an empty URI covers the root element, meaning
        /// the whole document. Otherwise every XPath must match at least one node or XPathException
        /// is raised. Detached signatures get one reference per XPath over the whole node set;
        /// other types get one reference per matched element, addressed by Id. Matches that are not
        /// elements are skipped because CreateReference returns null for them.
        /// </summary>
        private TElXMLReferenceList CreateReferences(IXmlSignatureParameter parameter, TElXMLDOMDocument document)
        {
            var referenceList = new TElXMLReferenceList();
            TElXMLReference reference = null;
            bool xPathNullOrEmpty = !parameter.XPaths.Any();
            if (xPathNullOrEmpty)
            {
                reference = this.CreateReference(parameter, string.Empty, document.DocumentElement, false);
                if (reference != null) referenceList.Add(reference);
            }
            else
            {
                foreach (string xPath in parameter.XPaths)
                {
                    var nodeSet = document.SelectNodes(xPath);
                    if (nodeSet == null || nodeSet.Count == 0) throw new XPathException(string.Format("Path {0} not found", xPath));
                    if (parameter.SignatureType == XmlSignatureType.Detached)
                    {
                        reference = this.CreateReference(parameter, xPath, nodeSet);
                        if (reference != null) referenceList.Add(reference);
                    }
                    else
                    {
                        for (int i = 0; i < nodeSet.Count; i++)
                        {
                            reference = this.CreateReference(parameter, xPath, nodeSet[i], true);
                            if (reference != null) referenceList.Add(reference);
                        }
                    }

                }
            }
            return referenceList;
        }

        /// <summary>
        /// The detached node-set form: the XPath text itself becomes the URI, the matched nodes are
        /// attached for digesting, and no transforms are added.
        /// </summary>
        private TElXMLReference CreateReference(IXmlSignatureParameter parameter, string xPath, TElXMLNodeSet nodeSet)
        {
            TElXMLReference reference = new TElXMLReference();
            reference.DigestMethod = this.GetSignatureReferenceHashAlgorithm(parameter.SignatureHashAlgorithm);
            reference.URI = xPath;
            reference.URINodes = nodeSet;
            return reference;
        }

        /// <summary>
        /// Returns null for anything that is not an element. The URI starts as the element's local
        /// name, or empty when assignUri is false. A non-empty xPath replaces it with "#" plus the
        /// element's Id. When the element has no Id, one is created on it in the form "id-" plus a
        /// random number; for example, 12345 gives Id "id-12345" and URI "#id-12345". This changes
        /// the signed document.
        /// </summary>
        private TElXMLReference CreateReference(IXmlSignatureParameter parameter, string xPath, TElXMLDOMNode node, bool assignUri = true)
        {
            if (!(node is TElXMLDOMElement)) return null;
            TElXMLReference reference = new TElXMLReference();
            TElXMLDOMElement element = node as TElXMLDOMElement;
            reference.DigestMethod = this.GetSignatureReferenceHashAlgorithm(parameter.SignatureHashAlgorithm);
            reference.URINode = element;
            string uri = element.LocalName;
            if (!assignUri) uri = string.Empty;
            if (String.IsNullOrEmpty(xPath) == false)
            {
                if (element.HasAttribute("Id"))
                    uri = "#" + element.GetAttribute("Id");
                else
                {
                    string newId = "id-" + SBStrUtils.__Global.IntToStr(SBRandom.__Global.SBRndGenerate(uint.MaxValue));
                    element.SetAttribute("Id", newId);
                    uri = "#" + newId;
                }
            }
            reference.URI = uri;
            // Enveloped references get the enveloped-signature transform so the signature element
            // inside the signed content is left out of its own digest.
            if (parameter.SignatureType == XmlSignatureType.Enveloped)
                reference.TransformChain.Add(new TElXMLEnvelopedSignatureTransform());
            return reference;
        }

        /// <summary>
        /// For each dsig:Signature element, clears the Id attribute from the elements its "#id"
        /// references point to, then removes the signature. The document is then serialized with
        /// canonicalization code 0 in the parameter's charset. Elements reached through empty-URI
        /// or XPath references keep all their attributes.
        /// </summary>
        private byte[] InternalRemoveSignatures(IXmlSignatureParameter parameter)
        {
            MemoryStream streamInput = null;
            using (var document = this.GetDocument(parameter, parameter.InputBytes))
            {
                try
                {
                    var nspMgr = new TElXMLNamespaceMap();
                    nspMgr.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
                    var nodes = document.SelectNodes("//dsig:Signature", nspMgr);
                    for (int i = 0; i < nodes.Count; i++)
                    {
                        using (var sigProcessor = new TElXMLVerifier())
                        {
                            using (var xadesProcessor = new TElXAdESVerifier())
                            {
                                var element = nodes[i] as TElXMLDOMElement;
                                sigProcessor.Load(element);
                                var refList = sigProcessor.References;
                                for (int j = 0; j < refList.Count; j++)
                                {
                                    var refr = refList[j];
                                    // URIs beginning "#xpoint" (the "#xpointer(...)" forms) are
                                    // not plain Id references and are left alone.
                                    if (refr.URI.StartsWith("#") && !refr.URI.StartsWith("#xpoint"))
                                    {
                                        // Drops the leading '#', so "#id-42" becomes "id-42" for
                                        // the lookup.
                                        string id = refr.URI.Remove(0, 1);
                                        element = SBXMLUtils.__Global.FindElementById(document.DocumentElement, id);
                                        if (element != null)
                                            element.RemoveAttribute("Id");
                                    }
                                }
                                // Runs only after the Id attributes are cleared, because the
                                // references are read from this loaded signature.
                                sigProcessor.RemoveSignature();
                            }
                        }
                    }
                    using (streamInput = new MemoryStream())
                    {
                        document.SaveToStream(streamInput, this.GetCanonicalizationMethod(XmlSignatureCanonicalization.None), SignatureCommons.GetStringXmlDocumentEncoding(parameter.CharsetEncoding));
                        return streamInput.ToArray();
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Loads the bytes into a new DOM using the parameter's charset. When the document has a
        /// DOCTYPE, each entry of parameter.DTDs is passed to ResolveExternalDTD. The caller owns
        /// the returned document and must dispose it.
        /// </summary>
        private TElXMLDOMDocument GetDocument(IXmlParameter parameter, byte[] inputBytes)
        {
            TElXMLDOMDocument document = new TElXMLDOMDocument();
            using (MemoryStream streamXmlDocument = new MemoryStream(inputBytes))
            {
                document.LoadFromStream(streamXmlDocument, SignatureCommons.GetStringXmlDocumentEncoding(parameter.CharsetEncoding), true);
            }
            if (document.DocumentType != null)
            {
                foreach (string dtd in parameter.DTDs)
                    document.DocumentType.ResolveExternalDTD(dtd);
            }
            return document;
        }

        /// <summary>
        /// Loads one Signature element into a verifier with a XAdES processor attached, and points
        /// every reference at its data before validation runs. In detached mode the signature comes
        /// from document, but empty and "#id" URIs resolve against detachedDocument, and XPath URIs
        /// are evaluated there too.
        /// </summary>
        private TElXMLVerifier GetVerifier(int order, TElXMLDOMElement node, TElXMLDOMDocument document, TElXMLDOMDocument detachedDocument, out XmlSignatureSigner signature)
        {
            bool isDetached = detachedDocument != null;
            var processDocument = isDetached ? detachedDocument.DocumentElement : document.DocumentElement;
            var verifier = new TElXMLVerifier();
            var xadesProcessor = new TElXAdESVerifier();
            verifier.XAdESProcessor = xadesProcessor;
            verifier.Load(node);

            // The processor is always non-null here, so the presence of qualifying properties in
            // the loaded signature decides whether a XAdES result object is used.
            if (xadesProcessor != null && xadesProcessor.QualifyingProperties != null)
                signature = new XadesSignatureSigner();
            else
                signature = new XmlSignatureSigner();
            // Offsets Order by the signature's zero-based position in the document, and result
            // messages identify signatures by it.
            signature.Order += order;
            for (int i = 0; i < verifier.References.Count; i++)
            {
                var reference = verifier.References[i];
                // Each reference is recorded with a false check state first. CheckReferences
                // updates it through ChangeReference when validation runs.
                signature.AddReference(reference.URI, false);
                // An empty URI means the signed data is the root element of the processed
                // document.
                if (String.IsNullOrEmpty(reference.URI))
                {
                    reference.URINode = processDocument;
                    continue;
                }
                // Failures while extracting or looking up the Id are swallowed. Those URIs, and
                // ones that yield an empty Id, fall through to the XPath evaluation below.
                if (reference.URI.Contains("#"))
                {
                    try
                    {
                        string id = SBXMLUtils.__Global.ExtractIdFromLocalURI(reference.URI);
                        if (!string.IsNullOrEmpty(id))
                        {
                            reference.URINode = SBXMLUtils.__Global.FindElementById(processDocument, id);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                }
                // Any other URI is evaluated as an XPath expression against the data document.
                reference.URINodes = isDetached ? detachedDocument.SelectNodes(reference.URI) : document.SelectNodes(reference.URI);
            }
            return verifier;
        }
        /// <summary>
        /// Validate or manipulate with XML
        /// </summary>
        /// <param name="parameter">Parameter</param>
        /// <param name="action">Signature Action</param>
        private XmlSignatureInfo InternalValidateManipulate(IXmlValidateParameter parameter, SignatureAction action)
        {
            TElXMLVerifier verifier = null;
            TElXMLDOMDocument detachedDocument = null;
            XmlSignatureSigner signer = null;
            XmlSignatureInfo signInfo = new XmlSignatureInfo();
            // Seeds the result list with an Unknown-state entry before any signature is examined.
            signInfo.ValidationResult.Add(new SignatureValidationItem()
            {
                State = SignatureValidationState.Unknown,
                ResultCode = "ValidationNotComplete",
                ResultText = "Validace nejsou dosud kompletní"
            });
            bool isDetached = parameter.SignatureType == XmlSignatureType.Detached;
            // The caller saves or disposes the document returned in signInfo.Document.
            var document = this.GetDocument(parameter, parameter.InputBytes);
            try
            {
                // The detached data document is needed only while verifiers run, and the finally
                // block disposes it on every path.
                if (isDetached) detachedDocument = this.GetDocument(parameter,parameter.InputDetachedBytes);
                TElXMLNamespaceMap nspMgr = new TElXMLNamespaceMap();
                nspMgr.AddNamespace("dsig", "http://www.w3.org/2000/09/xmldsig#");
                var nodes = document.SelectNodes("//dsig:Signature", nspMgr);

                // A document with no Signature element yields no signers and no errors, only the
                // seed entry.
                for (int i = 0; i < nodes.Count; i++)
                {
                    var node = nodes[i];
                    verifier = this.GetVerifier(i, (TElXMLDOMElement)node, document, detachedDocument, out signer);
                    // XAdES details are read, and in AddTimeStamp mode a timestamp is added,
                    // before ValidateSignature runs on this verifier.
                    if (signer is XadesSignatureSigner) this.ManipulateWithXades(parameter, action, signInfo, signer, verifier, document);
                    bool validSig = verifier.ValidateSignature();
                    if (!validSig) signInfo.ValidationResult.AddError("XmlSignatureCorrupted", string.Format(Properties.Resources.XmlSignatureCorrupted, signer.Order), signer);
                    else signInfo.ValidationResult.AddInfo("XmlSignatureOk", string.Format(Properties.Resources.XmlSignatureOk, signer.Order), signer);
                    var certificate = new SignatureCertificate();
                    certificate.Certificate = verifier.SignerCertificate;
                    signer.Certificate = certificate;
                    // Reference digests are checked only when CanValidate is set; otherwise just
                    // the signature value is checked.
                    if(parameter.CanValidate) this.CheckReferences(signInfo, signer, verifier);
                    signInfo.AddSigner(signer);
                }
                // The document reaches the caller only on success. On any exception it is disposed
                // and the exception is rethrown.
                signInfo.Document = document;
            }
            catch
            {
                document.Dispose();
                throw;
            }
            finally
            {
                if (detachedDocument != null) detachedDocument.Dispose();
            }
            // IsValidated records whether reference checks ran, not whether the signatures were
            // valid.
            signInfo.IsValidated = parameter.CanValidate;
            return signInfo;
        }

        /// <summary>
        /// Serializes the DOM into parameter.InputBytes, overwriting the input, so the output of
        /// signing or time-stamping is read from there. DASTA3 usage forces canonicalization code 0
        /// instead of the one set on the parameter.
        /// </summary>
        private void SaveDocument(IXmlParameter parameter, TElXMLDOMDocument document)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (document == null) throw new NullReferenceException();
                var method = this.GetCanonicalizationMethod(parameter.SignatureCanonicalization);
                if (parameter.SignatureUsage == XmlSignatureUsage.DASTA3) method = this.GetCanonicalizationMethod(XmlSignatureCanonicalization.None);
                document.SaveToStream(ms, method, SignatureCommons.GetStringXmlDocumentEncoding(parameter.CharsetEncoding));
                parameter.InputBytes = ms.ToArray();
            }
        }

        /// <summary>
        /// Validates each reference digest and records a result per reference. Numbering in
        /// messages is 1-based, so the third reference is reported as 3. The check state on the
        /// result signer is updated by URI.
        /// </summary>
        private void CheckReferences(ISignatureInfo signInfo, XmlSignatureSigner signature, TElXMLVerifier verifier)
        {
            for (int i = 0; i < verifier.References.Count; i++)
            {
                int num = i + 1;
                var reference = verifier.References[i];
                bool check = verifier.ValidateReference(reference);
                if (!check) signInfo.ValidationResult.AddError("XmlReferenceError", string.Format(Properties.Resources.XmlReferenceError, num, reference.URI, signature.Order), signature);
                else signInfo.ValidationResult.AddInfo("XmlReferenceOk", string.Format(Properties.Resources.XmlReferenceOk, num, reference.URI, signature.Order), signature);
                signature.ChangeReference(reference.URI, check);
            }
        }

        /// <summary>
        /// Copies the XAdES version, form and signing time from the verifier's processor onto the
        /// result signer, mapped through the Get* helpers. In AddTimeStamp mode it also adds a
        /// signature timestamp from the parameter's TSA client, which changes the loaded DOM in
        /// place so the caller can save it.
        /// </summary>
        private void ManipulateWithXades(IXmlValidateParameter parameter, SignatureAction action, IXmlSignatureInfo signInfo, XmlSignatureSigner signature, TElXMLVerifier verifier, TElXMLDOMDocument document)
        {
            var xadesSignature = signature as XadesSignatureSigner;
            var processor = verifier.XAdESProcessor;
            xadesSignature.XadesVersion = this.GetXAdESVersion(processor.XAdESVersion);
            xadesSignature.XadesType = this.GetXAdESType(processor.XAdESForm);
            xadesSignature.SigningTime = processor.SigningTime;
            if (action == SignatureAction.AddTimeStamp)
            {
                processor.AddSignatureTimestamp(this.GetTSAClient(parameter), null);
            }
        }
    }
}
