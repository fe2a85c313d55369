/*
 * Fetches the active sponsor campaign for an application code and keeps a local copy of its JSON
 * and images. Results are stored under the local application-data folder in <code>/Cache. Each
 * fetch first loads the cached copy, which serves both as the baseline for deciding whether images
 * need refreshing and as the fallback when the signed request fails, times out or returns a
 * non-success status. A successful answer without an active campaign or media clears the cache.
 * Click reports are sent the same signed way, and their failures are ignored.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Sponsor
{
    /// <summary>
    /// Sponsor Kampanya İstemcisi.
    /// Önbelleği yönetir; ağ kesilirse yerel yedeği kullanır. UI bekletmez.
    /// </summary>
    public class PelralixSponsorClient
    {
        /// <summary>
        /// The constructor trims a trailing slash only from a URL passed to it; values assigned
        /// through this setter are used as given.
        /// </summary>
        public string BaseApiUrl { get; set; } = "https://sponsor-api.example";
        private readonly HttpClient _httpClient;

        /// <param name="baseApiUrl">Boş bırakılırsa varsayılan sunucu kullanılır.</param>
        /// <param name="httpClient">Boş bırakılırsa 10 saniye zaman aşımlı yeni bir istemci üretilir.</param>
        public PelralixSponsorClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }
            // A client built here has a 10-second timeout. The per-call cancellation tokens below
            // stop the signed requests sooner.
            _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        }

        private static string GetCacheDirPath(string uygulamaKodu)
        {
            // The application code becomes a folder name, and a null code makes Path.Combine throw
            // ArgumentNullException. The folder is created on demand by every path helper.
            string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), uygulamaKodu, "Cache");
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            return baseDir;
        }

        private static string GetCacheFilePath(string uygulamaKodu)
        {
            // Fixed file names mean each application code keeps exactly one cached campaign with
            // one landscape and one portrait image.
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor.dat");
        }

        private static string GetCacheImagePath(string uygulamaKodu)
        {
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor_16x9.jpg");
        }

        private static string GetCachePortraitImagePath(string uygulamaKodu)
        {
            return Path.Combine(GetCacheDirPath(uygulamaKodu), "sponsor_9x16.jpg");
        }

        /// <summary>Base64 varsa onu yazar; yoksa görseli medya adresinden indirir.</summary>
        private async Task<string> SyncVisualAsync(string base64, string mediaUrl, string targetPath, bool isVideo)
        {
            if (!string.IsNullOrWhiteSpace(base64))
            {
                try
                {
                    string cleanBase64 = base64;
                    // Everything up to the first comma is dropped, so a data URI such as
                    // "data:image/jpeg;base64,AAAA" is reduced to "AAAA" before decoding.
                    int commaIdx = cleanBase64.IndexOf(',');
                    if (commaIdx >= 0) { cleanBase64 = cleanBase64.Substring(commaIdx + 1); }
                    byte[] bytes = Convert.FromBase64String(cleanBase64.Trim());
                    File.WriteAllBytes(targetPath, bytes);
                    return targetPath;
                }
                catch (Exception) { }
            }

            // Video media is never downloaded, so for videos only inline base64 content reaches
            // the disk.
            if (!isVideo && !string.IsNullOrWhiteSpace(mediaUrl))
            {
                try
                {
                    // This download is not signed and has no per-call token, so only the
                    // HttpClient timeout limits it.
                    byte[] bytes = await _httpClient.GetByteArrayAsync(mediaUrl).ConfigureAwait(false);
                    if (bytes != null && bytes.Length > 0)
                    {
                        File.WriteAllBytes(targetPath, bytes);
                        return targetPath;
                    }
                }
                catch (Exception) { }
            }

            // When both sources fail, a file already at the target path belongs to an earlier
            // campaign or source, so it is removed and null is returned.
            try { File.Delete(targetPath); } catch { }
            return null;
        }

        /// <summary>
        /// Duyuruyu indirir, medyayı diske kopyalar.
        /// İnternet yoksa eski önbellek döner. Aktif kampanya yoksa önbellek ve yerel medya silinir ve null döner.
        /// </summary>
        public async Task<PelralixSponsorData> GetirAktifSponsorAsync(string uygulamaKodu, bool proLisansMi = false)
        {
            // A pro license returns null at once, without reading the cache or calling the server.
            if (proLisansMi) { return null; }

            string cachePath = GetCacheFilePath(uygulamaKodu);
            string localImgPath = GetCacheImagePath(uygulamaKodu);
            string localPortraitPath = GetCachePortraitImagePath(uygulamaKodu);
            PelralixSponsorData cachedData = null;

            // A corrupt or unreadable cache file is ignored and cachedData stays null, which
            // forces fresh media downloads.
            if (File.Exists(cachePath))
            {
                try
                {
                    string cachedJson = File.ReadAllText(cachePath);
                    cachedData = PelralixTokenStorage.DeserializeObject<PelralixSponsorData>(cachedJson);
                    if (cachedData != null)
                    {
                        if (File.Exists(localImgPath)) { cachedData.YerelGorselYolu = localImgPath; }
                        if (File.Exists(localPortraitPath)) { cachedData.YerelMobilDikeyGorselYolu = localPortraitPath; }
                    }
                }
                catch { }
            }

            try
            {
                // The request is cancelled after 6 seconds, and the cancellation falls through to
                // the cached-copy fallback.
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(6)))
                {
                    using (HttpResponseMessage response = await PelralixEndpointClient.SendSignedAsync(_httpClient, BaseApiUrl, HttpMethod.Get, "/api/v1/uygulamalar/" + uygulamaKodu + "/sponsor-kampanya", null, cts.Token).ConfigureAwait(false))
                    {
                        // A non-success status leaves the cache untouched and falls through to the
                        // fallback below.
                        if (response.IsSuccessStatusCode)
                        {
                            string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            PelralixSponsorData freshData = PelralixTokenStorage.DeserializeObject<PelralixSponsorData>(json);

                            // A campaign counts only when it is active and has at least one
                            // landscape or portrait source, as either a URL or inline base64.
                            if (freshData != null && freshData.AktifKampanyaVarMi &&
                                (!string.IsNullOrWhiteSpace(freshData.MedyaUrl) || !string.IsNullOrWhiteSpace(freshData.GorselBase64) ||
                                 !string.IsNullOrWhiteSpace(freshData.MobilDikeyMedyaUrl) || !string.IsNullOrWhiteSpace(freshData.MobilDikeyGorselBase64)))
                            {
                                freshData.SonSenkronizasyonUtc = DateTime.UtcNow;
                                // The landscape image is fetched again when there is no cached
                                // baseline, the campaign id or either landscape source changed, or
                                // the file is gone. Otherwise the file on disk is reused. Two null
                                // ids count as equal.
                                bool mustDownload16x9 = (cachedData == null || !string.Equals(cachedData.KampanyaId, freshData.KampanyaId, StringComparison.Ordinal) ||
                                                         !string.Equals(cachedData.MedyaUrl, freshData.MedyaUrl, StringComparison.Ordinal) || !string.Equals(cachedData.GorselBase64, freshData.GorselBase64, StringComparison.Ordinal) || !File.Exists(localImgPath));

                                if (mustDownload16x9)
                                {
                                    // For a video, SyncVisualAsync writes only inline base64
                                    // content, so the local path may be null while MedyaUrl still
                                    // points to the video.
                                    freshData.YerelGorselYolu = await SyncVisualAsync(freshData.GorselBase64, freshData.MedyaUrl, localImgPath, freshData.VideoMu).ConfigureAwait(false);
                                }
                                else
                                {
                                    freshData.YerelGorselYolu = localImgPath;
                                }

                                // The same rule as the landscape image, using the portrait sources
                                // and file.
                                bool mustDownload9x16 = (cachedData == null || !string.Equals(cachedData.KampanyaId, freshData.KampanyaId, StringComparison.Ordinal) || !string.Equals(cachedData.MobilDikeyMedyaUrl, freshData.MobilDikeyMedyaUrl, StringComparison.Ordinal) ||
                                                         !string.Equals(cachedData.MobilDikeyGorselBase64, freshData.MobilDikeyGorselBase64, StringComparison.Ordinal) || !File.Exists(localPortraitPath));

                                // Portrait handling runs only when the fresh campaign has a
                                // portrait source. Otherwise a leftover portrait file is deleted
                                // so the fallback path does not show it with this campaign.
                                if (!string.IsNullOrWhiteSpace(freshData.MobilDikeyMedyaUrl) || !string.IsNullOrWhiteSpace(freshData.MobilDikeyGorselBase64))
                                {
                                    if (mustDownload9x16)
                                    {
                                        freshData.YerelMobilDikeyGorselYolu = await SyncVisualAsync(freshData.MobilDikeyGorselBase64, freshData.MobilDikeyMedyaUrl, localPortraitPath, false).ConfigureAwait(false);
                                    }
                                    else
                                    {
                                        freshData.YerelMobilDikeyGorselYolu = localPortraitPath;
                                    }
                                }
                                else if (File.Exists(localPortraitPath))
                                {
                                    try { File.Delete(localPortraitPath); } catch { }
                                }

                                // The cache is written after the images are synced. A write
                                // failure throws into the outer catch, and the older cached copy
                                // is returned instead.
                                string freshJson = PelralixTokenStorage.SerializeObject<PelralixSponsorData>(freshData);
                                File.WriteAllText(cachePath, freshJson);
                                return freshData;
                            }
                            else
                            {
                                // Aktif kampanya veya medya yoksa önbellek ve yerel görseller silinir.
                                if (File.Exists(cachePath)) { try { File.Delete(cachePath); } catch { } }
                                if (File.Exists(localImgPath)) { try { File.Delete(localImgPath); } catch { } }
                                if (File.Exists(localPortraitPath)) { try { File.Delete(localPortraitPath); } catch { } }
                                return null;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // The cached copy is returned only when it was active and still has a local image file
            // or a video URL; otherwise null.
            if (cachedData != null && cachedData.AktifKampanyaVarMi)
            {
                if (File.Exists(localImgPath)) { cachedData.YerelGorselYolu = localImgPath; }
                if (File.Exists(localPortraitPath)) { cachedData.YerelMobilDikeyGorselYolu = localPortraitPath; }
                if (!string.IsNullOrWhiteSpace(cachedData.YerelGorselYolu) || !string.IsNullOrWhiteSpace(cachedData.YerelMobilDikeyGorselYolu) || (cachedData.VideoMu && !string.IsNullOrWhiteSpace(cachedData.MedyaUrl)))
                {
                    return cachedData;
                }
            }
            return null;
        }

        /// <summary>
        /// Tıklama Raporlama: kampanya tıklamasını sunucuya bildirir.
        /// </summary>
        public async Task BildirTiklamaAsync(string kampanyaId)
        {
            // A blank campaign id returns without any request.
            if (string.IsNullOrWhiteSpace(kampanyaId))
            {
                return;
            }

            try
            {
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(4)))
                {
                    // Sent as a POST with an empty body and a 4-second limit. The response status
                    // is not read.
                    using (HttpResponseMessage response = await PelralixEndpointClient.SendSignedAsync(_httpClient, BaseApiUrl, HttpMethod.Post, "/api/v1/uygulamalar/sponsor-kampanya/" + kampanyaId + "/tikla", "", cts.Token).ConfigureAwait(false))
                    {
                        return;
                    }
                }
            }
            catch { }
        }
    }
}
