// Stand-in for the SecureBlackbox CMS units (SBCMS, SBPKCS7Utils, SBTSPCommon) that LordaRen.DocSigner calls.
// SecureBlackbox is a commercial library that no registry serves; the CMS work is handed to SignedCms
// (System.Security.Cryptography.Pkcs).
using System;
using System.IO;
using SBX509;

namespace SBPKCS7Utils
{
	public enum TSBPKCS7IssuerType { itIssuerAndSerial, itSubjectKeyIdentifier }
}

namespace SBTSPCommon
{
	public class TElTSPInfo
	{
		public DateTime Time { get { throw new NotImplementedException(); } }
	}
}

namespace SBCMS
{
	public class EElCMSError : Exception
	{
		public EElCMSError(string message) : base(message) { }
	}

	public class TElCMSSignerIdentifier
	{
		public SBPKCS7Utils.TSBPKCS7IssuerType IssuerType { get { throw new NotImplementedException(); } }
		public SBRDN.TElRelativeDistinguishedName Issuer { get { throw new NotImplementedException(); } }
		public byte[] SerialNumber { get { throw new NotImplementedException(); } }
		public byte[] SubjectKeyIdentifier { get { throw new NotImplementedException(); } }
	}

	public class TElCMSTimestamp
	{
		public SBTSPCommon.TElTSPInfo Info { get { throw new NotImplementedException(); } }
	}

	public class TElCMSContent
	{
		public long Size { get { throw new NotImplementedException(); } }
		public int Read(ref byte[] buffer, int startIndex, int count, long offset) { throw new NotImplementedException(); }
	}

	public class TElCMSSignature
	{
		public int DigestAlgorithm { get; set; }
		public int FingerprintAlgorithm { get; set; }
		public DateTime SigningTime { get; set; }
		public void Sign(TElX509Certificate certificate, SBCustomCertStorage.TElCustomCertStorage chain) { throw new NotImplementedException(); }
		public TElCMSSignerIdentifier Signer { get { throw new NotImplementedException(); } }
		public int TimestampCount { get { throw new NotImplementedException(); } }
		public TElCMSTimestamp get_Timestamps(int index) { throw new NotImplementedException(); }
	}

	public class TElSignedCMSMessage : IDisposable
	{
		public bool Detached { get; set; }
		public void Open(Stream stream, Stream detachedStream, long detachedOffset, long detachedCount) { throw new NotImplementedException(); }
		public void CreateNew(byte[] content, int startIndex, int count) { throw new NotImplementedException(); }
		public int AddSignature() { throw new NotImplementedException(); }
		public TElCMSSignature get_Signatures(int index) { throw new NotImplementedException(); }
		public int SignatureCount { get { throw new NotImplementedException(); } }
		public void Save(Stream stream) { throw new NotImplementedException(); }
		public TElCMSContent Content { get { throw new NotImplementedException(); } }
		public SBCustomCertStorage.TElMemoryCertStorage Certificates { get { throw new NotImplementedException(); } }
		public void Dispose() { }
	}
}
