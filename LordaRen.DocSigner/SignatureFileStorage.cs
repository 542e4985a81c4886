/*
 * Loads a certificate store for signing from either a file path or an in-memory byte array, and
 * picks the parser from the declared storage format. The constructors here only record the source,
 * password and format. Initialize does the work: it fills Content from FileName if needed, loads
 * the bytes into the inherited Storage (or into a single certificate for DER/PEM), and marks the
 * storage initialized. Setting FileType clears IsInitialize, so Initialize has to run again. Load
 * result codes come back as an error string rather than an exception.
 */
using SBUtils;
using SBStrUtils;
using SBPKCS12;
using SBRandom;
using SBX509;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class SignatureFileStorage : SignatureStorage, ISignatureFileStorage
    {
        private const int LoadSuccess = 0;
        /// <summary>
        /// The JKS loader returns a bool rather than a numeric result code, so a false result is
        /// mapped to this code to go through the same Signature.ErrorString path as the other
        /// formats.
        /// </summary>
        private const int JksLoadError = 7955;

        protected StorageFileType  _fileType = StorageFileType.PFX;

        /// <summary>
        /// Storage File Type
        /// </summary>
        public StorageFileType FileType
        {
            get
            {
                return _fileType;
            }
            set
            {
                _fileType = value;
                // Any format change invalidates an earlier load.
                IsInitialize = false;
            }
        }
        /// <summary>
        /// File name
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// File content
        /// </summary>
        public byte[] Content { get; set; }

        public SignatureFileStorage()
            : this(string.Empty)
        {
        }

        public SignatureFileStorage(string fileName)
            : this(fileName, string.Empty, StorageFileType.PFX)
        {
        }

        public SignatureFileStorage(string fileName, string password, StorageFileType fileType = StorageFileType.PFX)
        {
            Name = fileName;
            FileName = fileName;
            Password = password;
            FileType = fileType;
            Content = null;
        }

        public SignatureFileStorage(byte[] content)
            : this(content, string.Empty, StorageFileType.PFX)
        {
        }

        /// <summary>
        /// Name and FileName are left unset here, so Initialize works only from these bytes and
        /// never touches the file system.
        /// </summary>
        public SignatureFileStorage(byte[] content, string password, StorageFileType fileType = StorageFileType.PFX)
        {
            Password = password;
            FileType = fileType;
            Content = content;
        }

        public override string Initialize()
        {
            // With neither bytes nor a path there is nothing to load. The storage counts as
            // initialized but stays empty, and null signals success.
            if (Content == null && string.IsNullOrEmpty(FileName))
            {
                IsInitialize = true;
                return null;
            }
            // Bytes read from FileName are kept in Content. A later Initialize after changing
            // FileName keeps using the old bytes unless Content is set back to null.
            if (Content == null &&  !string.IsNullOrEmpty(FileName))
                Content = File.ReadAllBytes(FileName);
            int result = 0;
            // Only the DER/PEM branch uses this certificate. It is added to Storage together with
            // its private key if one was present.
            var x509 = new TElX509Certificate();
            switch (FileType)
            {
                case StorageFileType.JKS:
                    result = Storage.LoadFromBufferJKS(Content, Password, null) ? LoadSuccess : JksLoadError;
                    break;
                case StorageFileType.PKCS7:
                    result = Storage.LoadFromBufferPKCS7(Content);
                    break;
                case StorageFileType.DER :
                case StorageFileType.PEM :
                    result = x509.LoadFromBufferAuto(Content, 0, Content.Length, Password);
                    if (result == LoadSuccess) Storage.Add(x509, x509.PrivateKeyExists);
                    break;
                // PFX and any format not listed above are parsed as PKCS#12.
                default:
                    result = Storage.LoadFromBufferPFX(Content, Password);
                    break;
            }
            // On failure IsInitialize is left as it was, so callers must check the returned
            // string; null means success.
            if (result != LoadSuccess) return Signature.ErrorString(result);
            IsInitialize = true;
            return null;
        }

    }
}
