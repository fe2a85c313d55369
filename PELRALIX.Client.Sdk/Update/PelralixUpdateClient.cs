using System;
using System.Net.Http;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Update
{
    /// <summary>
    /// PELRALIX Güncelleme Kontrolü İstemcisi.
    /// Sunucuda uygulamanın daha yeni bir sürümü olup olmadığını sorgular.
    /// </summary>
    public class PelralixUpdateClient
    {
        public string BaseApiUrl { get; set; } = "https://api.vendor.example";
        private readonly HttpClient _httpClient;

        public PelralixUpdateClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            _httpClient = httpClient ?? new HttpClient() { Timeout = TimeSpan.FromSeconds(5) };
        }

        /// <summary>
        /// Güncelleme olup olmadığını sorgular. Sunucuya ulaşılamadığında veya yanıt okunamadığında güncelleme yok döner.
        /// </summary>
        public async Task<PelralixUpdateCheckResult> GuncellemeKontrolEtAsync(string uygulamaKodu, string mevcutSurum)
        {
            PelralixUpdateCheckResult result = null;
            try
            {
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    var relative = $"/api/v1/uygulamalar/{Uri.EscapeDataString(uygulamaKodu)}/guncelleme-kontrol?mevcutSurum={Uri.EscapeDataString(mevcutSurum ?? "")}";
                    using (var response = await PelralixEndpointClient.SendSignedAsync(_httpClient, BaseApiUrl, HttpMethod.Get, relative, null, cts.Token).ConfigureAwait(false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            result = PelralixTokenStorage.DeserializeObject<PelralixUpdateCheckResult>(content);
                        }
                    }
                }
            }
            catch
            {
                result = null;
            }

            // Hata, zaman aşımı veya okunamayan yanıt uygulamayı durdurmaz: güncelleme yok sayılır.
            result = result ?? new PelralixUpdateCheckResult { HasUpdate = false };
            result.MevcutSurum = mevcutSurum;
            return result;
        }
    }
}
