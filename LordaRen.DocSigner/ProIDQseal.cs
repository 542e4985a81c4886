/*
 * Signs a hash through a remote seal service over HTTP. The constructor only stores the service
 * address and credentials. Each Sig call builds a SealRequest, posts it as JSON, reads back a
 * SealResponse and returns either the decoded signature or the decoded certificate. No state is
 * kept between calls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LordaRen.DocSigner
{
    [ClassInterface(ClassInterfaceType.None)]
    public class ProIDQseal
    {
        private readonly string ServiceUrl;
        private readonly bool DefaultCredentials;
        private readonly string UserName;
        private readonly string Password;
        private readonly string Domain;

        /// <summary>
        /// Formatting.None gives compact JSON, and DefaultContractResolver keeps property names as
        /// declared, so the body fields are Hash, HashAlgorithm and Padding.
        /// </summary>
        private readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings()
        {
            Formatting = Formatting.None,
            ContractResolver = new DefaultContractResolver()
        };

        /// <summary>
        /// Values are only stored here, so a bad URL or a missing user name shows up on the first
        /// Sig call, not at construction.
        /// </summary>
        public ProIDQseal(string serviceUrl, bool defaultCredentials, string userName, string password, string domain)
        {
            ServiceUrl = serviceUrl;
            DefaultCredentials = defaultCredentials;
            UserName = userName;
            Password = password;
            Domain = domain;
        }

        private string SerializeRequest(SealRequest request)
        {
            return JsonConvert.SerializeObject(request, serializerSettings);
        }

        private SealResponse DeserializeResponse(string response)
        {
            return JsonConvert.DeserializeObject<SealResponse>(response, serializerSettings);
        }

        public async Task<byte[]> Sig(byte[] Hash)
        {
            // A null Hash asks for the certificate: a fixed value is sent in its place, and the
            // method returns the response's certificate instead of its signature.
            bool cert = Hash == null;
            if (cert) Hash = new byte[] {0x3D, 0xBE, 0x33, 0x62, 0x8C, 0x80, 0xF5, 0x1D, 0x15, 0x06, 0x4E, 0x65, 0x4C, 0x25, 0x4F, 0xD2, 0xC8, 0xA0, 0xE1, 0x79, 0x11, 0xE3, 0x20, 0x6A, 0x78, 0x5C, 0x00, 0xFF, 0x1F, 0xE8, 0xEF, 0x29};
            // The request always declares SHA256 with Pkcs1 padding, whatever Hash holds.
            var serviceRequest = new SealRequest()
            {
                Hash = Convert.ToBase64String(Hash),
                HashAlgorithm = "SHA256",
                Padding = "Pkcs1"
            };

            using (var httpClientHandler = new HttpClientHandler())
            {
                if (DefaultCredentials)
                {
                    httpClientHandler.UseDefaultCredentials = true;
                }
                else
                {
                    httpClientHandler.UseDefaultCredentials = false;

                    // Without default credentials a user name is required, and the call throws
                    // before any request is sent; the domain is optional.
                    if (string.IsNullOrEmpty(UserName))
                        throw new Exception("User name is required!");

                    if (string.IsNullOrEmpty(Domain))
                        httpClientHandler.Credentials = new NetworkCredential(UserName, Password);
                    else
                        httpClientHandler.Credentials = new NetworkCredential(UserName, Password, Domain);
                }

                byte[] signatureBytes;
                byte[] certificateBytes;
                
                using (var httpClient = new HttpClient(httpClientHandler))
                {
                    var serviceUri = new Uri(ServiceUrl);

                    var requestMessage = new HttpRequestMessage(HttpMethod.Post, serviceUri)
                    {
                        Content = new StringContent(SerializeRequest(serviceRequest), System.Text.Encoding.UTF8, "application/json")
                    };

                    // The process-wide protocol setting is switched to TLS 1.2 for this send and
                    // restored in finally, even when the send, the status check or the parsing
                    // throws.
                    SecurityProtocolType securityProtocolType = ServicePointManager.SecurityProtocol;
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                        using (var httpResponse = await httpClient.SendAsync(requestMessage).ConfigureAwait(false))
                        {
                            // A non-success status throws HttpRequestException, so no partial
                            // result is returned.
                            httpResponse.EnsureSuccessStatusCode();

                            var content = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var serviceResponse = DeserializeResponse(content);
                            // Both fields are decoded whichever one is returned, so a response
                            // lacking either one makes Convert.FromBase64String throw.
                            signatureBytes = Convert.FromBase64String(serviceResponse.Signature);
                            certificateBytes = Convert.FromBase64String(serviceResponse.Certificate);
                        }
                    }
                    finally
                    {
                        ServicePointManager.SecurityProtocol = securityProtocolType;
                    }
                }

                return cert ? certificateBytes : signatureBytes;
            }
        }
    }
}
