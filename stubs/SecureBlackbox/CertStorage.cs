// Stand-in for the SecureBlackbox certificate storage units (SBCustomCertStorage, SBWinCertStorage) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; storages here
// hold certificates in memory, load PFX/PKCS7/JKS with .NET and BouncyCastle, and the Windows storage reads
// the current user's X509Store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SBX509;

namespace SBCustomCertStorage
{
	public class TElCertificateLookup
	{
		public int Options { get; set; }
		/// <summary>Flags of what must match: 1 issuer (IssuerRDN), 128 subject key identifier, 1024 serial number.</summary>
		public int Criteria { get; set; }
		public byte[] SerialNumber { get; set; }
		public byte[] SubjectKeyIdentifier { get; set; }
		public SBRDN.TElRelativeDistinguishedName IssuerRDN { get; } = new SBRDN.TElRelativeDistinguishedName();
	}

	/// <summary>A chain from the end certificate (index 0) up towards its root.</summary>
	public class TElX509CertificateChain
	{
		internal readonly List<TElX509Certificate> Items = new List<TElX509Certificate>();

		public int Count { get { return Items.Count; } }
		public TElX509Certificate get_Certificates(int index) { return Items[index]; }
		/// <summary>True when the chain ends in a self-signed root.</summary>
		public bool Complete { get; internal set; }
	}

	public class TElCustomCertStorage : IDisposable
	{
		internal const int CriteriaIssuer = 1, CriteriaKeyIdentifier = 128, CriteriaSerial = 1024;

		internal readonly List<TElX509Certificate> Items = new List<TElX509Certificate>();

		/// <summary>Fills Items from the storage's source before they are read; a memory storage has none.</summary>
		internal virtual void LoadItems() { }

		public virtual int Count { get { LoadItems(); return Items.Count; } }
		public virtual TElX509Certificate get_Certificates(int index) { LoadItems(); return Items[index]; }

		/// <summary>Adds a certificate once (by SHA-1 hash); without copyPrivateKey the stored one has no key.</summary>
		public virtual void Add(TElX509Certificate certificate, bool copyPrivateKey)
		{
			if (certificate == null || certificate.Certificate == null)
				throw new ArgumentNullException("certificate");
			TElX509Certificate entry = copyPrivateKey || !certificate.PrivateKeyExists ? certificate
				: new TElX509Certificate { Certificate = new X509Certificate2(certificate.Certificate.RawData) };
			int index = FindByHashSHA1(certificate.GetHashSHA1());
			if (index < 0)
				Items.Add(entry);
			else if (entry.PrivateKeyExists && !Items[index].PrivateKeyExists)
				Items[index] = entry;
		}

		/// <summary>Index of the first certificate matching every criterion the lookup sets, or -1.</summary>
		public int FindFirst(TElCertificateLookup lookup)
		{
			LoadItems();
			for (int i = 0; i < Items.Count; i++)
			{
				TElX509Certificate c = Items[i];
				if ((lookup.Criteria & CriteriaSerial) != 0 && !SameBytes(TrimZeros(c.SerialNumber), TrimZeros(lookup.SerialNumber)))
					continue;
				if ((lookup.Criteria & CriteriaKeyIdentifier) != 0 && !SameBytes(c.Extensions.SubjectKeyIdentifier.KeyIdentifier, lookup.SubjectKeyIdentifier))
					continue;
				if ((lookup.Criteria & CriteriaIssuer) != 0 && !SameName(c.Certificate.IssuerName, lookup.IssuerRDN.Name))
					continue;
				return i;
			}
			return -1;
		}

		public int FindByHashSHA1(SBTypes.TMessageDigest160 hash)
		{
			LoadItems();
			return Items.FindIndex(c => c.GetHashSHA1().Equals(hash));
		}

		/// <summary>One chain for each certificate that issued no other certificate held here.</summary>
		public int ChainCount { get { return Chains().Count; } }

		public TElX509CertificateChain BuildChain(int chainIndex) { return Chains()[chainIndex]; }

		private List<TElX509CertificateChain> _chains;
		private TElX509Certificate[] _chainsOf;

		/// <summary>Builds the chains, again only when the certificates held have changed since the last time.</summary>
		private List<TElX509CertificateChain> Chains()
		{
			LoadItems();
			if (_chainsOf != null && _chainsOf.SequenceEqual(Items))
				return _chains;
			_chainsOf = Items.ToArray();
			var chains = _chains = new List<TElX509CertificateChain>();
			foreach (TElX509Certificate end in Items.Where(c => !Items.Any(o => o != c && Issued(c, o))))
			{
				var chain = new TElX509CertificateChain();
				TElX509Certificate current = end;
				while (current != null)
				{
					chain.Items.Add(current);
					if (current.SelfSigned)
					{
						chain.Complete = true;
						break;
					}
					TElX509Certificate child = current;
					current = Items.FirstOrDefault(p => !chain.Items.Contains(p) && Issued(p, child));
				}
				chains.Add(chain);
			}
			return chains;
		}

		/// <summary>The child names the parent's subject as issuer and, where both carry key identifiers, they agree.</summary>
		private static bool Issued(TElX509Certificate parent, TElX509Certificate child)
		{
			if (!SameName(parent.Certificate.SubjectName, child.Certificate.IssuerName))
				return false;
			byte[] authority = child.Extensions.AuthorityKeyIdentifier.KeyIdentifier;
			byte[] subject = parent.Extensions.SubjectKeyIdentifier.KeyIdentifier;
			return authority == null || subject == null || authority.SequenceEqual(subject);
		}

