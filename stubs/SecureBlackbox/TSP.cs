// Stand-in for the SecureBlackbox HTTP and time-stamp client units (SBHTTPSClient, SBHTTPTSPClient) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; requests are
// RFC 3161 time-stamp requests (built and checked with BouncyCastle's TSP classes) sent with HttpClient.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Tsp;
using SBX509;

namespace SBHTTPSClient
{
	public delegate void TSBCertificateValidateEvent(object Sender, TElX509Certificate X509Certificate, ref bool Validate);

	public class TElHTTPRequestParams
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class TElHTTPSClient
	{
		public event TSBCertificateValidateEvent OnCertificateValidate;
		public TElHTTPRequestParams RequestParameters { get; set; }
		public SBCustomCertStorage.TElCustomCertStorage ClientCertStorage { get; set; }

		/// <summary>
		/// An HttpClient with the client certificates, the https server check handed to OnCertificateValidate
		/// (which starts from the platform's verdict) and basic authentication from RequestParameters.
		/// </summary>
		internal HttpClient CreateClient()
		{
			var handler = new HttpClientHandler();
			if (ClientCertStorage != null && ClientCertStorage.Items.Count > 0)
			{
				handler.ClientCertificateOptions = ClientCertificateOption.Manual;
				foreach (TElX509Certificate certificate in ClientCertStorage.Items)
					handler.ClientCertificates.Add(certificate.Certificate);
			}
			if (OnCertificateValidate != null)
				handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
				{
					bool validate = errors == SslPolicyErrors.None;
					OnCertificateValidate(this, new TElX509Certificate { Certificate = new X509Certificate2(certificate) }, ref validate);
					return validate;
				};
			var client = new HttpClient(handler);
			if (!string.IsNullOrEmpty(RequestParameters?.Username))
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
					Convert.ToBase64String(Encoding.UTF8.GetBytes(RequestParameters.Username + ":" + RequestParameters.Password)));
			return client;
		}
	}
}

namespace SBHTTPTSPClient
{
	public class TElHTTPTSPClient
	{
		public SBHTTPSClient.TElHTTPSClient HTTPClient { get; set; }
		public string URL { get; set; }
		public bool IncludeCertificates { get; set; }
		public int HashAlgorithm { get; set; }

		/// <summary>
		/// Hashes data with HashAlgorithm, sends an RFC 3161 request to URL and returns the DER-encoded
		/// time-stamp token (a CMS ContentInfo); throws when the server fails or refuses.
		/// </summary>
		internal byte[] Timestamp(byte[] data)
		{
			byte[] nonce = new byte[8];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(nonce);
			HashAlgorithmName name = SBUtils.HashCodes.ToName(HashAlgorithm);
			byte[] hash;
			using (IncrementalHash digest = IncrementalHash.CreateHash(name))
			{
				digest.AppendData(data);
				hash = digest.GetHashAndReset();
			}
			var generator = new TimeStampRequestGenerator();
			generator.SetCertReq(IncludeCertificates);
			TimeStampRequest request = generator.Generate(CryptoConfig.MapNameToOID(name.Name), hash, new Org.BouncyCastle.Math.BigInteger(1, nonce));
			using (HttpClient client = (HTTPClient ?? new SBHTTPSClient.TElHTTPSClient()).CreateClient())
			{
				var content = new ByteArrayContent(request.GetEncoded());
				content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
				using (HttpResponseMessage response = client.PostAsync(URL, content).GetAwaiter().GetResult())
				{
					response.EnsureSuccessStatusCode();
					var reply = new TimeStampResponse(response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
					reply.Validate(request);
					if (reply.TimeStampToken == null)
						throw new CryptographicException("The time-stamp server refused the request: " + reply.GetStatusString());
					return reply.TimeStampToken.GetEncoded();
				}
			}
		}
	}
}
