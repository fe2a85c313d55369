/*
 * Asks the server for an application's status and hands back a result object instead of letting
 * exceptions escape. KontrolEtAsync builds an escaped relative path, sends it through
 * PelralixEndpointClient.SendSignedAsync against BaseApiUrl with the shared HttpClient, and
 * deserializes the body into PelralixAppStatusResult. Every failure path yields a result that
 * marks the application active and not to be closed.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Status
{
    /// <summary>
    /// PELRALIX Uygulama Durum Kontrolü İstemcisi.
    /// API üzerinden uygulamanın aktif/pasif/bakımda durumunu sorgular.
    /// </summary>
    public class PelralixAppStatusClient
    {
        public string BaseApiUrl { get; set; } = "https://api.vendor.example";
        private readonly HttpClient _httpClient;

        public PelralixAppStatusClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                // The trailing slash is removed because the relative path begins with "/". A null
                // or blank value keeps the default address.
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            // A supplied client is used as is, with its own timeout. Only a client created here
            // gets 5 seconds.
            _httpClient = httpClient ?? new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>
        /// Uygulamanın durumunu sorgular. Sunucuya ulaşılamadığında (timeout/hata) varsayılan olarak aktif döner.
        /// </summary>
        public async Task<PelralixAppStatusResult> KontrolEtAsync(string uygulamaKodu, string mevcutSurum, string platform = "Masaüstü")
        {
            try
            {
                // This caps the call at 5 seconds even when a supplied client allows longer. The
                // cancellation surfaces as an exception and ends in the catch below.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    // A null version or platform becomes an empty query value. A null uygulamaKodu
                    // makes EscapeDataString throw, which the catch turns into the offline result.
                    var relative = $"/api/v1/uygulamalar/{Uri.EscapeDataString(uygulamaKodu)}/durum-kontrol?mevcutSurum={Uri.EscapeDataString(mevcutSurum ?? "")}&platform={Uri.EscapeDataString(platform ?? "")}";
                    using (var response = await PelralixEndpointClient.SendSignedAsync(
                        _httpClient,
                        BaseApiUrl,
                        HttpMethod.Get,
                        relative,
                        null,
                        cts.Token).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            // A non-success status does not block the app. It reports "offline"
                            // with AktifMi true.
                            return new PelralixAppStatusResult { AktifMi = true, Durum = "offline", KapatilsinMi = false };
                        }

                        var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var result = PelralixTokenStorage.DeserializeObject<PelralixAppStatusResult>(content);

                        // When deserialization yields null, the app is treated as active with
                        // status "aktif".
                        return result ?? new PelralixAppStatusResult { AktifMi = true, Durum = "aktif", KapatilsinMi = false };
                    }
                }
            }
            catch
            {
                return new PelralixAppStatusResult { AktifMi = true, Durum = "offline", KapatilsinMi = false };
            }
        }
    }
}