		public void ImportFrom(TElX509CertificateChain chain)
		{
			for (int i = 0; i < chain.Count; i++)
				Add(chain.get_Certificates(i), true);
		}

		/// <summary>Loads every certificate of a Java KeyStore, key entries with their keys (key password = store password).</summary>
		public bool LoadFromBufferJKS(byte[] buffer, string password, object options)
		{
			try
			{
				char[] pwd = (password ?? string.Empty).ToCharArray();
				var jks = new Org.BouncyCastle.Security.JksStore();
				using (var ms = new MemoryStream(buffer))
					jks.Load(ms, pwd);
				foreach (string alias in jks.Aliases)
				{
					if (jks.IsKeyEntry(alias))
					{
						Org.BouncyCastle.X509.X509Certificate[] chain = jks.GetCertificateChain(alias);
						Add(new TElX509Certificate { Certificate = TElX509Certificate.WithKey(chain[0], jks.GetKey(alias, pwd)) }, true);
						foreach (var cert in chain.Skip(1))
							Add(new TElX509Certificate { Certificate = new X509Certificate2(cert.GetEncoded()) }, false);
					}
					else
						Add(new TElX509Certificate { Certificate = new X509Certificate2(jks.GetCertificate(alias).GetEncoded()) }, false);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>Loads the certificates of a PKCS#7 (DER or PEM); returns 0 or SB_PKCS7_ERROR_INVALID_DATA.</summary>
		public int LoadFromBufferPKCS7(byte[] buffer)
		{
			var cms = new SignedCms();
			try
			{
				string text = Encoding.ASCII.GetString(buffer);
				if (text.Contains("-----BEGIN"))
				{
					string[] lines = text.Split('\n').Select(l => l.Trim()).ToArray();
					buffer = Convert.FromBase64String(string.Concat(lines.SkipWhile(l => !l.StartsWith("-----BEGIN")).Skip(1).TakeWhile(l => !l.StartsWith("-----END"))));
				}
				cms.Decode(buffer);
			}
			catch (Exception)
			{
				return SBPKCS12.__Global.SB_PKCS7_ERROR_INVALID_DATA;
			}
			foreach (X509Certificate2 cert in cms.Certificates)
				Add(new TElX509Certificate { Certificate = cert }, false);
			return 0;
		}

		/// <summary>Loads a PFX with its keys; returns 0, SB_PKCS12_ERROR_INVALID_PASSWORD or SB_PKCS12_ERROR_INVALID_DATA.</summary>
		public int LoadFromBufferPFX(byte[] buffer, string password)
		{
			var collection = new X509Certificate2Collection();
			int result = Pfx.Import(collection, buffer, password);
			if (result == 0)
				foreach (X509Certificate2 cert in collection)
					Add(new TElX509Certificate { Certificate = cert }, true);
			return result;
		}

		public virtual void Dispose() { Items.Clear(); }

		private static byte[] TrimZeros(byte[] value)
		{
			return value == null ? null : value.SkipWhile(b => b == 0).ToArray();
		}

		private static bool SameBytes(byte[] a, byte[] b)
		{
			return a != null && b != null && a.SequenceEqual(b);
		}

		private static bool SameName(X500DistinguishedName a, X500DistinguishedName b)
		{
			return a != null && b != null && (a.RawData.SequenceEqual(b.RawData) || a.Name == b.Name);
		}
	}

	public class TElMemoryCertStorage : TElCustomCertStorage
	{
	}
}

namespace SBWinCertStorage
{
	public enum TSBStorageType { stSystem, stRegistry, stLDAP, stMemory }

	public enum TSBStorageAccessType { atCurrentUser }

	/// <summary>
	/// The system stores named in SystemStores ("MY" when none), read from X509Store of the current user
	/// when first used and again after the settings change. Added certificates go into the first store
	/// unless ReadOnly. LDAP needs a directory server: it opens empty and read-only. A memory storage holds only what is added.
	/// </summary>
	public class TElWinCertStorage : SBCustomCertStorage.TElCustomCertStorage
	{
		private string _opened;

		public TSBStorageType StorageType { get; set; }
		public TSBStorageAccessType AccessType { get; set; }
		public bool ReadOnly { get; set; }
		public IList<string> SystemStores { get; } = new List<string>();

		private bool IsSystem { get { return StorageType == TSBStorageType.stSystem || StorageType == TSBStorageType.stRegistry; } }
		private IEnumerable<string> StoreNames { get { return SystemStores.Count == 0 ? new[] { "MY" } : SystemStores; } }

		internal override void LoadItems()
		{
			string settings = StorageType + "|" + AccessType + "|" + string.Join("|", StoreNames);
			if (settings == _opened)
				return;
			_opened = settings;
			Items.Clear();
			if (StorageType == TSBStorageType.stLDAP)
				ReadOnly = true;
			if (!IsSystem)
				return;
			foreach (string name in StoreNames)
				using (var store = new X509Store(name, StoreLocation.CurrentUser))
				{
					store.Open(OpenFlags.ReadOnly);
					foreach (X509Certificate2 cert in store.Certificates)
						base.Add(new TElX509Certificate { Certificate = cert }, true);
				}
		}

		public override void Add(TElX509Certificate certificate, bool copyPrivateKey)
		{
			LoadItems();
			if (ReadOnly)
				throw new InvalidOperationException("The certificate storage is read-only.");
			base.Add(certificate, copyPrivateKey);
			if (!IsSystem)
				return;
			using (var store = new X509Store(StoreNames.First(), StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(copyPrivateKey ? certificate.Certificate : new X509Certificate2(certificate.Certificate.RawData));
			}
		}
	}
}
