/*
 * Implements ISignature as a fixed pipeline of protected virtual hooks. Sign writes the output of
 * SignBytes to a file. SignBytes checks the parameter and runs the format-specific
 * IntSignDocument. Validate checks its parameter and then calls IntValidateDocument, which throws
 * NotSupportedException unless a subclass overrides it. Static setup registers an assembly
 * resolver for bitness-specific library DLLs, sets the library license key and fills a shared map
 * from library error codes to field names for ErrorString. Subclasses also get helpers for
 * building a timestamp client, filtering certificate storage and mapping hash algorithms to
 * library codes.
 */
using System;
using System.IO;
using LordaRen.DocSigner.Properties;
using System.Collections.Generic;
using System.Reflection;
using SBX509;
using SBCustomCertStorage;
using SBHTTPSClient;
using SBHTTPTSPClient;

namespace LordaRen.DocSigner
{
    using System.Runtime.ExceptionServices;

    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using SBWinCertStorage;
    using SBUtils;
    using SBX509Ext;
    using SBRDN;
    using SBRandom;
    using SBPKCS12;
    using System.Linq;

    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class Signature : ISignature
    {
        /// <summary>
        /// Static and shared by all instances; InitErrCode fills it once and ErrorString reads it.
        /// </summary>
        private static Dictionary<int, string> errorNames = new Dictionary<int, string>();

        /// <summary>
        /// The resolver is registered before Initialize, so library assemblies needed during
        /// initialization can already be found through it.
        /// </summary>
        static Signature()
        {
            if (!IsAssemblyLoadEventHandlerActive)
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyLoadEventHandler);
                IsAssemblyLoadEventHandlerActive = true;
            }
            Initialize();
        }

        protected static bool IsInitialize { get; set; } = false;

        private static bool IsAssemblyLoadEventHandlerActive = false;

        /// <summary>
        /// Builds a file name from the requested simple name plus a bitness suffix: IntPtr.Size 8
        /// gives _x64.dll, otherwise _x86.dll. Only names that contain SECUREBLACKBOX.PKI_X when
        /// uppercased are loaded, from the executing assembly's directory. For example,
        /// SecureBlackbox.PKI in a 64-bit process becomes SecureBlackbox.PKI_x64.dll. Returning
        /// null for every other name lets normal resolution failure proceed.
        /// </summary>
        private static Assembly AssemblyLoadEventHandler(object sender, ResolveEventArgs args)
        {
            string requestedAssembly = new AssemblyName(args.Name).Name + (IntPtr.Size == 8 ? "_x64.dll" : "_x86.dll");
            if (requestedAssembly.ToUpper().Contains("SECUREBLACKBOX.PKI_X"))
            {
                string executingAssemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return Assembly.LoadFrom(Path.Combine(executingAssemblyPath, requestedAssembly));
            }
            else
                return null;
        }

        /// <summary>
        /// Uses an HTTPS transport whose server certificate is checked by
        /// HTTPClient_OnCertificateValidate. Password auth sends a user name and password,
        /// Certificate auth puts one client certificate in a memory store, and any other type sends
        /// no credentials. IncludeCertificates asks the timestamp server to include its
        /// certificates in the response.
        /// </summary>
        protected TElHTTPTSPClient GetTSAClient(ITimeStampParameter parameter)
        {
            TElHTTPTSPClient client = new TElHTTPTSPClient();
            TElHTTPSClient httpClient = new TElHTTPSClient();
            httpClient.OnCertificateValidate += HTTPClient_OnCertificateValidate;

            if (parameter.TimeStampAuthType.Equals(TimeStampAuthType.Password))
                httpClient.RequestParameters = new TElHTTPRequestParams()
                {
                    Username = parameter.TimeStampUserName,
                    Password = parameter.TimeStampUserPassword
                };
            else if (parameter.TimeStampAuthType.Equals(TimeStampAuthType.Certificate))
            {
                SignatureCertificate cert = SignatureCertificate.GetSignatureCertificate(parameter.TimeStampAuthCertificate);
                TElMemoryCertStorage inlineStore = new TElMemoryCertStorage();
                inlineStore.Add(cert.Certificate, true);
                httpClient.ClientCertStorage = inlineStore;
            }

            client.HTTPClient = httpClient;
            client.URL = parameter.TimeStampServerUri;
            client.IncludeCertificates = true;
            client.HashAlgorithm = GetSignatureHashAlgorithmDigest(parameter.TimeStampHashAlgorithm);

            return client;
        }

        /// <summary>
        /// Accepts the server certificate only if .NET can build a chain for it under the default
        /// X509Chain policy. A certificate that cannot be parsed counts as rejected instead of
        /// throwing into the library.
        /// </summary>
        private void HTTPClient_OnCertificateValidate(Object Sender, TElX509Certificate X509Certificate, ref Boolean Validate)
        {
            try
            {
                using (X509Certificate2 serverCertificate = new X509Certificate2(X509Certificate.CertificateBinary))
                using (X509Chain chain = new X509Chain())
                {
                    Validate = chain.Build(serverCertificate);
                }
            }
            catch (CryptographicException)
            {
                Validate = false;
            }
            catch (ArgumentException)
            {
                Validate = false;
            }
        }

        #region Interface ISignature
        /// <summary>
        /// Each public member forwards to a protected virtual Int method, which is where subclasses
        /// plug in.
        /// </summary>
        public void AddTimeStamp(IValidateParameter parameter) { IntAddTimeStamp(parameter); }

        public byte[] AddTimeStampBytes(IValidateParameter parameter) { return IntAddTimeStampBytes(parameter); }

        public void Sign(ISignatureParameter parameter) { IntSign(parameter); }

        public byte[] SignBytes(ISignatureParameter parameter) { return IntSignBytes(parameter); }

        public ISignatureInfo Validate(IValidateParameter parameter) { return IntValidate(parameter); }
        #endregion

        #region Virtual methods
        protected virtual void IntAddTimeStamp(IValidateParameter parameter)
        {
            // Writes back to InputPath, so the input file is replaced by the timestamped bytes.
            File.WriteAllBytes(parameter.InputPath, AddTimeStampBytes(parameter));
        }

        /// <summary>
        /// The base IntAddTimeStampDocument does nothing, so without an override this returns
        /// InputBytes unchanged.
        /// </summary>
        protected virtual byte[] IntAddTimeStampBytes(IValidateParameter parameter)
        {
            IntAddTimeStampDocument(parameter);
            return parameter.InputBytes;
        }

        protected virtual void IntAddTimeStampDocument(IValidateParameter parameter) { }

        protected virtual void IntSign(ISignatureParameter parameter)
        {
            // OutputPath wins when set, otherwise InputPath is used, so signing without an
            // OutputPath overwrites the input file.
            string outputPath = !String.IsNullOrEmpty(parameter.OutputPath) ? parameter.OutputPath : parameter.InputPath;
            if (String.IsNullOrEmpty(outputPath))
                throw new ArgumentNullException("OuputPathIsMissing", Resources.OuputPathIsMissing);

            Byte[] output = SignBytes(parameter);
            // A null result, which PdfSignature leaves after a failed run, becomes an
            // ArgumentNullException carrying the IntSignError resource text.
            if (output == null)
                throw new ArgumentNullException("IntSignError", Resources.IntSignError);

            File.WriteAllBytes(outputPath, output);
        }

        /// <summary>
        /// The check runs before signing, so SignDocument sees only parameters that passed
        /// Validate. Subclasses store the signed document back in parameter.InputBytes, which is
        /// what gets returned.
        /// </summary>
        protected virtual byte[] IntSignBytes(ISignatureParameter parameter)
        {
            CheckSignatureParameter(parameter);
            SignDocument(parameter);
            return parameter.InputBytes;
        }

        protected virtual void IntCheckSignatureParameter(ISignatureParameter parameter)
        {
            var result = parameter.Validate();
            // The exception carries the whole validation result, so callers can inspect every
            // error, not just the first.
            if (result.HasError)
                throw new SignatureValidationException("SignatureParameterErrors", Resources.SignatureParameterErrors, result);
        }

        protected virtual void IntCheckValidateParameter(IValidateParameter parameter)
        {
            var result = parameter.Validate();
            if (result.HasError)
                throw new SignatureValidationException("ValidateParameterErrors", Resources.ValidateParameterErrors, result);
        }

        protected virtual void IntSignDocument(ISignatureParameter parameter) { }

        protected virtual ISignatureInfo IntValidate(IValidateParameter parameter)
        {
            CheckValidateParameter(parameter);
            return ValidateDocument(parameter);
        }

        protected virtual ISignatureInfo IntValidateDocument(IValidateParameter parameter)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region Protected methods
        protected void AddTimeStampDocument(IValidateParameter parameter) { IntAddTimeStampDocument(parameter); }

        protected ISignatureInfo ValidateDocument(IValidateParameter parameter) { return IntValidateDocument(parameter); }

        protected void CheckSignatureParameter(ISignatureParameter parameter) { IntCheckSignatureParameter(parameter); }

        protected void CheckValidateParameter(IValidateParameter parameter) { IntCheckValidateParameter(parameter); }

        protected void SignDocument(ISignatureParameter parameter) { IntSignDocument(parameter); }

        /// <summary>
        /// Walks every chain the input storage can build and keeps those whose first certificate
        /// has the same SHA-1 hash as the signer's. withChain copies that whole chain, otherwise
        /// only that certificate. The storage is cast to SignatureStorage, so another
        /// implementation throws InvalidCastException. If nothing matches, the result is an empty
        /// store.
        /// </summary>
        protected TElMemoryCertStorage ReOrganizeStorage(SignatureCertificate signerCert, ISignatureStorage storage, bool withChain)
        {
            TElMemoryCertStorage store = new TElMemoryCertStorage();
            TElCustomCertStorage inStore = ((SignatureStorage)storage).Storage;

            for (int i = 0; i < inStore.ChainCount; i++)
            {
                TElX509CertificateChain chain = inStore.BuildChain(i);
                TElX509Certificate certificate = chain.get_Certificates(0);

                if (signerCert.Certificate.GetHashSHA1().Equals(certificate.GetHashSHA1()))
                    if (withChain)
                        store.ImportFrom(chain);
                    else
                        store.Add(certificate, true);
            }
            return store;
        }

        /// <summary>
        /// Maps the enum to the library's numeric hash codes, for example SHA512 to 28934. Any
        /// value not listed in the switch keeps the default 28929.
        /// </summary>
        protected short GetSignatureHashAlgorithmDigest(HashSignatureAlgorithm algorithm)
        {
            int result = 28929;

            switch (algorithm)
            {
                case HashSignatureAlgorithm.SHA256:
                    result = 28932;
                    break;
                case HashSignatureAlgorithm.SHA386:
                    result = 28933;
                    break;
                case HashSignatureAlgorithm.SHA512:
                    result = 28934;
                    break;
            }
            return (short)result;
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Uses reflection over every type named __Global in the SBPKCS12 assembly. It collects
        /// public Int32 fields whose names start with SB_ and contain _ERROR_. When two fields
        /// share a code, the first one seen wins and later ones are skipped, so each code maps to
        /// one name.
        /// </summary>
        private static void InitErrCode()
        {
            Type[] types = typeof(SBPKCS12.__Global).Assembly.GetTypes();

            foreach (Type type in types)
            {
                if (type.Name != "__Global")
                {
                    continue;
                }

                foreach (MemberInfo member in type.GetMembers())
                {
                    if (!(member.MemberType == MemberTypes.Field))
                    {
                        continue;
                    }

                    if (!member.Name.Contains("_ERROR_"))
                    {
                        continue;
                    }

                    if (!member.Name.StartsWith("SB_"))
                    {
                        continue;
                    }

                    FieldInfo field = member as FieldInfo;

                    if (field == null || field.FieldType.Name != "Int32")
                    {
                        continue;
                    }

                    int errorCode = (int)field.GetValue(field);

                    if (errorNames.ContainsKey(errorCode))
                    {
                        continue;
                    }

                    errorNames.Add(errorCode, field.Name);
                }
            }
        }

        /// <summary>
        /// Inicilizuje licence
        /// </summary>
        public static void Initialize()
        {
            // Later calls return here. IsInitialize is set only after the license key and
            // InitErrCode both succeed, so if either throws, the next call tries again.
            if (IsInitialize)
                return;

            //SetLicenseKey needs to be called before you could use a component of SecureBlackbox. This function sets your company SecureBlackbox license key.
            SBUtils.__Global.SetLicenseKey("YOUR_SECUREBLACKBOX_LICENSE_KEY");

            InitErrCode();
            IsInitialize = true;
        }

        /// <summary>
        /// Trims outer whitespace and then parses each pair of hex characters into one byte, for
        /// example "0aFF" becomes { 0x0A, 0xFF }.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            string trimmed = hex.Trim();

            int len = trimmed.Length;

            byte[] bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
                bytes[i / 2] = Convert.ToByte(trimmed.Substring(i, 2), 16);

            return bytes;
        }

        public static string ErrorString(int err)
        {
            // A known code returns its collected field name; any other code returns its decimal
            // text, for example an unknown 123 gives "123".
            return errorNames.ContainsKey(err) ? errorNames[err] : err.ToString();
        }

        #region Tools
        /// <summary>
        /// Copies as text: reads all of input through a StreamReader and writes it through a
        /// StreamWriter. Disposing the reader and writer closes both streams, so callers cannot use
        /// them afterwards.
        /// </summary>
        protected static void CopyStream(Stream input, Stream output)
        {
            using (StreamReader sr = new StreamReader(input))
            {
                using (StreamWriter sw = new StreamWriter(output))
                {
                    sw.Write(sr.ReadToEnd());
                }
            }
        }
        #endregion
        #endregion
    }
}
