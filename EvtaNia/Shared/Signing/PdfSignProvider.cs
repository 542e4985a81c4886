/*
 * Signs PDF bytes with a certificate looked up by serial number through the signing library's
 * certificate storage and returns the signed bytes. The data is written to one temp file and the
 * library signs it into a second. The output is read back, and both files are deleted in the
 * finally block, including on the early return when no certificate is found. Signing failures are
 * reported through a SignResult with Success false and a message.
 */
using LordaRen.DocSigner;
using System;
using System.IO;

namespace EvtaNia.Shared.Signing
{
    public class PdfSignProvider : BaseSignProvider
    {
        public override SignResult Sign(byte[] data, string certificateSerialNumber)
        {
            if (data == null)
                return Failed(EvtaNia.Resources.UI.Signing_NoDataToSign);
            if (string.IsNullOrEmpty(certificateSerialNumber))
                return Failed(EvtaNia.Resources.UI.Signing_CertificateNotFound);
            string input;
            string output;
            try
            {
                // If either temp file cannot be created, signing is abandoned before the library
                // is touched.
                input = CreateTempFile(data);
                output = CreateTempFile();
            }
            catch
            {
                return Failed(EvtaNia.Resources.UI.Signing_TempsNotCreated);
            }
            var response = new SignResult();
            try
            {
                // The library and its storage are initialized on every call. If storage
                // initialization does not succeed, the certificate stays null and the call fails
                // as certificate not found.
                PdfSignature.Initialize();
                ISignatureWindowsStorage storage = new BrirerixSignatureWindowsStorage();
                storage.Initialize();
                ISignatureCertificate certificate = null;
                if (storage.IsInitialize)
                    certificate = storage.FindCertificateBySerialNumber(certificateSerialNumber);
                if (certificate == null)
                    return Failed(EvtaNia.Resources.UI.Signing_CertificateNotFound);
                // Asks for a visible, printable widget with a timestamp and the library's icon,
                // placed automatically and not repeated on all pages, over a SHA-256 hash; Reason
                // is fixed text embedded in the signature.
                var parameter = new PdfSignatureParameter
                {
                    UserCertificate = certificate,
                    InputPath = input,
                    OutputPath = output,
                    Reason = "WebLIMS podepisování",
                    SignatureType = PdfSignatureType.PDF,
                    Invisible = false,
                    SignatureHashAlgorithm = HashSignatureAlgorithm.SHA256,
                    SignatureWidget = new PdfSignatureWidgetParameter
                    {
                        ShowOnAllPages = false,
                        ShowTimeStamp = true,
                        Visible = true,
                        Print = true,
                        AutoPos = true,
                        BackgroundImage = PdfSignature.WidgetIcon()
                    }
                };
                var signer = new PdfSignature();
                signer.Sign(parameter);
                // The output temp file exists from the start, so an empty one means nothing was written.
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    return Failed(EvtaNia.Resources.UI.Signing_NoOutput);
                response.Success = true;
                response.Data = File.ReadAllBytes(output);
                response.Message = null;
            }
            catch (Exception ex)
            {
                // Any library exception becomes a failed result carrying the exception's message,
                // with Data left null.
                response.Success = false;
                response.Message = ex.Message;
            }
            finally
            {
                // Also runs after the early returns inside the try, so neither temp file is left
                // behind once signing has started.
                File.Delete(input);
                File.Delete(output);
            }
            return response;
        }
    }
}
