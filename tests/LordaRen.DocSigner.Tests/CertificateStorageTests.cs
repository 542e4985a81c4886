using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>File and Windows storages, certificate details, chains; the factory and parameter validation.</summary>
	public class CertificateStorageTests
	{
		private static readonly X509Certificate2 Root = TestCertificates.Make("CN=Test Root, O=Test Org", null, true);
		private static readonly X509Certificate2 Child = TestCertificates.Make("CN=Test Child, O=Test Org", Root, false, true);

		private static byte[] Pfx(string password, params X509Certificate2[] certs)
		{
			return new X509Certificate2Collection(certs).Export(X509ContentType.Pkcs12, password);
		}

		private static string Ski(X509Certificate2 cert)
		{
			return cert.Extensions.OfType<X509SubjectKeyIdentifierExtension>().Single().SubjectKeyIdentifier;
		}

		[Fact]
		public void FileStorage_Pfx_ListsCertificateWithKeyAndFindsIt()
		{
			using var storage = new SignatureFileStorage(Pfx("pw", Child, new X509Certificate2(Root.RawData)), "pw");
			Assert.Null(storage.Initialize());

			var child = storage.GetCertificates().Single(c => c.HasPrivateKey);
			Assert.Equal(Child.Thumbprint, child.CertificateHash);
			Assert.Equal(2, storage.GetCertificates().Count());
			Assert.Equal(Child.SerialNumber, child.SerialNumber);
			Assert.Equal(Child.Thumbprint, storage.FindCertificateBySerialNumber(child.SerialNumber).CertificateHash);
			Assert.Equal(Root.Thumbprint, storage.FindCertificateByKeyIdentifier(Ski(Root)).CertificateHash);
			Assert.Equal(Root.Thumbprint, storage.FindCertificateBySHA1Hash(Root.Thumbprint).CertificateHash);
			Assert.Null(storage.FindCertificateBySerialNumber("0102"));
		}

		[Fact]
		public void FileStorage_WrongPasswordOrBadData_ReturnsErrorString()
		{
			Assert.Equal("SB_PKCS12_ERROR_INVALID_PASSWORD", new SignatureFileStorage(Pfx("pw", Child), "other").Initialize());
			Assert.Equal("SB_PKCS12_ERROR_INVALID_DATA", new SignatureFileStorage(Encoding.ASCII.GetBytes("no pfx"), "pw").Initialize());
			var pem = Encoding.ASCII.GetBytes(Child.ExportCertificatePem() + "\n" + Child.GetRSAPrivateKey().ExportEncryptedPkcs8PrivateKeyPem("pw",
				new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1000)));
			Assert.Equal("SB_X509_ERROR_INVALID_PASSWORD", new SignatureFileStorage(pem, "other", StorageFileType.PEM).Initialize());
			Assert.Equal("SB_JKS_ERROR_LOAD_FAILED", new SignatureFileStorage(Pfx("pw", Child), "pw", StorageFileType.JKS).Initialize());
		}

		[Fact]
		public void FileStorage_LoadsPemDerPkcs7AndJks()
		{
			string keyPem = Child.GetRSAPrivateKey().ExportEncryptedPkcs8PrivateKeyPem("pw", new PbeParameters(PbeEncryptionAlgorithm.Aes128Cbc, HashAlgorithmName.SHA256, 1000));
			var pem = new SignatureFileStorage(Encoding.ASCII.GetBytes(Child.ExportCertificatePem() + "\n" + keyPem), "pw", StorageFileType.PEM);
			Assert.Null(pem.Initialize());
			Assert.True(pem.GetCertificates().Single().HasPrivateKey);

			var der = new SignatureFileStorage(Root.RawData, null, StorageFileType.DER);
			Assert.Null(der.Initialize());
			Assert.False(der.GetCertificates().Single().HasPrivateKey);

			var p7 = new SignatureFileStorage(new X509Certificate2Collection(new[] { Root, Child }).Export(X509ContentType.Pkcs7), null, StorageFileType.PKCS7);
			Assert.Null(p7.Initialize());
			Assert.Equal(2, p7.GetCertificates().Count());

			var jks = new Org.BouncyCastle.Security.JksStore();
			var bcChild = new Org.BouncyCastle.X509.X509Certificate(Child.RawData);
			var bcKey = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(Child.GetRSAPrivateKey().ExportPkcs8PrivateKey());
			jks.SetKeyEntry("child", bcKey, "pw".ToCharArray(), new[] { bcChild, new Org.BouncyCastle.X509.X509Certificate(Root.RawData) });
			using var ms = new MemoryStream();
			jks.Save(ms, "pw".ToCharArray());
			var js = new SignatureFileStorage(ms.ToArray(), "pw", StorageFileType.JKS);
			Assert.Null(js.Initialize());
			Assert.Equal(Child.SerialNumber, js.GetCertificates().Single(c => c.HasPrivateKey).SerialNumber);
			Assert.Single(js.GetChains());
		}

		[Fact]
		public void WindowsStorage_FindsCertificateAddedToCurrentUserMy()
		{
			X509Certificate2 cert = TestCertificates.Make("CN=Store Test, O=Test Org");
			using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
			{
				my.Open(OpenFlags.ReadWrite);
				my.Add(cert);
			}
			try
			{
				using var storage = new BrirerixSignatureWindowsStorage();
				Assert.Null(storage.Initialize());
				var found = storage.FindCertificateBySHA1Hash(cert.Thumbprint);
				Assert.NotNull(found);
				Assert.True(found.HasPrivateKey);
			}
			finally
			{
				using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				my.Open(OpenFlags.ReadWrite);
				my.Remove(cert);
			}
		}

		[Fact]
		public void GetChains_RootAndChild_GiveOneCompleteChain()
		{
			var storage = new SignatureStorage();
			storage.AddCertificate(new SignatureCertificate { X509Certificate = Root });
			storage.AddCertificate(new SignatureCertificate { X509Certificate = Child });
			var chain = storage.GetChains().Single();
			Assert.True(chain.IsComplete);
			Assert.Equal(Child.Thumbprint, chain.EndCertificate.CertificateHash);
			Assert.Equal(Root.Thumbprint, chain.RootCertificate.CertificateHash);
			Assert.Equal(Root.Thumbprint, chain.Parent(chain.EndCertificate).CertificateHash);

			var alone = new SignatureStorage();
			alone.AddCertificate(new SignatureCertificate { X509Certificate = Child });
			Assert.False(alone.GetChains().Single().IsComplete);
			// A certificate not in the chain has no parent there.
			Assert.Null(alone.GetChains().Single().Parent(new SignatureCertificate { X509Certificate = Root }));
		}

		[Fact]
		public void SignatureCertificate_Details()
		{
			var child = new SignatureCertificate { X509Certificate = Child };
			var root = new SignatureCertificate { X509Certificate = Root };
			Assert.Equal("Test Child", child.OwnerName);
			Assert.Equal("Test Root", child.IssuerName);
			Assert.True(child.IsQualified);
			Assert.False(root.IsQualified);
			Assert.Equal(root.KeyIdentifier, child.CAKeyIdentifier);
			Assert.Equal(Ski(Root), root.KeyIdentifier);
			Assert.Equal(Root.SerialNumber, child.CASerialNumber);
			Assert.Single(child.GetStorage().GetCertificates());
		}

		[Fact]
		public void Parameters_Validate_ReportErrors()
		{
			var sign = new SignatureParameter().Validate();
			Assert.Contains(sign, e => e.ResultCode == "InputDataIsNull");
			Assert.True(sign.HasError);

			var xades = new XAdESSignatureParameter { SignatureUsage = XmlSignatureUsage.XAdES };
			Assert.DoesNotContain(xades.Validate(), e => e.ResultCode == "WrongXadesUsage");
			Assert.False(new ValidateParameter { InputBytes = new byte[1] }.Validate().HasError);
			// Clearing a detached path or an input document clears its bytes.
			var cleared = new XmlSignatureParameter { InputBytes = new byte[1], InputDetachedBytes = new byte[1] };
			cleared.InputDetachedPath = null;
			cleared.InputXml = null;
			Assert.Null(cleared.InputDetachedBytes);
			Assert.Contains(cleared.Validate(), e => e.ResultCode == "InputDataIsNull");
		}

		[Fact]
		public void AssemblyManager_CreatesEachTypeByName()
		{
			Assert.IsType<XmlSignature>(SignatureAssemblyManager.NewXmlSignature());
			Assert.IsType<PdfSignature>(SignatureAssemblyManager.NewPdfSignature());
			Assert.IsType<CmsSignature>(SignatureAssemblyManager.NewCmsSignature());
			Assert.IsType<CmsSignatureParameter>(SignatureAssemblyManager.NewCmsSignatureParameter());
			Assert.IsType<CmsValidateParameter>(SignatureAssemblyManager.NewCmsValidateParameter());
			Assert.IsType<PdfSignatureParameter>(SignatureAssemblyManager.NewPdfSignatureParameter());
			Assert.IsType<PdfValidateParameter>(SignatureAssemblyManager.NewPdfValidateParameter());
			Assert.IsType<XmlSignatureParameter>(SignatureAssemblyManager.NewXmlSignatureParameter());
			Assert.IsType<XmlValidateParameter>(SignatureAssemblyManager.NewXmlValidateParameter());
			Assert.IsType<SignatureFileStorage>(SignatureAssemblyManager.NewSignatureFileStorage());
			Assert.IsType<SignatureTokenStorage>(SignatureAssemblyManager.NewSignatureTokenStorage());
			Assert.IsType<SignatureWindowsStorage>(SignatureAssemblyManager.NewSignatureWindowsStorage());
			Assert.IsType<SignatureValidationResult>(SignatureAssemblyManager.NewSignatureValidationResult());
			Assert.IsType<XAdESSignatureParameter>(SignatureAssemblyManager.NewXAdESSignatureParameter());
			// The library file is taken from the application folder, not from the current directory.
			var fileName = typeof(SignatureAssemblyManager).GetMethod("GetFullAssemblyFileName", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.Equal(Path.Combine(AppContext.BaseDirectory, "LordaRen.DocSigner.dll"), fileName.Invoke(null, new object[] { "LordaRen.DocSigner" }));
		}
	}
}
