/*
 * Wraps input bytes in a CMS signed message and adds a signature to it, or opens an existing CMS
 * message and reports its content and signers. Signing and validation both go through GetMessage.
 * GetMessage opens InputBytes, using InputDetachedBytes as external content when present. For
 * signing parameters only, it falls back to creating a new message from the raw bytes when they do
 * not parse as CMS. Signing writes the saved message back into InputBytes of the same parameter,
 * so the output replaces the input.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class CmsSignature : Signature
    {
        /// <summary>
        /// Метод проверки параметров formatParameter.
        /// </summary>
        /// <param name="parameter">Параметры подписи.</param>
        protected override void IntCheckSignatureParameter(ISignatureParameter parameter)
        {
            // The type is checked before the base checks run, so the later `as` cast to
            // ICmsSignatureParameter during signing does not yield null for a parameter that
            // passed this check.
            if (!(parameter is ICmsSignatureParameter)) throw new ArgumentException("Argument must implement ICmsSignatureParameter");
            base.IntCheckSignatureParameter(parameter);
        }

        protected override void IntCheckValidateParameter(IValidateParameter parameter)
        {
            if (!(parameter is ICmsValidateParameter)) throw new ArgumentException("Argument must implement ICmsValidateParameter");
            base.IntCheckValidateParameter(parameter);
        }

        protected override ISignatureInfo IntValidate(IValidateParameter parameter)
        {
            CheckValidateParameter(parameter);
            // GetMessage builds the message; for a validate parameter, input that is not CMS
            // raises ArgumentException there instead of being wrapped as new content.
            return GetSignatureInfo(GetMessage(parameter as ICmsValidateParameter));
        }

        protected override void IntSignDocument(ISignatureParameter parameter)
        {
            base.IntSignDocument(parameter);
            ICmsSignatureParameter cmsParameter = parameter as ICmsSignatureParameter;
            using (SBCMS.TElSignedCMSMessage message = GetMessage(cmsParameter))
            {
                // When the input was already a CMS message, this appends a further signature
                // beside the existing ones; AddSignature returns the index used to fetch the new
                // entry.
                Int32 newSignatureIndex = message.AddSignature();
                SBCMS.TElCMSSignature signature = message.get_Signatures(newSignatureIndex);
                signature.DigestAlgorithm = GetSignatureHashAlgorithmDigest(cmsParameter.SignatureHashAlgorithm);
                signature.FingerprintAlgorithm = GetSignatureHashAlgorithmDigest(cmsParameter.SignatureHashAlgorithm);
                signature.SigningTime = DateTime.Now;
                // The explicit cast requires UserCertificate to be a SignatureCertificate
                // instance; any other ISignatureCertificate implementation throws
                // InvalidCastException here.
                signature.Sign(((SignatureCertificate)parameter.UserCertificate).Certificate, null);
                using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
                {
                    message.Save(stream);
                    parameter.InputBytes = stream.ToArray();
                }
            }
        }

        #region Private code

        private SBCMS.TElSignedCMSMessage GetMessage(ICmsParameter parameter)
        {
            SBCMS.TElSignedCMSMessage message = new SBCMS.TElSignedCMSMessage();
            // This is the value used for opened input; only the fallback branch below overwrites
            // it, taking the value from IsDetached.
            message.Detached = false;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(parameter.InputBytes))
            {
                try
                {
                    if (parameter.InputDetachedBytes != null)
                    {
                        using (System.IO.MemoryStream dms = new System.IO.MemoryStream(parameter.InputDetachedBytes))
                        {
                            message.Open(ms, dms, 0, parameter.InputDetachedBytes.Length);
                        }
                    }
                    else message.Open(ms, null, 0, 0);
                }
                catch (SBCMS.EElCMSError elCmsEx)
                {
                    if (!(parameter is ICmsSignatureParameter)) throw new System.ArgumentException("Input isn't CMS structure", elCmsEx);
                    message.CreateNew(parameter.InputBytes, 0, parameter.InputBytes.Length);
                    message.Detached = parameter.IsDetached;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return message;
        }
        
        private CmsSignatureInfo GetSignatureInfo(SBCMS.TElSignedCMSMessage message)
        {
            
            CmsSignatureInfo sInfo = new CmsSignatureInfo();
            byte[] content = new byte[message.Content.Size];
            message.Content.Read(ref content, 0, content.Length, 0);
            sInfo.Content = content;
            // With zero signatures the result holds only the content; otherwise one
            // SignatureSigner is added for each index from 0 to SignatureCount - 1.
            for (int i = 0; i < message.SignatureCount; i++)
            {
                SignatureSigner sSigner = new SignatureSigner();
                sSigner.SetSigner(message, i);
                sInfo.AddSigner(sSigner);
            }
            return sInfo;
        }
        #endregion
    }
}
