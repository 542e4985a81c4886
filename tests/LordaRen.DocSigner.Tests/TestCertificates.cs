using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>The certificates every test signs with: RSA 2048 with its private key, self-signed or issued by issuer.</summary>
	internal static class TestCertificates
	{
		internal static X509Certificate2 Make(string subject, X509Certificate2 issuer = null, bool ca = false, bool qualified = false)
		{
			using RSA key = RSA.Create(2048);
			var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			var ski = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
			// CA flag as given, no path length limit, marked critical.
			request.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
			request.CertificateExtensions.Add(ski);
			// A self-signed certificate names its own key as authority. An issued one names the
			// issuer's key and its issuer and serial, which is what key-identifier chaining relies
			// on.
			request.CertificateExtensions.Add(issuer == null
				? X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(ski)
				: X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, true));
			if (qualified)	// qcStatements with an empty sequence
				request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.3", new byte[] { 0x30, 0x00 }, false));
			DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1);
			if (issuer == null)
				return request.CreateSelfSigned(from, from.AddYears(1));
			byte[] serial = RandomNumberGenerator.GetBytes(9);
			// A first byte below 0x80 keeps the DER integer positive. Because it is nonzero, all 9
			// bytes stay significant.
			serial[0] = 0x4A;
			// Create throws if the validity runs past the issuer's NotAfter, hence one day
			// earlier. Create returns a certificate without the key; the copy gets it, and the
			// original is disposed.
			using (X509Certificate2 cert = request.Create(issuer, from, issuer.NotAfter.AddDays(-1), serial))
				return cert.CopyWithPrivateKey(key);
		}
	}
}
