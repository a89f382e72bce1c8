using System;
using System.Net;
using System.Net.Http;

namespace EvsaVio.Integrations.Core
{
    /// <summary>
    /// Shared HttpClient plus TLS configuration. Uses System.Net.ServicePointManager directly:
    /// on .NET Framework, HttpClient (via HttpWebRequest) honours it — same as WebClient.
    /// </summary>
    public static class Http
    {
        /// <summary>
        /// One client is shared by every request, so connections are reused.
        /// </summary>
        private static readonly HttpClient _client;
        static Http()
        {
            // |= adds TLS 1.2 while keeping any protocols that are already enabled.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // Ten minutes, since a single request may carry a file part of nearly 99 MB.
            _client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        public static HttpClient Client { get { return _client; } }
    }
}
