using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>PELRALIX sunucusuna imzalı (X-PELRALIX-*) HTTP isteği gönderir.</summary>
    public static class PelralixEndpointClient
    {
        /// <summary>
        /// URL = baseUrl + pathAndQuery. Null gövde içeriksiz gider; metin gövde (boş olsa da) UTF-8
        /// application/json olarak gider ve aynı baytlar imzalanır. Yanıt durumu ne olursa olsun döner.
        /// </summary>
        public static async Task<HttpResponseMessage> SendSignedAsync(HttpClient httpClient, string baseUrl, HttpMethod method, string pathAndQuery, string jsonBody, CancellationToken cancellationToken = default)
        {
            byte[] bodyBytes = jsonBody == null ? null : Encoding.UTF8.GetBytes(jsonBody);
            var request = new HttpRequestMessage(method, baseUrl + pathAndQuery);
            if (bodyBytes != null)
            {
                request.Content = new ByteArrayContent(bodyBytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            }

            PelralixAppIdentityGuard.ImzalaHttpIstek(request, pathAndQuery, bodyBytes);
            return await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
