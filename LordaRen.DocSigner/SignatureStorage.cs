/*
 * Wraps a library certificate storage and exposes it as signature certificates. Every certificate
 * it hands out points back to this storage. The base storage holds certificates in memory, and
 * subclasses swap in another storage object in their constructors. Initialize only sets
 * IsInitialize here, and subclasses override it to apply their own settings before calling it.
 * Password requests go through the OnNeedPassword event. GetChains groups certificates into
 * chains, by key identifiers for token storages and through the library for all others. The CRL
 * operations do nothing and report false.
 */
namespace LordaRen.DocSigner
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;

	using SBCustomCertStorage;
	using SBCryptoProvPKCS11;
	using SBPKCS11CertStorage;
	using SBPKCS7Utils;
	using SBPKCS11Base;
	using SBTypes;
	using SBWinCertStorage;

	// -----------------------------------------------------------------------
	[ClassInterface(ClassInterfaceType.None)]
	public class SignatureStorage : BaseObject, ISignatureStorage
	{
		/// <summary>
		/// Owned by this instance. It is disposed and cleared in IntDispose, so every member that
		/// reads Storage needs it to be non-null.
		/// </summary>
		protected TElCustomCertStorage _storage;
		protected string _name = string.Empty;
		protected string _password = string.Empty;

		internal SBCustomCertStorage.TElCustomCertStorage Storage
		{
			get { return _storage; }
			set { _storage = value; }
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		public string Name
		{
			get { return _name; }
			set { _name = value; OnPropertyChanged("Name"); }
		}


        /// <summary>
        /// Set to true by Initialize. SignatureWindowsStorage sets it back to false when its
        /// storage type changes.
        /// </summary>
        public bool IsInitialize { get; set; }

        /// <summary>
        /// On password request event
        /// </summary>
        public event PasswordEvent OnNeedPassword;

		public string Password
		{
			get { return _password; }
			set { _password = value; OnPropertyChanged("Password"); }
		}

		#region Constructor and Dispose

		// -----------------------------------------------------------------------
		public SignatureStorage()
		{
			IsInitialize = false;
			// open the default memory cert storage
			Storage = new TElMemoryCertStorage();
		}

		/// <summary>
		/// Derived overrides call this last, so the flag becomes true only after their own setup
		/// has finished without throwing.
		/// </summary>
		public virtual string Initialize()
		{
			IsInitialize = true;
			return null;
		}

		// -----------------------------------------------------------------------
		protected override void IntDispose(bool disposing)
		{
			if (Storage != null) Storage.Dispose();
			// Cleared after disposal so the same object is not disposed twice.
			Storage = null;

			base.IntDispose(disposing);
		}

		#endregion

		#region ISignatureStorage methods

		// -----------------------------------------------------------------------
		public IEnumerable<ISignatureCertificate> GetCertificates()
		{
			// One wrapper is built per index on each call. An empty storage gives an empty list.
			List<ISignatureCertificate> list = new List<ISignatureCertificate>();

			for (int i = 0; i < Storage.Count; i++)
				list.Add(CreateCertificateFromStorage(i));

			return list;
		}

		public ISignatureCertificate FindCertificateBySHA1Hash(string hash)
		{
			// fill search parameters
			TMessageDigest160 src = default(TMessageDigest160);
			// The hash text is parsed into a 160-bit digest before it is compared with the
			// storage's SHA-1 hashes.
			SBUtils.__Global.StrToDigest160(hash, ref src);

			int index = Storage.FindByHashSHA1(src);
			// A result of -1 means no certificate has that hash, and the method returns null
			// instead of throwing.
			if (index == -1)
				return null;

			return CreateCertificateFromStorage(index);
		}

		public ISignatureCertificate FindCertificateBySerialNumber(string serialNumber)
		{
			// fill search parameters
			TElCertificateLookup lookup = new TElCertificateLookup();
			lookup.Options = 2;
			// The text is turned into bytes by the same helper that FindCertificateByKeyIdentifier
			// uses.
			lookup.SerialNumber = Signature.StringToByteArray(serialNumber);						// serial number
			lookup.Criteria = 1024;

			// Only the first match is returned, even if several certificates share the serial
			// number.
			int index = Storage.FindFirst(lookup);
			if (index == -1)
				return null;

			return CreateCertificateFromStorage(index);
		}

		public ISignatureCertificate FindCertificateByKeyIdentifier(string identifier)
		{
			// fill search parameters
			TElCertificateLookup lookup = new TElCertificateLookup();
			lookup.Options = 2;
			lookup.SubjectKeyIdentifier = Signature.StringToByteArray(identifier);
			lookup.Criteria = 128;

			int index = Storage.FindFirst(lookup);
			if (index == -1)
				return null;

			return CreateCertificateFromStorage(index);
		}

		// -----------------------------------------------------------------------
		public bool AddCertificate(ISignatureCertificate certificate)
		{
			// Public entry point that delegates to a virtual method so subclasses can change how a
			// certificate is added.
			return IntAddCertificate(certificate);
		}

		public bool AddCrl(ISignatureCrl crl)
		{
			// CRLs are not kept by this storage. AddCrl, RemoveCrl and ClearCrl all return false
			// and leave the storage unchanged.
			return false;
		}

		public bool RemoveCrl(ISignatureCrl crl)
		{
			return false;
		}

		public bool ClearCrl()
		{
			return false;
		}

		protected virtual bool IntAddCertificate(ISignatureCertificate certificate)
		{
			SBX509.TElX509Certificate cert = null;
			// A SignatureCertificate already holds a library certificate and adds that object
			// itself. Any other implementation is converted from its X509Certificate2.
			if (certificate is SignatureCertificate)
			{
				cert = ((SignatureCertificate)certificate).Certificate;
			}
			else
			{
				cert = new SBX509.TElX509Certificate();
				cert.FromX509Certificate2(certificate.X509Certificate);
			}

			try
			{
				// The certificate's own private-key flag decides whether its key is stored along
				// with it. Any exception from the storage is reported as false.
				Storage.Add(cert, cert.PrivateKeyExists);
				return true;
			}
			catch
			{
				return false;
			}
		}
		#endregion

		#region Utils

		// -----------------------------------------------------------------------
		protected bool NeedPassword(string alias, ref string password)
		{
			return IntNeedPassword(alias, ref password);
		}

		/// <summary>
		/// The event is copied to a local first so that an unsubscribe between the check and the
		/// call cannot null it. With no subscriber the result is false, and the password is left as
		/// it was.
		/// </summary>
		protected virtual bool IntNeedPassword(string alias, ref string password)
		{
			PasswordEvent ev = OnNeedPassword;
			if (ev == null)
				return false;

			// The handler can write the password through the ref parameter. Its return value tells
			// the caller whether to go on with that password.
			return ev(alias, ref password);
		}

		// -----------------------------------------------------------------------
		private SignatureCertificate CreateCertificateFromStorage(int i)
		{
			SignatureCertificate cert = new SignatureCertificate();
			cert.Certificate = Storage.get_Certificates(i);
			// Links the certificate back to this storage.
			cert.Storage = this;
			return cert;
		}
		#endregion

        public List<ISignatureCertificateChain> GetChains()
        {
            var chains = new List<ISignatureCertificateChain>();
            // Token storages build their chains from key identifiers. All other storages ask the
            // library to build chains by index.
            if (this is ISignatureTokenStorage)
            {
                var collection = new Dictionary<string, ISignatureCertificate>();
                foreach (var cert in GetCertificates())
                {
                    try
                    {
                        // Dictionary.Add throws for a null or repeated key identifier. Such a
                        // certificate is skipped, so the first certificate with a given identifier
                        // is kept.
                        collection.Add(cert.KeyIdentifier, cert);
                    }
                    catch (Exception) { }
                }

                foreach (var cert in collection.Values)
                {
                    // A certificate starts a chain only when no certificate in the collection
                    // names it as its CA. Example: if A issued B, then B.CAKeyIdentifier equals
                    // A.KeyIdentifier, so A is excluded and one chain is built from B.
                    if (!collection.Values.Any(t => t.CAKeyIdentifier == cert.KeyIdentifier))
                        chains.Add(new SignatureCertificateChain(collection, cert));
                }
            }
            else
            {
                for (int i = 0; i < Storage.ChainCount; i++)
                {
                    var chain = Storage.BuildChain(i);
                    var entry = new SignatureCertificateChain();
                    for (int c = 0; c < chain.Count; c++)
                    {
                        var cert = new SignatureCertificate();
                        cert.Certificate = chain.get_Certificates(c);
                        cert.Storage = this;
                        entry.Add(cert);
                    }
                    // The library's completeness flag is copied as is. An incomplete chain is
                    // still returned.
                    entry.IsComplete = chain.Complete;
                    chains.Add(entry);
                }
            }
            return chains;
        }
	}
}
