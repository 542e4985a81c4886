// Stand-in for the SecureBlackbox CMS units (SBCMS, SBPKCS7Utils, SBTSPCommon) that LordaRen.DocSigner calls.
// SecureBlackbox is a commercial library that no registry serves; the CMS work is handed to SignedCms
// (System.Security.Cryptography.Pkcs); RFC 3161 time-stamp tokens are opened with SignedCms and their TSTInfo is
// read with System.Formats.Asn1 (Rfc3161TimestampToken is not in the netstandard2.0 build of the package).
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using SBX509;

namespace SBPKCS7Utils
{
	public enum TSBPKCS7IssuerType { itIssuerAndSerial, itSubjectKeyIdentifier }
}

namespace SBTSPCommon
{
	public class TElTSPInfo
	{
		internal TElTSPInfo(DateTime time) { Time = time; }

		/// <summary>The token's genTime (UTC).</summary>
		public DateTime Time { get; }
	}
}

namespace SBCMS
{
	public class EElCMSError : Exception
	{
		public EElCMSError(string message) : base(message) { }
		internal EElCMSError(string message, Exception inner) : base(message, inner) { }
	}

	public class TElCMSSignerIdentifier
	{
		internal TElCMSSignerIdentifier(SignerInfo info)
		{
			SubjectIdentifier id = info.SignerIdentifier;
			if (id.Type == SubjectIdentifierType.IssuerAndSerialNumber)
			{
				X509IssuerSerial issuerSerial = (X509IssuerSerial)id.Value;
				IssuerType = SBPKCS7Utils.TSBPKCS7IssuerType.itIssuerAndSerial;
				// The matched certificate keeps the issuer's own encoding; the text form is the fallback.
				Issuer = new SBRDN.TElRelativeDistinguishedName { Name = info.Certificate != null ? info.Certificate.IssuerName : new X500DistinguishedName(issuerSerial.IssuerName) };
				SerialNumber = TElSignedCMSMessage.FromHex(issuerSerial.SerialNumber);
			}
			else if (id.Type == SubjectIdentifierType.SubjectKeyIdentifier)
			{
				IssuerType = SBPKCS7Utils.TSBPKCS7IssuerType.itSubjectKeyIdentifier;
				SubjectKeyIdentifier = TElSignedCMSMessage.FromHex((string)id.Value);
			}
			else
				throw new EElCMSError("Unsupported signer identifier type " + id.Type);
		}

		public SBPKCS7Utils.TSBPKCS7IssuerType IssuerType { get; }
		public SBRDN.TElRelativeDistinguishedName Issuer { get; }
		/// <summary>Big-endian serial number of the signer's certificate.</summary>
		public byte[] SerialNumber { get; }
		public byte[] SubjectKeyIdentifier { get; }
	}

	public class TElCMSTimestamp
	{
		internal TElCMSTimestamp(SBTSPCommon.TElTSPInfo info) { Info = info; }

		public SBTSPCommon.TElTSPInfo Info { get; }
	}

	public class TElCMSContent
	{
		private readonly byte[] _data;

		internal TElCMSContent(byte[] data) { _data = data ?? new byte[0]; }

		public long Size { get { return _data.Length; } }

		/// <summary>Copies up to count bytes from the content at offset into buffer at startIndex; returns the number copied.</summary>
		public int Read(ref byte[] buffer, int startIndex, int count, long offset)
		{
			int n = (int)Math.Max(0, Math.Min(count, _data.Length - offset));
			Array.Copy(_data, offset, buffer, startIndex, n);
			return n;
		}
	}

	public class TElCMSSignature
	{
		/// <summary>id-aa-timeStampToken (RFC 3161 appendix A), an unsigned attribute.</summary>
		private const string TimeStampTokenOid = "1.2.840.113549.1.9.16.2.14";
		private static readonly int[] HashCodeList = { 28929, 28932, 28933, 28934 };

		private readonly TElSignedCMSMessage _message;
		private int _index;
		private List<TElCMSTimestamp> _timestamps;

		/// <summary>A new signature, not yet computed.</summary>
		internal TElCMSSignature(TElSignedCMSMessage message) { _message = message; _index = -1; }

