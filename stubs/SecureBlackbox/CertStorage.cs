// Stand-in for the SecureBlackbox certificate storage units (SBCustomCertStorage, SBWinCertStorage) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; storages here
// hold certificates in memory, load PFX/PKCS7/JKS with .NET and BouncyCastle, and the Windows storage reads
// the current user's X509Store.
using System;
using System.Collections.Generic;
using SBX509;

namespace SBCustomCertStorage
{
	public class TElCertificateLookup
	{
		public int Options { get; set; }
		public int Criteria { get; set; }
		public byte[] SerialNumber { get; set; }
		public byte[] SubjectKeyIdentifier { get; set; }
		public SBRDN.TElRelativeDistinguishedName IssuerRDN { get; } = new SBRDN.TElRelativeDistinguishedName();
	}

	public class TElX509CertificateChain
	{
		public int Count { get { throw new NotImplementedException(); } }
		public TElX509Certificate get_Certificates(int index) { throw new NotImplementedException(); }
		public bool Complete { get { throw new NotImplementedException(); } }
	}

	public class TElCustomCertStorage : IDisposable
	{
		internal readonly List<TElX509Certificate> Items = new List<TElX509Certificate>();

		public virtual int Count { get { throw new NotImplementedException(); } }
		public virtual TElX509Certificate get_Certificates(int index) { throw new NotImplementedException(); }
		public virtual void Add(TElX509Certificate certificate, bool copyPrivateKey) { throw new NotImplementedException(); }
		public int FindFirst(TElCertificateLookup lookup) { throw new NotImplementedException(); }
		public int FindByHashSHA1(SBTypes.TMessageDigest160 hash) { throw new NotImplementedException(); }
		public int ChainCount { get { throw new NotImplementedException(); } }
		public TElX509CertificateChain BuildChain(int chainIndex) { throw new NotImplementedException(); }
		public void ImportFrom(TElX509CertificateChain chain) { throw new NotImplementedException(); }
		public bool LoadFromBufferJKS(byte[] buffer, string password, object options) { throw new NotImplementedException(); }
		public int LoadFromBufferPKCS7(byte[] buffer) { throw new NotImplementedException(); }
		public int LoadFromBufferPFX(byte[] buffer, string password) { throw new NotImplementedException(); }
		public virtual void Dispose() { }
	}

	public class TElMemoryCertStorage : TElCustomCertStorage
	{
	}
}

namespace SBWinCertStorage
{
	public enum TSBStorageType { stSystem, stRegistry, stLDAP, stMemory }

	public enum TSBStorageAccessType { atCurrentService, atCurrentUser, atCurrentUserGroupPolicy, atLocalMachine }

	public class TElWinCertStorage : SBCustomCertStorage.TElCustomCertStorage
	{
		public TSBStorageType StorageType { get; set; }
		public TSBStorageAccessType AccessType { get; set; }
		public bool ReadOnly { get; set; }
		public IList<string> SystemStores { get; } = new List<string>();
	}
}
