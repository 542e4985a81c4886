// Stand-in for the external sealing service that ProIDQseal posts to, which cannot be had here: a loopback
// service that checks the credentials, signs the posted hash with its own key and returns it with its certificate.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace LordaRen.Services
{
	/// <summary>
	/// The sealing service ProIDQseal posts to: JSON Hash, HashAlgorithm and Padding in; the Signature over that
	/// hash with its key and its Certificate out, both base64. It checks the credentials it was given.
	/// </summary>
	public sealed class SealingService : LoopbackServer
	{
		public SealingService(int port, string userName, string password, X509Certificate2 certificate = null)
			: base(port, userName, password)
		{
			Certificate = certificate ?? MakeCertificate("CN=Loopback Sealing Service, L=Loopback, E=seal@loopback.invalid", false);
			Start();
		}

		public X509Certificate2 Certificate { get; }

		protected override (string ContentType, byte[] Body) Handle(byte[] request)
		{
			using JsonDocument json = JsonDocument.Parse(request);
			JsonElement root = json.RootElement;
			byte[] hash = Convert.FromBase64String(root.GetProperty("Hash").GetString());
			var algorithm = new HashAlgorithmName(root.GetProperty("HashAlgorithm").GetString().ToUpperInvariant());
			RSASignaturePadding padding = root.GetProperty("Padding").GetString() switch
			{
				"Pkcs1" => RSASignaturePadding.Pkcs1,
				"Pss" => RSASignaturePadding.Pss,
				string other => throw new ArgumentException("Unknown padding " + other),
			};
			using RSA key = Certificate.GetRSAPrivateKey();
			byte[] signature = key.SignHash(hash, algorithm, padding);
			return ("application/json", JsonSerializer.SerializeToUtf8Bytes(new { Signature = Convert.ToBase64String(signature), Certificate = Convert.ToBase64String(Certificate.RawData) }));
		}
	}
}