		/// <summary>The signature at index of an opened message.</summary>
		internal TElCMSSignature(TElSignedCMSMessage message, int index)
		{
			_message = message;
			_index = index;
			SignerInfo info = Info;
			// The signature value is made over the digest algorithm's hash, so both codes come from it.
			DigestAlgorithm = FingerprintAlgorithm = ToCode(info.DigestAlgorithm.Value);
			foreach (CryptographicAttributeObject attr in info.SignedAttributes)
				if (attr.Oid.Value == "1.2.840.113549.1.9.5") // signing-time
					SigningTime = new Pkcs9SigningTime(attr.Values[0].RawData).SigningTime;
		}

		/// <summary>Library hash code (SBUtils.HashCodes) of the message digest.</summary>
		public int DigestAlgorithm { get; set; }
		/// <summary>Library hash code of the hash signed with the key; must equal DigestAlgorithm.</summary>
		public int FingerprintAlgorithm { get; set; }
		/// <summary>Written as the signed signing-time attribute (when set); read back in UTC.</summary>
		public DateTime SigningTime { get; set; }

		private SignerInfo Info
		{
			get
			{
				if (_index < 0)
					throw new InvalidOperationException("The signature has not been computed yet.");
				return _message.Cms.SignerInfos[_index];
			}
		}

