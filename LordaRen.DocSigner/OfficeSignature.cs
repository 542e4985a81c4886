/*
 * Signs an Office-family document held in InputBytes by round-tripping it through a temporary
 * file. The bytes are written out and opened read/write, the document is checked for Signable, and
 * a handler chosen by the detected DocumentFormat signs it. The document is then closed and the
 * file is read back into InputBytes. The signer certificate is resolved once into the
 * signerCertificate field, which the four Sign helpers read, so they rely on IntSignDocument
 * having set it first. Unsupported formats and unsignable documents throw ArgumentException.
 */
namespace LordaRen.DocSigner
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    //  
    // the signature
    //
    [ClassInterface(ClassInterfaceType.None)]
    public class OfficeSignature : Signature
    {
        /// <summary>
        /// Shared between IntSignDocument and the Sign helpers within one call; it is never
        /// cleared, so it keeps the last resolved certificate between calls.
        /// </summary>
        private SignatureCertificate signerCertificate;

        public OfficeSignature()
        {
        }

        protected override void IntSignDocument(ISignatureParameter parameter)
        {
            base.IntSignDocument(parameter);
            string path = Path.GetTempFileName();
            var ok = false;

            try
            {
                //  
                // write to a file
                //
                File.WriteAllBytes(path, parameter.InputBytes);

                //  
                // open for read/write
                //
                using (var inputStream =
                             new FileStream(path, FileMode.Open, FileAccess.ReadWrite))
                {
                    // open the document
                    using (var document = new SBOffice.TElOfficeDocument())
                    {
                        document.Open(inputStream);

                        //  
                        // verify the document is signable
                        //
                        if (!document.Signable)
                            throw new ArgumentException(
                                    "Can not sign this document");

                        // GetSignatureCertificate accepts any ISignatureCertificate and converts
                        // it when needed, unlike a direct cast.
                        signerCertificate = SignatureCertificate.GetSignatureCertificate(parameter.UserCertificate);

                        //  
                        // figure out the document format
                        //
                        switch (document.DocumentFormat)
                        {
                            case SBOfficeCommon.TSBOfficeDocumentFormat.dfBinary:
                                this.SignBinary(document, parameter);
                                break;

                            case SBOfficeCommon.TSBOfficeDocumentFormat.dfOpenDocument:
                                this.SignOpenDocument(document, parameter);
                                break;

                            case SBOfficeCommon.TSBOfficeDocumentFormat.dfOpenXML:
                                this.SignOpenXML(document, parameter);
                                break;

                            case SBOfficeCommon.TSBOfficeDocumentFormat.dfOpenXPS:
                                this.SignOpenXPS(document, parameter);
                                break;

                            default:
                                throw new ArgumentException("Unsupported document type");
                        }

                        //  
                        // close the document
                        //
                        document.Close();
                        // Set only after Close returns, so any exception from opening, checking,
                        // signing or closing leaves ok false.
                        ok = true;
                    }
                }
            }
            finally
            {
                // InputBytes is cleared first, so on failure the caller sees null rather than the
                // unsigned input. Both using blocks have already released the file handle by the
                // time this runs, which lets ReadAllBytes and Delete reach the file.
                parameter.InputBytes = null;
                if (ok)
                    parameter.InputBytes = File.ReadAllBytes(path);

                // The temporary file is removed on success and failure alike.
                File.Delete(path);
            }
        }

        
        private void SignBinary(
            SBOffice.TElOfficeDocument document,
            ISignatureParameter parameter)

        {
            var handler = new SBOfficeSecurity.TElOfficeBinaryCryptoAPISignatureHandler();
            // Unlike the other three formats, the binary handler signs without a prior AddDocument
            // call.
            document.AddSignature(handler, true);
            handler.Sign(signerCertificate.Certificate);
        }

        private void SignOpenDocument(
            SBOffice.TElOfficeDocument document,
            ISignatureParameter parameter)

        {
            var handler = new SBOfficeSecurity.TElOpenOfficeSignatureHandler();
            document.AddSignature(handler, true);
            // AddDocument is called between attaching the handler and signing, in the same order
            // as in the OpenXML and XPS paths.
            handler.AddDocument();
            handler.Sign(signerCertificate.Certificate);
        }


        private void SignOpenXML(
            SBOffice.TElOfficeDocument document,
            ISignatureParameter parameter)

        {
            var handler = new SBOfficeSecurity.TElOfficeOpenXMLSignatureHandler();
            document.AddSignature(handler, true);
            handler.AddDocument();
            handler.Sign(signerCertificate.Certificate);
        }   
        


        private void SignOpenXPS(
            SBOffice.TElOfficeDocument document,
            ISignatureParameter parameter)

        {
            var handler = new SBOfficeSecurity.TElOfficeOpenXPSSignatureHandler();
            document.AddSignature(handler, true);
            handler.AddDocument();
            handler.Sign(signerCertificate.Certificate);
        }
    }
}
