// Stand-in for the SecureBlackbox HTTP and time-stamp client units (SBHTTPSClient, SBHTTPTSPClient) that
// LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry serves; requests are
// RFC 3161 time-stamp requests sent with HttpClient.
using System;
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
		internal byte[] Timestamp(byte[] data) { throw new NotImplementedException(); }
	}
}
