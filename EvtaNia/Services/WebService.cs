using EvtaNia.Shared.Settings;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace EvtaNia.Services
{
    public class WebService : IWebService
    {
        /// <summary>
        /// Both paths are relative to the current bookmark URL.
        /// </summary>
        private const string RequestUri = "Request/Upload";
        private const string LogUri = "api/error/uploadlogfile";

        public async Task<bool> PostRequestFileAsync(byte[] data, string fileName)
        {
            return await PostFileAsync(data, fileName, RequestUri);
        }

        public async Task<bool> PostLogFileAsync(byte[] data, string fileName)
        {
            return await PostFileAsync(data, fileName, LogUri);
        }

        private async Task<bool> PostFileAsync(byte[] data, string fileName, string uri)
        {
            string? currentUrl = SettingsManager.Instance.CurrentBookmark?.Url;
            // Nothing is sent, and false is returned, when there is no current bookmark or its URL
            // is empty.
            if (string.IsNullOrEmpty(currentUrl)) return false;

            // The trailing slash makes the path append as a new segment, for example ".../app"
            // becomes ".../app/Request/Upload".
            if (!currentUrl.EndsWith("/"))
                currentUrl += "/";

            var byteContent = new ByteArrayContent(data);
            using (var client = new HttpClient())
            {
                using (var formContent = new MultipartFormDataContent())
                {
                    formContent.Add(byteContent, "file", fileName);
                    string requestUri = currentUrl + uri;
                    HttpResponseMessage response = await client.PostAsync(requestUri, formContent);
                    // Only 200 counts as success; any other status returns false. Network errors
                    // are not caught here and surface through the returned task.
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
        }

        public bool ValidateAPI(string uri)
        {
            // Check that the api answers with OK
            try
            {
                using var client = new HttpClient();
                // .Result blocks the caller until the response arrives. Any exception, including
                // one from an invalid uri, yields false.
                var response = client.GetAsync(uri).Result;
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }
    }
}
