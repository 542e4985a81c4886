using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LordaRen.DocSigner;
using LordaRen.Services;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>PDF signatures: local, PAdES with time-stamp, external sealing; validation.</summary>
	public class PdfTests
	{
		private const string TimeStampOid = "1.2.840.113549.1.9.16.2.14";

		/// <summary>
		/// Builds an unsigned two-page PDF with PDFsharp, so every signing test starts from a file
		/// with no existing signature fields.
		/// </summary>
		private static byte[] NewPdf()
		{
			var document = new PdfDocument();
			document.AddPage();
			document.AddPage();
			using (var stream = new MemoryStream())
			{
				document.Save(stream);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// The author name has a non-ASCII letter, so the assertions on AuthorName also cover text
		/// encoding in the signature dictionary.
		/// </summary>
		private static PdfSignatureParameter Parameter(byte[] pdf, X509Certificate2 certificate, string reason = "Approved")
		{
			return new PdfSignatureParameter { InputBytes = pdf, UserCertificate = new SignatureCertificate { X509Certificate = certificate }, Reason = reason, Author = "Jan Novák" };
		}

		/// <summary>
		/// Every signer must be a PdfSignatureSigner; any other signer type makes the cast throw
		/// InvalidCastException.
		/// </summary>
		private static List<PdfSignatureSigner> Validate(byte[] pdf)
		{
			return new PdfSignature().Validate(new PdfValidateParameter { InputBytes = pdf }).Signers.Cast<PdfSignatureSigner>().ToList();
		}

		/// <summary>PAdES through the time-stamp server with its user name and the given password.</summary>
		private static PdfSignatureParameter PadesParameter(TimeStampServer tsa, string password)
		{
			var parameter = Parameter(NewPdf(), TestCertificates.Make("CN=PAdES Signer"));
			parameter.SignatureType = PdfSignatureType.PAdES;
			parameter.TimeStampServerUri = tsa.Url;
			parameter.TimeStampAuthType = TimeStampAuthType.Password;
			parameter.TimeStampUserName = "tsa-user";
			parameter.TimeStampUserPassword = password;
			return parameter;
		}

		/// <summary>External signing through the sealing service with its user name and the given password.</summary>
		private static PdfSignatureParameter SealParameter(SealingService seal, string password)
		{
			var parameter = Parameter(NewPdf(), TestCertificates.Make("CN=Unused Local"));
			parameter.ExternalSignature = true;
			parameter.ExternalSignerUri = seal.Url;
			parameter.ExtSigUserName = "sealer";
			parameter.ExtSigPassword = password;
			return parameter;
		}

		/// <summary>The index-th signature's CMS over its byte range, read straight from the file.</summary>
		private static SignedCms ReadSignature(byte[] pdf, int index)
		{
			// Latin1 turns each byte into exactly one char, so binary parts of the file can never
			// break the regex match.
			Match match = Regex.Matches(Encoding.Latin1.GetString(pdf), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]")[index];
			long[] r = Enumerable.Range(1, 4).Select(i => long.Parse(match.Groups[i].Value)).ToArray();
			// Assumes the first range starts at 0. For example, [0 1000 9000 500] signs bytes
			// 0..999 and 9000..9499.
			byte[] signed = pdf.Take((int)r[1]).Concat(pdf.Skip((int)r[2]).Take((int)r[3])).ToArray();
			// The hex sits between the two ranges inside '<' and '>', hence +1 and -2. With the
			// example above, 7998 hex digits are read from offset 1001, giving 3999 bytes.
			byte[] der = Convert.FromHexString(Encoding.ASCII.GetString(pdf, (int)r[1] + 1, (int)(r[2] - r[1]) - 2));
			// /Contents is padded after the DER value, so only the encoded length is decoded. The
			// trailing padding would make Decode fail.
			AsnDecoder.ReadEncodedValue(der, AsnEncodingRules.BER, out _, out _, out int length);
			var cms = new SignedCms(new ContentInfo(signed), true);
			cms.Decode(der.AsSpan(0, length));
			return cms;
		}

		/// <summary>The index-th signature field's value dictionary, as a PDF reader (PDFsharp) sees it.</summary>
		private static PdfDictionary SignatureValue(byte[] pdf, int index)
		{
			// Import mode opens the file read-only for object access. The signature is read
			// through a second parser, independent of the signer's own reader.
			PdfDocument document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
			PdfArray fields = document.Internals.Catalog.Elements.GetDictionary("/AcroForm").Elements.GetArray("/Fields");
			return ((PdfDictionary)fields.Elements.GetObject(index)).Elements.GetDictionary("/V");
		}

		[Fact]
		public void LocalSign_ThenValidate_GivesOneSignerWithReasonAndAuthor()
		{
			X509Certificate2 certificate = TestCertificates.Make("CN=Local Signer");
			// GetTempFileName creates both files empty. The finally block deletes them even when
			// an assertion fails.
			string input = Path.GetTempFileName(), output = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(input, NewPdf());
				// No input bytes are given, so the file path is the only input; this covers the
				// path-based Sign overload.
				var parameter = Parameter(null, certificate);
				parameter.InputPath = input;
				parameter.OutputPath = output;
				new PdfSignature().Sign(parameter);

				PdfSignatureSigner signer = Assert.Single(Validate(File.ReadAllBytes(output)));
				Assert.Equal("Approved", signer.Reason);
				Assert.Equal("Jan Novák", signer.AuthorName);
				Assert.Equal(certificate.SerialNumber, signer.SerialNumber);
				// The window allows five minutes of clock skew backwards and one minute forwards.
				Assert.InRange(signer.SigningTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));

				// A change to the signed bytes (here the header's comment line) makes the signature invalid.
				byte[] signed = File.ReadAllBytes(output);
				Assert.Equal(SignatureValidationState.Ok, new PdfSignature().Validate(new PdfValidateParameter { InputBytes = signed }).ValidationState);
				// Offset 10 lies in the first byte range, which always starts at 0, so the flipped
				// bit is always covered by the signature.
				signed[10] ^= 1;
				ISignatureInfo tampered = new PdfSignature().Validate(new PdfValidateParameter { InputBytes = signed });
				Assert.Equal(SignatureValidationState.Error, tampered.ValidationState);
				// The single validation result points to the very same signer object that Signers
				// returns, not to a copy.
				Assert.Same(Assert.Single(tampered.Signers), Assert.Single(tampered.ValidationResult).Signer);
			}
			finally
			{
				File.Delete(input);
				File.Delete(output);
			}
		}

		[Fact]
		public void PadesWithTimeStampServer_SignatureCarriesTimeStamp()
		{
			using (var tsa = new TimeStampServer(0, "tsa-user", "tsa-secret"))
			{
				var parameter = PadesParameter(tsa, "tsa-secret");
				byte[] signed = new PdfSignature().SignBytes(parameter);

				Assert.Equal("Approved", Assert.Single(Validate(signed)).Reason);
				// PAdES must use the CAdES detached sub-filter rather than a PKCS#7 one.
				Assert.Equal("/ETSI.CAdES.detached", SignatureValue(signed, 0).Elements.GetName("/SubFilter"));
				SignerInfo info = ReadSignature(signed, 0).SignerInfos[0];
				Assert.Contains(info.SignedAttributes.Cast<CryptographicAttributeObject>(), a => a.Oid.Value == "1.2.840.113549.1.9.16.2.47");
				// The time-stamp is an unsigned attribute, because it is added after the signer's
				// signature value exists.
				CryptographicAttributeObject stamp = Assert.Single(info.UnsignedAttributes.Cast<CryptographicAttributeObject>(), a => a.Oid.Value == TimeStampOid);
				Assert.True(Rfc3161TimestampToken.TryDecode(stamp.Values[0].RawData, out Rfc3161TimestampToken token, out _));
				// Checks that the token's imprint matches this signer's signature value, and
				// returns the certificate that signed the token.
				Assert.True(token.VerifySignatureForSignerInfo(info, out X509Certificate2 tsaCertificate));
				Assert.Equal(tsa.Certificate.Thumbprint, tsaCertificate.Thumbprint);
			}
		}

		[Fact]
		public void PadesSigning_FailsWhenTimeStampServerRefuses()
		{
			using (var tsa = new TimeStampServer(0, "tsa-user", "tsa-secret"))
			{
				var parameter = PadesParameter(tsa, "wrong");
				// ThrowsAny also accepts subclasses of HttpRequestException, so the refusal only
				// has to surface as an HTTP failure of some kind.
				Assert.ThrowsAny<HttpRequestException>(() => new PdfSignature().SignBytes(parameter));
			}
		}

		[Fact]
		public void ExternalSigning_ThroughSealingService_SignsWithServiceCertificate()
		{
			using (var seal = new SealingService(0, "sealer", "seal-secret"))
			{
				var parameter = SealParameter(seal, "seal-secret");
				byte[] signed = new PdfSignature().SignBytes(parameter);

				Assert.Equal(seal.Certificate.SerialNumber, Assert.Single(Validate(signed)).SerialNumber);
				SignedCms cms = ReadSignature(signed, 0);
				cms.CheckSignature(true);
				Assert.Equal(seal.Certificate.Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
			}
		}

		[Fact]
		public void ExternalSigning_ServiceRefusingCredentials_SignReportsNoOutput()
		{
			using (var seal = new SealingService(0, "sealer", "seal-secret"))
			{
				var parameter = SealParameter(seal, "wrong");
				// A fresh GUID path, so the file can exist afterwards only if Sign wrote it.
				parameter.OutputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
				// Refused credentials surface from Sign as ArgumentNullException, and no output
				// file is created.
				Assert.Throws<ArgumentNullException>(() => new PdfSignature().Sign(parameter));
				Assert.False(File.Exists(parameter.OutputPath));
			}
		}

		[Fact]
		public async Task ProIDQseal_WithoutWindowsCredentialsOrUserName_ThrowsBeforeAnyRequest()
		{
			// Nothing listens on the port: a request would fail with HttpRequestException instead.
			var seal = new ProIDQseal("http://127.0.0.1:" + LoopbackServer.FreePort() + "/", false, null, "secret", null);
			Exception error = await Assert.ThrowsAsync<Exception>(() => seal.Sig(new byte[32]));
			// The exact message text is pinned.
			Assert.Equal("User name is required!", error.Message);
		}

		[Fact]
		public void TwoSignaturesInTurn_GiveTwoSignersInOrder()
		{
			X509Certificate2 first = TestCertificates.Make("CN=First Signer"), second = TestCertificates.Make("CN=Second Signer");
			byte[] once = new PdfSignature().SignBytes(Parameter(NewPdf(), first, "first"));
			var parameter = Parameter(once, second, "second");
			// The second signature is visible and auto-placed, so adding a widget to an already
			// signed file is covered too.
			parameter.Invisible = false;
			parameter.SignatureWidget = new PdfSignatureWidgetParameter { Visible = true, Print = true, AutoPos = true, BackgroundImage = PdfSignature.WidgetIcon() };
			byte[] twice = new PdfSignature().SignBytes(parameter);

			// Signers are reported in signing order.
			Assert.Equal(new[] { "first", "second" }, Validate(twice).Select(s => s.Reason));
		}

		[Fact]
		public void EmptyAuthorLocationContact_ComeFromCertificate()
		{
			var parameter = Parameter(NewPdf(), TestCertificates.Make("CN=Eva Svobodová, L=Brno, E=eva@example.org"));
			// An empty author falls back to the certificate's CN. Location and contact come from L
			// and E in the same way.
			parameter.Author = "";
			byte[] signed = new PdfSignature().SignBytes(parameter);

			Assert.Equal("Eva Svobodová", Assert.Single(Validate(signed)).AuthorName);
			PdfDictionary value = SignatureValue(signed, 0);
			Assert.Equal("Brno", value.Elements.GetString("/Location"));
			Assert.Equal("eva@example.org", value.Elements.GetString("/ContactInfo"));
		}

		[Fact]
		public void NonPdfParameter_ThrowsArgumentException()
		{
			var parameter = new CmsSignatureParameter { InputBytes = NewPdf(), UserCertificate = new SignatureCertificate { X509Certificate = TestCertificates.Make("CN=Any") } };
			// A CMS parameter is refused even though the input is a valid PDF. The parameter type
			// decides, not the content.
			Assert.Throws<ArgumentException>(() => new PdfSignature().SignBytes(parameter));
		}
	}
}
