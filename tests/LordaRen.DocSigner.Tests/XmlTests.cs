using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>XML and XAdES signatures through XmlSignature.</summary>
	public class XmlTests
	{
		/// <summary>
		/// One certificate is made per class load and shared by all tests here.
		/// </summary>
		private static readonly X509Certificate2 Cert = TestCertificates.Make("CN=Xml Signer, O=Test Org");
		/// <summary>
		/// The comment, the whitespace and one item without an id test how signing handles each of
		/// them.
		/// </summary>
		private static readonly byte[] Doc = Encoding.UTF8.GetBytes(
			"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<order xmlns=\"urn:test\">\n  <item id=\"a\">Apple</item>\n  <!-- note -->\n  <item>Pear</item>\n</order>");

		private static T Parameter<T>(Action<T> set = null) where T : XmlSignatureParameter, new()
		{
			var parameter = new T { InputBytes = Doc, UserCertificate = new SignatureCertificate { X509Certificate = Cert } };
			set?.Invoke(parameter);
			return parameter;
		}

		private static IXmlSignatureInfo Validate(byte[] signed, byte[] detached = null)
		{
			var parameter = new XmlValidateParameter { InputBytes = signed };
			if (detached != null)
				parameter.InputDetachedBytes = detached;
			return (IXmlSignatureInfo)new XmlSignature().Validate(parameter);
		}

		private static XmlDocument Load(byte[] bytes)
		{
			// Whitespace is kept so that OuterXml comparisons see the exact text.
			var doc = new XmlDocument { PreserveWhitespace = true };
			// A byte-order mark decoded as U+FEFF is dropped before parsing.
			doc.LoadXml(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
			return doc;
		}

		[Fact]
		public void Enveloped_SignThenValidate_IsValidWithOneSignerAndItsCertificate()
		{
			byte[] signed = new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>());

			IXmlSignatureInfo info = Validate(signed);
			// On failure the message lists every result code.
			Assert.False(info.ValidationResult.HasError, string.Join("; ", info.ValidationResult.Select(r => r.ResultCode)));
			Assert.Contains(info.ValidationResult, r => r.ResultCode == "XmlSignatureOk");
			Assert.True(info.IsReferencesValid);
			Assert.True(info.IsValidated);
			Assert.Equal(Cert.Thumbprint, Assert.Single(info.Signers).X509Certificate.Thumbprint);
		}

		[Fact]
		public void XadesBes_ReportsVersion141AndFormBes()
		{
			byte[] signed = new XmlSignature().SignBytes(Parameter<XAdESSignatureParameter>());

			IXmlSignatureInfo info = Validate(signed);
			Assert.False(info.ValidationResult.HasError);
			var signer = Assert.IsAssignableFrom<IXadesSignatureSigner>(Assert.Single(info.Signers));
			Assert.Equal("1.4.1", signer.XadesVersion);
			Assert.Equal(XadesType.XAdES_BES, signer.XadesType);
			Assert.InRange(signer.SigningTime, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1));
			Assert.Contains("<xades:SignedProperties", Encoding.UTF8.GetString(signed));
		}

		[Fact]
		public void Detached_SignedXPath_ValidatesAgainstDetachedDocument()
		{
			byte[] signed = new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>(p =>
			{
				p.SignatureType = XmlSignatureType.Detached;
				// The document uses a default namespace, so local-name() is needed; //item would
				// match nothing.
				p.AddXPath("//*[local-name()='item']");
			}));

			// A detached signature is output on its own, with Signature as its root.
			Assert.Equal("Signature", Load(signed).DocumentElement.LocalName);
			IXmlSignatureInfo info = Validate(signed, Doc);
			Assert.False(info.ValidationResult.HasError);
			Assert.True(info.IsReferencesValid);
			// The reference is reported under the XPath it was signed with.
			Assert.Equal("//*[local-name()='item']", Assert.Single(((IXmlSignatureSigner)Assert.Single(info.Signers)).References).Key);
		}

		[Fact]
		public void RemoveSignatures_LeavesOriginalDocument()
		{
			var signature = new XmlSignature();
			byte[] signed = signature.SignBytes(Parameter<XmlSignatureParameter>(p =>
			{
				p.SignatureCanonicalization = XmlSignatureCanonicalization.None;
				// The second item has no id, so signing adds an Id="id-…" attribute, which the
				// next assertion checks. Removal must strip that attribute too, or the comparison
				// with the original fails.
				p.AddXPath("//*[local-name()='item'][2]");
			}));
			Assert.Contains("Id=\"id-", Encoding.UTF8.GetString(signed));

			byte[] removed = signature.RemoveSignaturesBytes(new XmlSignatureParameter { InputBytes = signed });
			Assert.Equal(Load(Doc).DocumentElement.OuterXml, Load(removed).DocumentElement.OuterXml);
			// A signature that cannot be read is an error, not an empty result.
			byte[] broken = Encoding.UTF8.GetBytes("<order><Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"/></order>");
			Assert.Throws<XmlException>(() => signature.RemoveSignaturesBytes(new XmlSignatureParameter { InputBytes = broken }));
		}

		[Fact]
		public void MergeDetachedSignatures_HoldsBoth()
		{
			var signature = new XmlSignature();
			// The first signature is plain with no XPath; the second is XAdES over the root.
			byte[] first = signature.SignBytes(Parameter<XmlSignatureParameter>(p => p.SignatureType = XmlSignatureType.Detached));
			byte[] second = signature.SignBytes(Parameter<XAdESSignatureParameter>(p =>
			{
				p.SignatureType = XmlSignatureType.Detached;
				p.AddXPath("/*");
			}));

			byte[] merged = signature.MergeDetachedSignaturesBytes(first, second);
			XmlElement root = Load(merged).DocumentElement;
			Assert.Equal("Signatures", root.Name);
			Assert.Equal(2, root.ChildNodes.OfType<XmlElement>().Count(e => e.LocalName == "Signature"));
			IXmlSignatureInfo info = Validate(merged, Doc);
			Assert.Equal(2, info.Signers.Count());
			Assert.False(info.ValidationResult.HasError);
			// The XmlDocument overload must give an equally valid merge.
			XmlDocument mergedXml = signature.MergeDetachedSignaturesXml(Load(first), Load(second));
			Assert.False(Validate(Encoding.UTF8.GetBytes(mergedXml.OuterXml), Doc).ValidationResult.HasError);
			// Input without a signature is refused.
			Assert.Throws<XmlException>(() => signature.MergeDetachedSignaturesBytes(first, Doc));
		}

		[Fact]
		public void AddTimeStamp_WithTimeStampServer_TurnsBesIntoT()
		{
			using var tsa = new LordaRen.Services.TimeStampServer(LordaRen.Services.LoopbackServer.FreePort());
			var signature = new XmlSignature();
			byte[] bes = signature.SignBytes(Parameter<XAdESSignatureParameter>());

			// Adding a time-stamp afterwards turns BES into T.
			byte[] stamped = signature.AddTimeStampBytes(new XmlValidateParameter { InputBytes = bes, TimeStampServerUri = tsa.Url });
			IXmlSignatureInfo info = Validate(stamped);
			Assert.False(info.ValidationResult.HasError);
			Assert.Equal(XadesType.XAdES_T, ((IXadesSignatureSigner)Assert.Single(info.Signers)).XadesType);

			// Signing XAdES-T asks the server at once.
			byte[] t = signature.SignBytes(Parameter<XAdESSignatureParameter>(p => { p.XadesType = XadesType.XAdES_T; p.TimeStampServerUri = tsa.Url; }));
			Assert.Equal(XadesType.XAdES_T, ((IXadesSignatureSigner)Assert.Single(Validate(t).Signers)).XadesType);
		}

		[Fact]
		public void ChangedSignedElement_ReportsReferenceError()
		{
			byte[] signed = new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>(p => p.AddXPath("//*[local-name()='item']")));
			// Only signed content changes and SignedInfo stays intact, so the signature value
			// still checks out.
			byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace(">Apple<", ">Lemon<"));

			IXmlSignatureInfo info = Validate(changed);
			Assert.Contains(info.ValidationResult, r => r.ResultCode == "XmlSignatureOk");
			// Exactly one reference error is reported.
			Assert.Single(info.ValidationResult, r => r.ResultCode == "XmlReferenceError");
			Assert.False(info.IsReferencesValid);
		}

		[Fact]
		public void XPathMatchingNothing_ThrowsXPathException()
		{
			// An XPath matching nothing fails while signing, not later during validation.
			Assert.Throws<XPathException>(() => new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>(p => p.AddXPath("//missing"))));
		}

		[Fact]
		public void XadesUsageOnPlainParameter_FailsWithWrongXadesUsage()
		{
			var error = Assert.Throws<SignatureValidationException>(() =>
				new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>(p => p.SignatureUsage = XmlSignatureUsage.XAdES)));
			// XAdES usage on a plain parameter is reported through a result code, not a plain
			// exception.
			Assert.Contains(error.Result, r => r.ResultCode == "WrongXadesUsage");
		}

		[Fact]
		public void Enveloping_OutputHoldsContentInsideSignature()
		{
			byte[] signed = new XmlSignature().SignBytes(Parameter<XmlSignatureParameter>(p => p.SignatureType = XmlSignatureType.Enveloping));

			XmlElement root = Load(signed).DocumentElement;
			Assert.Equal("Signature", root.LocalName);
			// The Object element holds exactly one element, the original root.
			XmlElement content = root.ChildNodes.OfType<XmlElement>().Single(e => e.LocalName == "Object").ChildNodes.OfType<XmlElement>().Single();
			Assert.Equal("order", content.LocalName);
			Assert.Contains("Apple", content.InnerText);
			Assert.True(Validate(signed).IsReferencesValid);
		}
	}
}
