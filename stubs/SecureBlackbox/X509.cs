// Stand-in for the SecureBlackbox X.509 units (SBX509, SBX509Ext, SBRDN, SBCRL, SBCertValidator) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; a certificate
// here is held as an X509Certificate2 and read with .NET's own X.509 classes. PEM, PKCS#1 keys and the
// extensions .NET Standard does not decode are read with BouncyCastle; a certificate gets its private key
// by way of a PKCS#12 built with BouncyCastle and loaded by .NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace SBX509
{
	public class TName
	{
		public string CommonName { get; set; }
		public string OrganizationUnit { get; set; }
		public string Organization { get; set; }
		public string Locality { get; set; }
		public string EMailAddress { get; set; }

		/// <summary>Reads the first value of each attribute from a DER-encoded distinguished name.</summary>
		internal static TName From(X500DistinguishedName dn)
		{
			var name = X509Name.GetInstance(Asn1Object.FromByteArray(dn.RawData));
			Func<DerObjectIdentifier, string> first = oid => name.GetValueList(oid).FirstOrDefault();
			return new TName
			{
				CommonName = first(X509Name.CN),
				OrganizationUnit = first(X509Name.OU),
				Organization = first(X509Name.O),
				Locality = first(X509Name.L),
				EMailAddress = first(X509Name.EmailAddress)
			};
		}
	}

	public class TElX509Certificate : IDisposable
	{
		/// <summary>The certificate, with its private key when one is present.</summary>
		internal X509Certificate2 Certificate { get; set; }

		internal const int ErrorData = SBPKCS12.__Global.SB_X509_ERROR_INVALID_DATA;
		internal const int ErrorPassword = SBPKCS12.__Global.SB_X509_ERROR_INVALID_PASSWORD;

		/// <summary>Loads one certificate (DER or PEM, or the first of a PFX without password); throws on bad data.</summary>
		public void LoadFromBuffer(byte[] buffer)
		{
			int result = LoadFromBufferAuto(buffer, 0, buffer == null ? 0 : buffer.Length, null);
			if (result != 0)
				throw new CryptographicException("Certificate data could not be read (" + result + ").");
		}

		/// <summary>
		/// Loads a certificate from DER, PEM (certificate with an optional, possibly encrypted, private key) or
		/// PFX. Returns 0, or SB_X509_ERROR_INVALID_PASSWORD / SB_X509_ERROR_INVALID_DATA.
		/// </summary>
		public int LoadFromBufferAuto(byte[] buffer, int start, int size, string password)
		{
			if (buffer == null || size <= 0 || start < 0 || start + size > buffer.Length)
				return ErrorData;
			byte[] data = new byte[size];
			Buffer.BlockCopy(buffer, start, data, 0, size);
			string text = Encoding.ASCII.GetString(data);
			if (text.Contains("-----BEGIN"))
				return LoadPem(text, password);
			try
			{
				X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(data));
				Certificate = new X509Certificate2(data);
				return 0;
			}
			catch (Exception) { }
			var collection = new X509Certificate2Collection();
			int pfx = Pfx.Import(collection, data, password);
			if (pfx != 0)
				return pfx == SBPKCS12.__Global.SB_PKCS12_ERROR_INVALID_PASSWORD ? ErrorPassword : ErrorData;
			X509Certificate2 found = collection.Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) ?? collection.Cast<X509Certificate2>().FirstOrDefault();
			if (found == null)
				return ErrorData;
			Certificate = found;
			return 0;
		}

		private int LoadPem(string text, string password)
		{
			var items = new List<object>();
			try
			{
				var reader = new PemReader(new StringReader(text), new PemPassword(password));
				object item;
				while ((item = reader.ReadObject()) != null)
					items.Add(item);
			}
			catch (Exception)
			{
				// A key that cannot be read while the text holds an encrypted one means a wrong or missing password.
				return text.Contains("ENCRYPTED") ? ErrorPassword : ErrorData;
			}
			BcCertificate cert = items.OfType<BcCertificate>().FirstOrDefault();
			if (cert == null)
				return ErrorData;
			AsymmetricKeyParameter key = items.OfType<AsymmetricCipherKeyPair>().Select(p => p.Private).FirstOrDefault()
				?? items.OfType<AsymmetricKeyParameter>().FirstOrDefault(k => k.IsPrivate);
			try
			{
				Certificate = key == null ? new X509Certificate2(cert.GetEncoded()) : WithKey(cert, key);
			}
			catch (Exception)
			{
				return ErrorData;
			}
			return 0;
		}

		private sealed class PemPassword : IPasswordFinder
		{
			private readonly string _password;
			internal PemPassword(string password) { _password = password; }
			public char[] GetPassword()
			{
				if (_password == null)
					throw new PasswordException("A password is needed.");
				return _password.ToCharArray();
			}
		}

		/// <summary>Joins a certificate and its private key into an X509Certificate2 through a PKCS#12.</summary>
		internal static X509Certificate2 WithKey(BcCertificate cert, AsymmetricKeyParameter key)
		{
			if (!cert.GetPublicKey().Equals(PublicOf(key)))
				throw new CryptographicException("The private key does not belong to the certificate.");
			var store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry("key", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(cert) });
			const string transport = "transport";
			using (var ms = new MemoryStream())
			{
				store.Save(ms, transport.ToCharArray(), new SecureRandom());
				return new X509Certificate2(ms.ToArray(), transport, X509KeyStorageFlags.Exportable);
			}
		}

		private static AsymmetricKeyParameter PublicOf(AsymmetricKeyParameter key)
		{
			var rsa = key as Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters;
			if (rsa != null)
				return new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, rsa.Modulus, rsa.PublicExponent);
			var ec = key as Org.BouncyCastle.Crypto.Parameters.ECPrivateKeyParameters;
			if (ec != null)
				return new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(ec.AlgorithmName, ec.Parameters.G.Multiply(ec.D).Normalize(), ec.Parameters);
			throw new NotSupportedException("Only RSA and EC private keys are supported.");
		}

		internal BcCertificate Bc { get { return new BcCertificate(Certificate.RawData); } }

		public void FromX509Certificate2(X509Certificate2 certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException("certificate");
			Certificate = certificate;
		}

		/// <summary>Returns a new X509Certificate2; with exportPrivateKey it carries the private key when there is one.</summary>
		public X509Certificate2 ToX509Certificate2(bool exportPrivateKey)
		{
			if (!exportPrivateKey || !Certificate.HasPrivateKey)
				return new X509Certificate2(Certificate.RawData);
			try
			{
				return new X509Certificate2(Certificate.Export(X509ContentType.Pkcs12, string.Empty), string.Empty, X509KeyStorageFlags.Exportable);
			}
			catch (CryptographicException)
			{
				// A key that may not be exported stays with a copy of the same certificate handle.
				return new X509Certificate2(Certificate);
			}
		}

		/// <summary>Attaches a PKCS#1 RSAPrivateKey (DER) to the certificate; throws when it is not the certificate's key.</summary>
		public void LoadKeyFromBuffer(byte[] buffer, int start, int size)
		{
			byte[] data = new byte[size];
			Buffer.BlockCopy(buffer, start, data, 0, size);
			var rsa = Org.BouncyCastle.Asn1.Pkcs.RsaPrivateKeyStructure.GetInstance(Asn1Object.FromByteArray(data));
			var key = new Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters(rsa.Modulus, rsa.PublicExponent, rsa.PrivateExponent,
				rsa.Prime1, rsa.Prime2, rsa.Exponent1, rsa.Exponent2, rsa.Coefficient);
			Certificate = WithKey(Bc, key);
		}

		public bool PrivateKeyExists { get { return Certificate != null && Certificate.HasPrivateKey; } }

		/// <summary>True when the private key's parameters can be exported.</summary>
		public bool PrivateKeyExtractable
		{
			get
			{
				if (!PrivateKeyExists)
					return false;
				try
				{
					using (RSA rsa = Certificate.GetRSAPrivateKey())
						if (rsa != null) { rsa.ExportParameters(true); return true; }
					using (ECDsa ec = Certificate.GetECDsaPrivateKey())
						if (ec != null) { ec.ExportParameters(true); return true; }
				}
				catch (CryptographicException) { }
				return false;
			}
		}

		/// <summary>True when there is a private key of a signing algorithm and key usage does not forbid signing.</summary>
		public bool CanSign
		{
			get
			{
				if (!PrivateKeyExists || !(IsRsa || IsEc))
					return false;
				var usage = Certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
				return usage == null || (usage.KeyUsages & (X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation)) != 0;
			}
		}

		/// <summary>True when there is an RSA private key and key usage does not forbid encipherment.</summary>
		public bool CanEncrypt
		{
			get
			{
				if (!PrivateKeyExists || !IsRsa)
					return false;
				var usage = Certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
				return usage == null || (usage.KeyUsages & (X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment)) != 0;
			}
		}

		private bool IsRsa { get { return Certificate.GetKeyAlgorithm() == "1.2.840.113549.1.1.1"; } }
		private bool IsEc { get { return Certificate.GetKeyAlgorithm() == "1.2.840.10045.2.1"; } }

		/// <summary>Subject equals issuer and the certificate's signature verifies with its own public key.</summary>
		public bool SelfSigned
		{
			get
			{
				if (!Certificate.SubjectName.RawData.SequenceEqual(Certificate.IssuerName.RawData))
					return false;
				try
				{
					BcCertificate bc = Bc;
					bc.Verify(bc.GetPublicKey());
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>The serial number, big-endian as it is printed.</summary>
		public byte[] SerialNumber
		{
			get
			{
				byte[] serial = Certificate.GetSerialNumber();
				Array.Reverse(serial);
				return serial;
			}
		}

		public DateTime ValidFrom { get { return Certificate.NotBefore.ToUniversalTime(); } }
		public DateTime ValidTo { get { return Certificate.NotAfter.ToUniversalTime(); } }

		public SBTypes.TMessageDigest160 GetHashSHA1()
		{
			using (SHA1 sha = SHA1.Create())
				return new SBTypes.TMessageDigest160(sha.ComputeHash(Certificate.RawData));
		}

		public byte[] CertificateBinary { get { return Certificate.RawData; } }
		public TName SubjectName { get { return TName.From(Certificate.SubjectName); } }
		public TName IssuerName { get { return TName.From(Certificate.IssuerName); } }
		public SBX509Ext.TElCertificateExtensions Extensions { get { return new SBX509Ext.TElCertificateExtensions(Certificate); } }
		public void Dispose() { }
	}

	/// <summary>PFX import shared by the certificate and the storages.</summary>
	internal static class Pfx
	{
		/// <summary>Imports a PFX; returns 0, SB_PKCS12_ERROR_INVALID_PASSWORD or SB_PKCS12_ERROR_INVALID_DATA.</summary>
		internal static int Import(X509Certificate2Collection collection, byte[] data, string password)
		{
			try
			{
				collection.Import(data, password, X509KeyStorageFlags.Exportable);
				return 0;
			}
			catch (CryptographicException)
			{
				try
				{
					Org.BouncyCastle.Asn1.Pkcs.Pfx.GetInstance(Asn1Object.FromByteArray(data));
					return SBPKCS12.__Global.SB_PKCS12_ERROR_INVALID_PASSWORD;
				}
				catch (Exception)
				{
					return SBPKCS12.__Global.SB_PKCS12_ERROR_INVALID_DATA;
				}
			}
		}
	}
}

namespace SBX509Ext
{
	public class TElCustomExtension
	{
		/// <summary>The extension's OID as the body of its DER encoding (SBStrUtils.OIDToStr gives the dotted text).</summary>
		public byte[] OID { get; set; }

		internal static byte[] EncodeOid(string dotted)
		{
			ulong[] arcs = dotted.Split('.').Select(ulong.Parse).ToArray();
			var body = new List<byte>();
			for (int i = 1; i < arcs.Length; i++)
			{
				ulong value = i == 1 ? arcs[0] * 40 + arcs[1] : arcs[i];
				var septets = new Stack<byte>();
				septets.Push((byte)(value & 0x7F));
				while ((value >>= 7) != 0)
					septets.Push((byte)(0x80 | (value & 0x7F)));
				body.AddRange(septets);
			}
			return body.ToArray();
		}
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

	/// <summary>
	/// The certificate's extensions. The typed ones are always present (empty when the certificate lacks
	/// them); every other extension is listed in OtherExtensions.
	/// </summary>
	public class TElCertificateExtensions
	{
		private const string BasicOid = "2.5.29.19", EkuOid = "2.5.29.37", KeyUsageOid = "2.5.29.15", SkiOid = "2.5.29.14", AkiOid = "2.5.29.35";
		private readonly List<TElCustomExtension> _other = new List<TElCustomExtension>();

		internal TElCertificateExtensions(X509Certificate2 certificate)
		{
			BasicConstraints = new TElBasicConstraintsExtension { OID = TElCustomExtension.EncodeOid(BasicOid) };
			ExtendedKeyUsage = new TElExtendedKeyUsageExtension { OID = TElCustomExtension.EncodeOid(EkuOid) };
			KeyUsage = new TElKeyUsageExtension { OID = TElCustomExtension.EncodeOid(KeyUsageOid) };
			SubjectKeyIdentifier = new TElSubjectKeyIdentifierExtension { OID = TElCustomExtension.EncodeOid(SkiOid) };
			AuthorityKeyIdentifier = new TElAuthorityKeyIdentifierExtension { OID = TElCustomExtension.EncodeOid(AkiOid) };
			foreach (System.Security.Cryptography.X509Certificates.X509Extension ext in certificate.Extensions)
			{
				switch (ext.Oid.Value)
				{
					case BasicOid:
						BasicConstraints.CA = new X509BasicConstraintsExtension(ext, ext.Critical).CertificateAuthority;
						break;
					case EkuOid:
						var usages = new X509EnhancedKeyUsageExtension(ext, ext.Critical).EnhancedKeyUsages.Cast<Oid>().Select(o => o.Value).ToList();
						ExtendedKeyUsage.ClientAuthentication = usages.Contains("1.3.6.1.5.5.7.3.2");
						ExtendedKeyUsage.TimeStamping = usages.Contains("1.3.6.1.5.5.7.3.8");
						break;
					case KeyUsageOid:
						KeyUsage.DigitalSignature = (new X509KeyUsageExtension(ext, ext.Critical).KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0;
						break;
					case SkiOid:
						SubjectKeyIdentifier.KeyIdentifier = Asn1OctetString.GetInstance(Asn1Object.FromByteArray(ext.RawData)).GetOctets();
						break;
					case AkiOid:
						var aki = Org.BouncyCastle.Asn1.X509.AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(ext.RawData));
						AuthorityKeyIdentifier.KeyIdentifier = aki.GetKeyIdentifier();
						AuthorityKeyIdentifier.AuthorityCertSerial = aki.AuthorityCertSerialNumber == null ? null : aki.AuthorityCertSerialNumber.ToByteArray();
						break;
					default:
						_other.Add(new TElCustomExtension { OID = TElCustomExtension.EncodeOid(ext.Oid.Value) });
						break;
				}
			}
		}

		public TElBasicConstraintsExtension BasicConstraints { get; private set; }
		public TElExtendedKeyUsageExtension ExtendedKeyUsage { get; private set; }
		public TElKeyUsageExtension KeyUsage { get; private set; }
		public TElSubjectKeyIdentifierExtension SubjectKeyIdentifier { get; private set; }
		public TElAuthorityKeyIdentifierExtension AuthorityKeyIdentifier { get; private set; }
		public int OtherCount { get { return _other.Count; } }
		public TElCustomExtension get_OtherExtensions(int index) { return _other[index]; }
	}
}

namespace SBRDN
{
	/// <summary>A distinguished name as a list of attribute type/value pairs.</summary>
	public class TElRelativeDistinguishedName
	{
		internal System.Security.Cryptography.X509Certificates.X500DistinguishedName Name { get; set; }

		public void Assign(TElRelativeDistinguishedName source)
		{
			Name = source == null || source.Name == null ? null : new X500DistinguishedName(source.Name.RawData);
		}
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
