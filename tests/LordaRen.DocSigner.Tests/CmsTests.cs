using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using LordaRen.DocSigner;
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>CMS signatures: sign attached/detached, add a signer, validate.</summary>
	public class CmsTests
	{
		private static readonly byte[] Content = Encoding.UTF8.GetBytes("CMS content to sign");

		private static CmsSignatureParameter SignParameter(X509Certificate2 certificate, byte[] input)
		{
			return new CmsSignatureParameter { InputBytes = input, UserCertificate = new SignatureCertificate { X509Certificate = certificate } };
		}

		private static ICmsSignatureInfo Validate(byte[] message, byte[] detached = null)
		{
			return (ICmsSignatureInfo)new CmsSignature().Validate(new CmsValidateParameter { InputBytes = message, InputDetachedBytes = detached });
		}

		[Fact]
		public void Sign_NewContent_ValidatesWithContentAndSigner()
		{
			X509Certificate2 certificate = TestCertificates.Make("CN=CMS Signer");
			string path = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(path, Content);
				var parameter = SignParameter(certificate, null);
				parameter.InputPath = path;
				// No OutputPath: the signed message replaces the input file.
				new CmsSignature().Sign(parameter);

				ICmsSignatureInfo info = Validate(File.ReadAllBytes(path));
				Assert.Equal(Content, info.Content);
				ISignatureSigner signer = Assert.Single(info.Signers);
				Assert.Equal(certificate.SerialNumber, signer.SerialNumber);
				Assert.InRange(signer.SigningTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void Sign_ExistingMessage_AddsSignerAfterEarlierOnes()
		{
			X509Certificate2 first = TestCertificates.Make("CN=First"), second = TestCertificates.Make("CN=Second");
			byte[] once = new CmsSignature().SignBytes(SignParameter(first, Content));
			byte[] twice = new CmsSignature().SignBytes(SignParameter(second, once));

			ICmsSignatureInfo info = Validate(twice);
			Assert.Equal(Content, info.Content);
			Assert.Equal(new[] { first.SerialNumber, second.SerialNumber }, info.Signers.Select(s => s.SerialNumber));
		}

		[Fact]
		public void Sign_Detached_ValidatesOnlyWithItsContent()
		{
			X509Certificate2 certificate = TestCertificates.Make("CN=Detached");
			var parameter = SignParameter(certificate, Content);
			parameter.IsDetached = true;
			byte[] signature = new CmsSignature().SignBytes(parameter);

			ICmsSignatureInfo info = Validate(signature, Content);
			Assert.Equal(Content, info.Content);
			Assert.Equal(certificate.SerialNumber, Assert.Single(info.Signers).SerialNumber);
			Assert.ThrowsAny<CryptographicException>(() => Validate(signature));
			Assert.ThrowsAny<CryptographicException>(() => Validate(signature, Encoding.UTF8.GetBytes("other content")));
		}

		[Theory]
		[InlineData(HashSignatureAlgorithm.SHA1, "1.3.14.3.2.26")]
		[InlineData(HashSignatureAlgorithm.SHA256, "2.16.840.1.101.3.4.2.1")]
		[InlineData(HashSignatureAlgorithm.SHA386, "2.16.840.1.101.3.4.2.2")]
		[InlineData(HashSignatureAlgorithm.SHA512, "2.16.840.1.101.3.4.2.3")]
		public void Sign_HashAlgorithm_IsTheMessageDigestAlgorithm(HashSignatureAlgorithm algorithm, string oid)
		{
			var parameter = SignParameter(TestCertificates.Make("CN=Hash"), Content);
			parameter.SignatureHashAlgorithm = algorithm;
			var cms = new SignedCms();
			cms.Decode(new CmsSignature().SignBytes(parameter));
			cms.CheckSignature(true);
			Assert.Equal(oid, Assert.Single(cms.SignerInfos.Cast<SignerInfo>()).DigestAlgorithm.Value);
		}

		[Fact]
		public void Validate_SignerCertificateNotInMessage_RefusesChangedContent()
		{
			var cms = new SignedCms(new ContentInfo(Content));
			var signer = new CmsSigner(TestCertificates.Make("CN=No Certificates")) { IncludeOption = X509IncludeOption.None };
			signer.SignedAttributes.Add(new Pkcs9SigningTime());	// with signed attributes, as openssl cms -sign -nocerts makes it
			cms.ComputeSignature(signer);
			byte[] message = cms.Encode();
			byte[] changed = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(message).Replace("to sign", "to sigN"));

			Assert.ThrowsAny<CryptographicException>(() => Validate(changed));
			Assert.Equal(Content, Validate(message).Content);
			byte[] twice = new CmsSignature().SignBytes(SignParameter(TestCertificates.Make("CN=Second"), message));
			Assert.Equal(2, Validate(twice).Signers.Count());
		}

		[Fact]
		public void Validate_InputNotCms_ThrowsArgumentException()
		{
			Assert.Throws<ArgumentException>(() => Validate(Content));
		}

		[Fact]
		public void Sign_WithoutCertificate_FailsWithUserCertificateIsNull()
		{
			var ex = Assert.Throws<SignatureValidationException>(() => new CmsSignature().SignBytes(new CmsSignatureParameter { InputBytes = Content }));
			Assert.Contains(ex.Result, item => item.ResultCode == "UserCertificateIsNull");
		}

		[Fact]
		public void WrongParameterKind_ThrowsArgumentException()
		{
			var signParameter = new PdfSignatureParameter { InputBytes = Content, UserCertificate = new SignatureCertificate { X509Certificate = TestCertificates.Make("CN=Pdf") } };
			Assert.Throws<ArgumentException>(() => new CmsSignature().SignBytes(signParameter));
			Assert.Throws<ArgumentException>(() => new CmsSignature().Validate(new PdfValidateParameter { InputBytes = Content }));
		}
	}
}