		/// <summary>Computes the signature with the certificate's private key; chain certificates, when given, are added to the message.</summary>
		public void Sign(TElX509Certificate certificate, SBCustomCertStorage.TElCustomCertStorage chain)
		{
			if (_index >= 0)
				throw new InvalidOperationException("The signature has already been computed.");
			if (certificate == null || certificate.Certificate == null)
				throw new ArgumentNullException(nameof(certificate));
			if (FingerprintAlgorithm != 0 && FingerprintAlgorithm != DigestAlgorithm)
				throw new NotSupportedException("The fingerprint algorithm must be the digest algorithm.");
			CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate.Certificate);
			signer.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID(SBUtils.HashCodes.ToName(DigestAlgorithm).Name));
			signer.IncludeOption = X509IncludeOption.EndCertOnly;
			if (chain != null)
				for (int i = 0; i < chain.Count; i++)
					if (chain.get_Certificates(i).Certificate.Thumbprint != certificate.Certificate.Thumbprint)
						signer.Certificates.Add(chain.get_Certificates(i).Certificate);
			if (SigningTime != default(DateTime))
				signer.SignedAttributes.Add(new Pkcs9SigningTime(SigningTime));
			SignedCms cms = _message.CmsForSigning();
			cms.ComputeSignature(signer, true);
			// ComputeSignature appends the new SignerInfo after the existing ones.
			_index = cms.SignerInfos.Count - 1;
			_message.Changed();
		}

		public TElCMSSignerIdentifier Signer { get { return new TElCMSSignerIdentifier(Info); } }

		public int TimestampCount { get { return Timestamps.Count; } }

		public TElCMSTimestamp get_Timestamps(int index) { return Timestamps[index]; }

		/// <summary>The RFC 3161 tokens in the signer's unsigned attributes that decode as tokens.</summary>
		private List<TElCMSTimestamp> Timestamps
		{
			get
			{
				if (_timestamps != null)
					return _timestamps;
				List<TElCMSTimestamp> list = new List<TElCMSTimestamp>();
				foreach (CryptographicAttributeObject attr in Info.UnsignedAttributes)
				{
					if (attr.Oid.Value != TimeStampTokenOid)
						continue;
					foreach (AsnEncodedData value in attr.Values)
					{
						DateTime? time = TokenTime(value.RawData);
						if (time.HasValue)
							list.Add(new TElCMSTimestamp(new SBTSPCommon.TElTSPInfo(time.Value)));
					}
				}
				return _timestamps = list;
			}
		}

		/// <summary>genTime of an RFC 3161 token (SignedData over TSTInfo), or null when it is not such a token.</summary>
		private static DateTime? TokenTime(byte[] token)
		{
			try
			{
				SignedCms cms = new SignedCms();
				cms.Decode(token);
				if (cms.ContentInfo.ContentType.Value != "1.2.840.113549.1.9.16.1.4") // id-ct-TSTInfo
					return null;
				AsnReader tstInfo = new AsnReader(cms.ContentInfo.Content, AsnEncodingRules.DER).ReadSequence();
				tstInfo.ReadInteger(); // version
				tstInfo.ReadObjectIdentifier(); // policy
				tstInfo.ReadSequence(); // messageImprint
				tstInfo.ReadInteger(); // serialNumber
				return tstInfo.ReadGeneralizedTime().UtcDateTime;
			}
			catch (CryptographicException)
			{
				return null;
			}
			catch (AsnContentException)
			{
				return null;
			}
		}

		internal static int ToCode(string oid)
		{
			foreach (int code in HashCodeList)
				if (CryptoConfig.MapNameToOID(SBUtils.HashCodes.ToName(code).Name) == oid)
					return code;
			return 0;
		}
	}

	public class TElSignedCMSMessage : IDisposable
	{
		private byte[] _content;
		private SignedCms _cms;
		private readonly List<TElCMSSignature> _signatures = new List<TElCMSSignature>();
		private SBCustomCertStorage.TElMemoryCertStorage _certificates;

		/// <summary>For a new message: whether Save leaves the content out of the message.</summary>
		public bool Detached { get; set; }

		internal SignedCms Cms { get { return _cms; } }

		/// <summary>
		/// Reads a CMS SignedData message; detachedStream, when given, holds its content (count bytes at offset).
		/// Input that is not a SignedData message throws EElCMSError. Each signer whose certificate is in the
		/// message is verified against the content, and for the others the signed content digest; a mismatch
		/// (e.g. a detached message without its content) throws CryptographicException.
		/// </summary>
		public void Open(Stream stream, Stream detachedStream, long detachedOffset, long detachedCount)
		{
			MemoryStream ms = new MemoryStream();
			stream.CopyTo(ms);
			SignedCms cms;
			if (detachedStream != null)
			{
				byte[] detached = new byte[detachedCount];
				detachedStream.Position = detachedOffset;
				int read = 0, n;
				while (read < detached.Length && (n = detachedStream.Read(detached, read, detached.Length - read)) > 0)
					read += n;
				cms = new SignedCms(new ContentInfo(detached), true);
			}
			else
				cms = new SignedCms();
			try
			{
				cms.Decode(ms.ToArray());
			}
			catch (CryptographicException ex)
			{
				throw new EElCMSError("Input is not a CMS signed message: " + ex.Message, ex);
			}
			foreach (SignerInfo info in cms.SignerInfos)
				if (info.Certificate != null)
					info.CheckSignature(true);
				else
					CheckMessageDigest(info, cms.ContentInfo.Content);
			_cms = cms;
			_content = cms.ContentInfo.Content;
			Detached = cms.Detached;
			_signatures.Clear();
			for (int i = 0; i < cms.SignerInfos.Count; i++)
				_signatures.Add(new TElCMSSignature(this, i));
			Changed();
		}

		/// <summary>Without the signer's certificate the signature value can't be checked, but its signed messageDigest can.</summary>
		private static void CheckMessageDigest(SignerInfo info, byte[] content)
		{
			foreach (CryptographicAttributeObject attribute in info.SignedAttributes)
				if (attribute.Oid.Value == "1.2.840.113549.1.9.4")
					using (IncrementalHash hash = IncrementalHash.CreateHash(SBUtils.HashCodes.ToName(TElCMSSignature.ToCode(info.DigestAlgorithm.Value))))
					{
						hash.AppendData(content);
						if (!((Pkcs9MessageDigest)attribute.Values[0]).MessageDigest.AsSpan().SequenceEqual(hash.GetHashAndReset()))
							throw new CryptographicException("The content does not match the signed message digest.");
					}
		}

		public void CreateNew(byte[] content, int startIndex, int count)
		{
			_content = new byte[count];
			Array.Copy(content, startIndex, _content, 0, count);
			_cms = null;
			_signatures.Clear();
			Changed();
		}

		/// <summary>Adds a new, not yet computed signature and returns its index.</summary>
		public int AddSignature()
		{
			if (_content == null)
				throw new InvalidOperationException("No message is opened or created.");
			_signatures.Add(new TElCMSSignature(this));
			return _signatures.Count - 1;
		}

		public TElCMSSignature get_Signatures(int index) { return _signatures[index]; }

		public int SignatureCount { get { return _signatures.Count; } }

		/// <summary>Writes the message; signers keep their order (first signer first).</summary>
		public void Save(Stream stream)
		{
			if (_cms == null)
				throw new InvalidOperationException("The message has no computed signature.");
			byte[] encoded = KeepSignerOrder(_cms.Encode(), _cms.SignerInfos);
			stream.Write(encoded, 0, encoded.Length);
		}

		public TElCMSContent Content { get { return new TElCMSContent(_content); } }

		/// <summary>The certificates carried in the message.</summary>
		public SBCustomCertStorage.TElMemoryCertStorage Certificates
		{
			get
			{
				if (_certificates == null)
				{
					_certificates = new SBCustomCertStorage.TElMemoryCertStorage();
					if (_cms != null)
						foreach (X509Certificate2 c in _cms.Certificates)
							_certificates.Items.Add(new TElX509Certificate { Certificate = c });
				}
				return _certificates;
			}
		}

		public void Dispose() { }

		internal SignedCms CmsForSigning()
		{
			if (_cms == null)
				_cms = new SignedCms(new ContentInfo(_content), Detached);
			return _cms;
		}

		internal void Changed() { _certificates = null; }

		internal static byte[] FromHex(string hex)
		{
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
				bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
			return bytes;
		}

		/// <summary>
		/// SignedCms.Encode writes the SignerInfos as a DER-sorted SET OF, which loses the signing order. The
		/// SignerInfos are written back in the collection's order (BER, which SignedCms and other readers accept).
		/// </summary>
		private static byte[] KeepSignerOrder(byte[] encoded, SignerInfoCollection infos)
		{
			AsnReader contentInfo = new AsnReader(encoded, AsnEncodingRules.BER).ReadSequence();
			string contentType = contentInfo.ReadObjectIdentifier();
			AsnReader signedData = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
			AsnWriter writer = new AsnWriter(AsnEncodingRules.BER);
			using (writer.PushSequence())
			{
				writer.WriteObjectIdentifier(contentType);
				using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
				using (writer.PushSequence())
				{
					// version, digestAlgorithms, encapContentInfo, [0] certificates, [1] crls are copied; signerInfos is last.
					List<ReadOnlyMemory<byte>> fields = new List<ReadOnlyMemory<byte>>();
					while (signedData.HasData)
						fields.Add(signedData.ReadEncodedValue());
					for (int f = 0; f < fields.Count - 1; f++)
						writer.WriteEncodedValue(fields[f].Span);
					AsnReader set = new AsnReader(fields[fields.Count - 1], AsnEncodingRules.BER).ReadSetOf();
					List<ReadOnlyMemory<byte>> elements = new List<ReadOnlyMemory<byte>>();
					while (set.HasData)
						elements.Add(set.ReadEncodedValue());
					using (writer.PushSetOf())
					{
						foreach (SignerInfo info in infos)
						{
							int i = elements.FindIndex(e => SignatureOf(e).AsSpan().SequenceEqual(info.GetSignature()));
							writer.WriteEncodedValue(elements[i].Span);
							elements.RemoveAt(i);
						}
					}
				}
			}
			return writer.Encode();
		}

		/// <summary>The signature value of an encoded SignerInfo.</summary>
		private static byte[] SignatureOf(ReadOnlyMemory<byte> signerInfo)
		{
			AsnReader reader = new AsnReader(signerInfo, AsnEncodingRules.BER).ReadSequence();
			reader.ReadEncodedValue(); // version
			reader.ReadEncodedValue(); // sid
			reader.ReadEncodedValue(); // digestAlgorithm
			if (reader.PeekTag().TagClass == TagClass.ContextSpecific)
				reader.ReadEncodedValue(); // [0] signedAttrs
			reader.ReadEncodedValue(); // signatureAlgorithm
			return reader.ReadOctetString();
		}
	}
}
