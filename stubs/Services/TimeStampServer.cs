// Stand-in for an RFC 3161 time-stamp server, which cannot be had here: a loopback service that answers a
// time-stamp request with a token it signs (BouncyCastle) over the request's message imprint with its own certificate.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace LordaRen.Services
{
	/// <summary>
	/// RFC 3161 time-stamp server: answers a time-stamp query with a token over the query's imprint, signed
	/// with its own certificate (BouncyCastle builds the token and refuses what it does not accept).
	/// </summary>
	public sealed class TimeStampServer : LoopbackServer
	{
		private readonly TimeStampResponseGenerator _generator;
		private long _serial;

		public TimeStampServer(int port, string userName = null, string password = null, X509Certificate2 certificate = null)
			: base(port, userName, password)
		{
			Certificate = certificate ?? MakeCertificate("CN=Loopback Time-Stamp Authority", true);
			var tsaCertificate = DotNetUtilities.FromX509Certificate(Certificate);
			using RSA key = Certificate.GetRSAPrivateKey();
			var tokens = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(key).Private, tsaCertificate, TspAlgorithms.Sha256, "2.999.1");
			tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { tsaCertificate }));
			_generator = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
			Start();
		}

		public X509Certificate2 Certificate { get; }

		protected override (string ContentType, byte[] Body) Handle(byte[] request)
		{
			var query = new TimeStampRequest(request);
			lock (_generator)
				return ("application/timestamp-reply", _generator.Generate(query, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow).GetEncoded());
		}
	}
}
