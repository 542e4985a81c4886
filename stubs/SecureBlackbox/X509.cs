// Stand-in for the SecureBlackbox X.509 units (SBX509, SBX509Ext, SBRDN, SBCRL, SBCertValidator) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; a certificate
// here is held as an X509Certificate2 and read with .NET's own X.509 classes.
using System;
using System.Security.Cryptography.X509Certificates;

namespace SBX509
{
	public class TName
	{
		public string CommonName { get; set; }
		public string OrganizationUnit { get; set; }
		public string Organization { get; set; }
		public string Locality { get; set; }
		public string EMailAddress { get; set; }
	}

	public class TElX509Certificate : IDisposable
	{
		/// <summary>The certificate, with its private key when one is present.</summary>
		internal X509Certificate2 Certificate { get; set; }

		public void LoadFromBuffer(byte[] buffer) { throw new NotImplementedException(); }
		public int LoadFromBufferAuto(byte[] buffer, int start, int size, string password) { throw new NotImplementedException(); }
		public void FromX509Certificate2(X509Certificate2 certificate) { throw new NotImplementedException(); }
		public X509Certificate2 ToX509Certificate2(bool exportPrivateKey) { throw new NotImplementedException(); }
		public void LoadKeyFromBuffer(byte[] buffer, int start, int size) { throw new NotImplementedException(); }
		public bool PrivateKeyExists { get { throw new NotImplementedException(); } }
		public bool PrivateKeyExtractable { get { throw new NotImplementedException(); } }
		public bool CanSign { get { throw new NotImplementedException(); } }
		public bool CanEncrypt { get { throw new NotImplementedException(); } }
		public bool SelfSigned { get { throw new NotImplementedException(); } }
		public byte[] SerialNumber { get { throw new NotImplementedException(); } }
		public DateTime ValidFrom { get { throw new NotImplementedException(); } }
		public DateTime ValidTo { get { throw new NotImplementedException(); } }
		public SBTypes.TMessageDigest160 GetHashSHA1() { throw new NotImplementedException(); }
		public byte[] CertificateBinary { get { throw new NotImplementedException(); } }
		public TName SubjectName { get { throw new NotImplementedException(); } }
		public TName IssuerName { get { throw new NotImplementedException(); } }
		public SBX509Ext.TElCertificateExtensions Extensions { get { throw new NotImplementedException(); } }
		public void Dispose() { }
	}
}

namespace SBX509Ext
{
	public class TElCustomExtension
	{
		public byte[] OID { get; set; }
	}

	public class TElBasicConstraintsExtension : TElCustomExtension
	{
		public bool CA { get; set; }
	}

	public class TElExtendedKeyUsageExtension : TElCustomExtension
	{
		public bool ClientAuthentication { get; set; }
		public bool TimeStamping { get; set; }
	}

	public class TElKeyUsageExtension : TElCustomExtension
	{
		public bool DigitalSignature { get; set; }
	}

	public class TElSubjectKeyIdentifierExtension : TElCustomExtension
	{
		public byte[] KeyIdentifier { get; set; }
	}

	public class TElAuthorityKeyIdentifierExtension : TElCustomExtension
	{
		public byte[] KeyIdentifier { get; set; }
		public byte[] AuthorityCertSerial { get; set; }
	}

	public class TElCertificateExtensions
	{
		public TElBasicConstraintsExtension BasicConstraints { get { throw new NotImplementedException(); } }
		public TElExtendedKeyUsageExtension ExtendedKeyUsage { get { throw new NotImplementedException(); } }
		public TElKeyUsageExtension KeyUsage { get { throw new NotImplementedException(); } }
		public TElSubjectKeyIdentifierExtension SubjectKeyIdentifier { get { throw new NotImplementedException(); } }
		public TElAuthorityKeyIdentifierExtension AuthorityKeyIdentifier { get { throw new NotImplementedException(); } }
		public int OtherCount { get { throw new NotImplementedException(); } }
		public TElCustomExtension get_OtherExtensions(int index) { throw new NotImplementedException(); }
	}
}

namespace SBRDN
{
	/// <summary>A distinguished name as a list of attribute type/value pairs.</summary>
	public class TElRelativeDistinguishedName
	{
		internal System.Security.Cryptography.X509Certificates.X500DistinguishedName Name { get; set; }

		public void Assign(TElRelativeDistinguishedName source) { throw new NotImplementedException(); }
	}
}

namespace SBCRL
{
	public class TElCertificateRevocationList
	{
	}
}

namespace SBCertValidator
{
	public class TElX509CertificateValidator
	{
	}
}
