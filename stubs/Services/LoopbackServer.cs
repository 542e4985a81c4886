// Stand-in for outside servers the library talks to (see README): the common loopback HTTP listener of the
// time-stamp server and the sealing service; it binds 127.0.0.1 only, at the port the caller chooses.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace LordaRen.Services
{
	/// <summary>
	/// A stand-in for an outside server: HTTP on 127.0.0.1 at the caller's port (0: a free one), each POST body
	/// handed to Handle; with a user name it asks for basic authentication and refuses other credentials (401).
	/// </summary>
	public abstract class LoopbackServer : IDisposable
	{
		private HttpListener _listener;
		private readonly int _port;
		private readonly string _authorization;

		protected LoopbackServer(int port, string userName, string password)
		{
			_port = port;
			if (userName != null)
				_authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
		}

		public string Url { get; private set; }

		/// <summary>A loopback port that is free now.</summary>
		public static int FreePort()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>Called by the derived constructor once it is ready to answer.</summary>
		protected void Start()
		{
			for (int attempt = 1; _listener == null; attempt++)
			{
				Url = "http://127.0.0.1:" + (_port != 0 ? _port : FreePort()) + "/";
				var listener = new HttpListener();
				listener.Prefixes.Add(Url);
				try
				{
					listener.Start();
					_listener = listener;
				}
				catch (HttpListenerException) when (_port == 0 && attempt < 5)
				{
				}
			}
			_ = Task.Run(async () =>
			{
				while (_listener.IsListening)
				{
					HttpListenerContext context;
					try { context = await _listener.GetContextAsync(); }
					catch (Exception) when (!_listener.IsListening) { return; }
					_ = Task.Run(() => Serve(context));
				}
			});
		}

		private void Serve(HttpListenerContext context)
		{
			using HttpListenerResponse response = context.Response;
			response.KeepAlive = false;
			using var body = new MemoryStream();
			context.Request.InputStream.CopyTo(body);
			if (_authorization != null && context.Request.Headers["Authorization"] != _authorization)
			{
				response.StatusCode = 401;
				response.AddHeader("WWW-Authenticate", "Basic realm=\"loopback\"");
				return;
			}
			try
			{
				(string type, byte[] reply) = Handle(body.ToArray());
				response.ContentType = type;
				response.OutputStream.Write(reply);
			}
			catch (Exception e)
			{
				response.StatusCode = 400;
				response.OutputStream.Write(Encoding.UTF8.GetBytes(e.Message));
			}
		}

		protected abstract (string ContentType, byte[] Body) Handle(byte[] request);

		/// <summary>A self-signed RSA 2048 certificate with its key; for a time-stamp authority only its EKU.</summary>
		protected static X509Certificate2 MakeCertificate(string subject, bool timeStamping)
		{
			using RSA key = RSA.Create(2048);
			var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			if (timeStamping)
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
			return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
		}

		public void Dispose() { _listener?.Close(); }
	}
}
