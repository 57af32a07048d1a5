// Replacement for the WebDav.Client package, which no registry here serves: only what HLS.HLSWebDavOutput calls,
// a client that PUTs and DELETEs files under a base address over HTTP.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace WebDav
{
    public class WebDavClientParams
    {
        public Uri BaseAddress { get; set; }
        public IWebProxy Proxy { get; set; }
        public ICredentials Credentials { get; set; }
    }

    public class WebDavResponse
    {
        public int StatusCode { get; set; }
        public string Description { get; set; }
        public bool IsSuccessful => StatusCode >= 200 && StatusCode < 300;
    }

    public class WebDavClient : IDisposable
    {
        private readonly HttpClient client;

        public WebDavClient(WebDavClientParams clientParams)
        {
            var handler = new HttpClientHandler
            {
                Proxy = clientParams.Proxy,
                UseProxy = clientParams.Proxy != null,
                Credentials = clientParams.Credentials,
                PreAuthenticate = clientParams.Credentials != null
            };
            client = new HttpClient(handler) { BaseAddress = clientParams.BaseAddress };
        }

        /// <summary>PUTs the stream as the file at requestUri, relative to the base address</summary>
        public Task<WebDavResponse> PutFile(string requestUri, Stream stream)
        {
            return Send(new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = new StreamContent(stream) });
        }

        /// <summary>DELETEs the file at requestUri, relative to the base address</summary>
        public Task<WebDavResponse> Delete(string requestUri)
        {
            return Send(new HttpRequestMessage(HttpMethod.Delete, requestUri));
        }

        private async Task<WebDavResponse> Send(HttpRequestMessage request)
        {
            using (request)
            using (var response = await client.SendAsync(request))
            {
                return new WebDavResponse { StatusCode = (int)response.StatusCode, Description = response.ReasonPhrase };
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
