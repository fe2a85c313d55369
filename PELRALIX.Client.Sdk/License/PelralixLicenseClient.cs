/*
 * Talks to a license server and turns its answers into PelralixLicenseCheckResult values.
 * DogrulaAsync reads the hardware ID and the locally stored encrypted license record, posts a
 * signed verify request, and checks the returned Ed25519 token with PelralixLicenseTokenValidator.
 * On success it writes an updated record back to storage; on a server rejection it maps the error
 * code to a status. Any exception, or any HTTP status it does not handle, falls through to
 * DogrulaOffline, which judges the stored record alone. YenileAsync sends a refresh request
 * carrying a random nonce and then reruns DogrulaAsync. KaldirmaBildirAsync is static and
 * separate: it posts an unsigned uninstall notice through its own short-lived HttpClient.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.License
{
    public class PelralixLicenseClient
    {
        /// <summary>
        /// Body of the verify request. Each DataMember name gives the JSON key for its property.
        /// </summary>
        [DataContract]
        private sealed class LicenseVerifyRequest
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "lisansAnahtari")] public string LisansAnahtari { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            [DataMember(Name = "cihazParmakIzi")] public string CihazParmakIzi { get; set; }
            [DataMember(Name = "mevcutSurum")] public string MevcutSurum { get; set; }
            [DataMember(Name = "uygulamaSurumu")] public string UygulamaSurumu { get; set; }
            [DataMember(Name = "deviceToken")] public string DeviceToken { get; set; }
        }

        [DataContract]
        private sealed class LicenseRefreshRequest
        {
            [DataMember(Name = "lisansAnahtari")] public string LisansAnahtari { get; set; }
            [DataMember(Name = "mevcutToken")] public string MevcutToken { get; set; }
            [DataMember(Name = "cihazParmakIzi")] public string CihazParmakIzi { get; set; }
            [DataMember(Name = "uygulamaSurumu")] public string UygulamaSurumu { get; set; }
            [DataMember(Name = "nonce")] public string Nonce { get; set; }
        }

        /// <summary>
        /// Body of the verify response. A true value in either basarili or gecerliMi counts as a
        /// pass. Its token, mod and kid take precedence over the same fields inside data.
        /// </summary>
        [DataContract]
        private sealed class LicenseApiResponse
        {
            [DataMember(Name = "basarili")] public bool basarili { get; set; }
            [DataMember(Name = "gecerliMi")] public bool gecerliMi { get; set; }
            [DataMember(Name = "mesaj")] public string mesaj { get; set; }
            [DataMember(Name = "hataKodu")] public string hataKodu { get; set; }
            [DataMember(Name = "token")] public string token { get; set; }
            [DataMember(Name = "mod")] public string mod { get; set; }
            [DataMember(Name = "kid")] public string kid { get; set; }
            [DataMember(Name = "graceBitisUtc")] public string graceBitisUtc { get; set; }
            [DataMember(Name = "data")] public LicenseApiData data { get; set; }
        }

        [DataContract]
        private sealed class LicenseApiData
        {
            [DataMember(Name = "lisansTuru")] public string lisansTuru { get; set; }
            [DataMember(Name = "kalanGun")] public int kalanGun { get; set; }
            [DataMember(Name = "guncellemeHakkiBitis")] public string guncellemeHakkiBitis { get; set; }
            [DataMember(Name = "hakliMaksSurumSirasi")] public int? hakliMaksSurumSirasi { get; set; }
            [DataMember(Name = "deviceToken")] public string deviceToken { get; set; }
            [DataMember(Name = "ed25519Token")] public string ed25519Token { get; set; }
            [DataMember(Name = "mod")] public string mod { get; set; }
            [DataMember(Name = "kid")] public string kid { get; set; }
        }

        private readonly HttpClient _httpClient;

        public string BaseApiUrl { get; set; } = "https://lisans.example";

        /// <summary>
        /// Trailing slashes are stripped from a supplied base URL so that endpoint paths beginning
        /// with '/' join cleanly; a blank argument keeps the default. If no client is injected, a
        /// new one is created with a 12-second timeout.
        /// </summary>
        public PelralixLicenseClient(string baseApiUrl = null, HttpClient httpClient = null)
        {
            if (!string.IsNullOrWhiteSpace(baseApiUrl))
            {
                BaseApiUrl = baseApiUrl.TrimEnd('/');
            }

            _httpClient = httpClient ?? new HttpClient 
            { 
                Timeout = TimeSpan.FromSeconds(12) 
            };
        }

        /// <summary>
        /// Uygulamanın sunucu üzerindeki lisans durumunu HWID ve Ed25519 imzalı lisans belgesi aracılığıyla doğrular.
        /// </summary>
        public async Task<PelralixLicenseCheckResult> DogrulaAsync(string uygulamaKodu, string mevcutSurum, string yeniLisansAnahtari = null)
        {
            // The same hardware ID is sent as both hwid and cihazParmakIzi. It is later compared
            // against the token's hwid claim and stored in the record used offline.
            string cihazHwid = PelralixHwidProvider.GetHwid();
            PelralixLicenseInfo localInfo = PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(uygulamaKodu);
            // A non-blank new key, trimmed, overrides the stored key. If neither exists, the
            // method returns Unlicensed before any network call.
            string hedefLisansAnahtari = !string.IsNullOrWhiteSpace(yeniLisansAnahtari) ? yeniLisansAnahtari.Trim() : localInfo?.LisansAnahtari;

            if (string.IsNullOrWhiteSpace(hedefLisansAnahtari))
            {
                return new PelralixLicenseCheckResult
                {
                    IsValid = false,
                    Status = PelralixLicenseStatus.Unlicensed,
                    Message = "Uygulama lisanslanmamış. Ücretsiz/Sponsorlu sürüm çalışıyor.",
                    LisansTuru = "Ucretsiz"
                };
            }

            try
            {
                var requestObj = new LicenseVerifyRequest
                {
                    UygulamaKodu = uygulamaKodu,
                    LisansAnahtari = hedefLisansAnahtari,
                    Hwid = cihazHwid,
                    CihazParmakIzi = cihazHwid,
                    MevcutSurum = mevcutSurum,
                    UygulamaSurumu = mevcutSurum,
                    DeviceToken = localInfo?.DeviceToken
                };
                string jsonString = PelralixTokenStorage.SerializeObject(requestObj);

                using (HttpResponseMessage response = await PelralixEndpointClient.SendSignedAsync(_httpClient, BaseApiUrl, HttpMethod.Post, "/api/v1/lisans/dogrula", jsonString).ConfigureAwait(false))
                {
                    // 403 and 400 are read the same way as success because a rejection arrives as
                    // a body carrying hataKodu. Any other status skips both branches and ends in
                    // the offline check.
                    if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Forbidden || response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                    {
                        string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LicenseApiResponse restResponse = PelralixTokenStorage.DeserializeObject<LicenseApiResponse>(raw);

                        // If the body deserializes to null, neither branch runs and the result
                        // comes from the offline check.
                        bool gecerli = restResponse != null && (restResponse.basarili || restResponse.gecerliMi);
                        string msg = restResponse?.mesaj ?? "";

                        if (gecerli && restResponse != null)
                        {
                            LicenseApiData data = restResponse.data;
                            // If data is absent, the license type defaults to "Pro" and the
                            // remaining days default to 365.
                            string turu = data?.lisansTuru ?? "Pro";
                            int kalan = data?.kalanGun ?? 365;
                            // A blank or unparseable date gives null instead of throwing.
                            DateTime? guncBitis = (data != null && !string.IsNullOrWhiteSpace(data.guncellemeHakkiBitis) && DateTime.TryParse(data.guncellemeHakkiBitis, out DateTime parsedGuncDate)) ? (DateTime?)parsedGuncDate : null;

                            string edToken = restResponse.token ?? data?.ed25519Token;
                            // A server-approved answer is still rejected unless its token passes
                            // the local signature, audience, hardware and time checks. A null
                            // token returns Unlicensed from the validator.
                            PelralixLicenseStatus tokenCheck = PelralixLicenseTokenValidator.Dogrula(edToken, uygulamaKodu, cihazHwid, out _);
                            if (tokenCheck != PelralixLicenseStatus.Valid && tokenCheck != PelralixLicenseStatus.ValidWithWarning)
                            {
                                return new PelralixLicenseCheckResult
                                {
                                    IsValid = false,
                                    Status = tokenCheck,
                                    Message = "Sunucu lisans belgesi Ed25519 doğrulamasından geçemedi.",
                                    LisansTuru = "Ucretsiz"
                                };
                            }

                            // Sets the offline deadline that DogrulaOffline later checks. It is
                            // the server's graceBitisUtc converted to UTC when that parses,
                            // otherwise seven days from now.
                            DateTime off7DayBitis = !string.IsNullOrWhiteSpace(restResponse.graceBitisUtc) && DateTime.TryParse(restResponse.graceBitisUtc, out var graceUtcParsed) ? graceUtcParsed.ToUniversalTime() : DateTime.UtcNow.AddDays(7);

                            var infoToSave = new PelralixLicenseInfo
                            {
                                DeviceToken = data?.deviceToken ?? string.Empty,
                                LisansAnahtari = hedefLisansAnahtari,
                                LisansTuru = turu,
                                Hwid = cihazHwid,
                                GuncellemeHakkiBitis = guncBitis,
                                HakliMaksSurumSirasi = data?.hakliMaksSurumSirasi,
                                SonKontrolUtc = DateTime.UtcNow,
                                OfflineGecerlilikBitisUtc = off7DayBitis,
                                Ed25519Token = edToken,
                                Mod = restResponse.mod ?? data?.mod ?? "hybrid",
                                Kid = restResponse.kid ?? data?.kid ?? "pelralix-ed25519-2026-01"
                            };
                            // Saved before returning so that later offline checks and YenileAsync
                            // can find the key, token and deadline.
                            PelralixTokenStorage.SaveEncrypted(uygulamaKodu, infoToSave);

                            return new PelralixLicenseCheckResult
                            {
                                IsValid = true,
                                Status = PelralixLicenseStatus.Valid,
                                Message = msg,
                                LisansTuru = turu,
                                KalanGun = kalan,
                                GuncellemeHakkiBitis = guncBitis,
                                HakliMaksSurumSirasi = data?.hakliMaksSurumSirasi,
                                Token = edToken,
                                Mod = infoToSave.Mod,
                                Kid = infoToSave.Kid
                            };
                        }
                        else if (restResponse != null)
                        {
                            string code = restResponse.hataKodu ?? "";
                            PelralixLicenseStatus statusCode = PelralixLicenseStatus.Unlicensed;
                            // Only the two revocation codes clear local storage; other codes keep
                            // the record. Codes not listed here map to Unlicensed.
                            if (code == "LIS_REVOKED" || code == "LIS_DEVICE_REVOKED")
                            {
                                statusCode = PelralixLicenseStatus.Revoked;
                                PelralixTokenStorage.Clear(uygulamaKodu);
                            }
                            else if (code == "SurumHakkiAsildi")
                            {
                                statusCode = PelralixLicenseStatus.VersionEntitlementExceeded;
                            }
                            else if (code == "CihazLimitiAsildi" || code == "LIS_DEVICE_LIMIT")
                            {
                                statusCode = PelralixLicenseStatus.DeviceLimitReached;
                            }
                            else if (code == "SuresiDoldu" || code == "LIS_EXPIRED")
                            {
                                statusCode = PelralixLicenseStatus.Expired;
                            }

                            return new PelralixLicenseCheckResult
                            {
                                IsValid = false,
                                Status = statusCode,
                                Message = msg,
                                LisansTuru = "Ucretsiz"
                            };
                        }
                    }
                }
            }
            catch
            {
                // Sunucuya bağlanılamadı - Çevrimdışı tolerans moduna geç
            }

            // Çevrimdışı tolerans moduna geçiş
            return DogrulaOffline(uygulamaKodu, cihazHwid, localInfo);
        }

        /// <summary>
        /// Sunucuya nonce içeren yenileme isteği gönderir, ardından lisansı yeniden doğrular.
        /// </summary>
        public async Task<PelralixLicenseCheckResult> YenileAsync(string uygulamaKodu, string mevcutSurum)
        {
            string cihazHwid = PelralixHwidProvider.GetHwid();
            PelralixLicenseInfo localInfo = PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(uygulamaKodu);
            // A refresh needs the stored key and token, so without a record nothing is sent.
            if (localInfo == null)
            {
                return new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Unlicensed, Message = "Yenilenecek yerel lisans kaydı bulunamadı." };
            }

            try
            {
                // Sixteen random bytes become a 32-character lowercase hex nonce.
                byte[] bytes = new byte[16];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var sb = new StringBuilder(32);
                for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));

                var requestObj = new LicenseRefreshRequest
                {
                    LisansAnahtari = localInfo.LisansAnahtari,
                    MevcutToken = localInfo.Ed25519Token,
                    CihazParmakIzi = cihazHwid,
                    UygulamaSurumu = mevcutSurum,
                    Nonce = sb.ToString()
                };
                string jsonString = PelralixTokenStorage.SerializeObject(requestObj);

                using (HttpResponseMessage response = await PelralixEndpointClient.SendSignedAsync(_httpClient, BaseApiUrl, HttpMethod.Post, "/api/v1/lisans/yenile", jsonString).ConfigureAwait(false))
                {
                    // Only 403 is final here: storage is cleared and Revoked is returned. Any
                    // other status, and any exception, is ignored, and the caller gets the result
                    // of the full verify below.
                    if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    {
                        PelralixTokenStorage.Clear(uygulamaKodu);
                        return new PelralixLicenseCheckResult { IsValid = false, Status = PelralixLicenseStatus.Revoked, Message = "Lisansınız iptal edildiği veya süresi dolduğu için yenilenemedi." };
                    }
                }
            }
            catch { }

            // Passing null as the new key makes DogrulaAsync use the key from the stored record.
            return await DogrulaAsync(uygulamaKodu, mevcutSurum, null).ConfigureAwait(false);
        }

        /// <summary>
        /// İnternet bağlantısı yoksa yerel şifreli Ed25519 belgesinin süresi ve bütünlüğü denetlenir.
        /// </summary>
        private static PelralixLicenseCheckResult DogrulaOffline(string uygulamaKodu, string cihazHwid, PelralixLicenseInfo localInfo)
        {
            // A missing record, or one saved under a different hardware ID, skips every check and
            // ends in NetworkError.
            if (localInfo != null && string.Equals(localInfo.Hwid, cihazHwid, StringComparison.OrdinalIgnoreCase))
            {
                DateTime now = DateTime.UtcNow;

                // Saat geriye alma tespiti
                if (now.AddMinutes(5) < localInfo.SonKontrolUtc)
                {
                    // A last-check time more than five minutes ahead of now means the clock was
                    // moved back. For example, last check 12:00 and now 11:54: 11:59 < 12:00, so
                    // this branch is taken.
                    return new PelralixLicenseCheckResult
                    {
                        IsValid = false,
                        Status = PelralixLicenseStatus.ClockTampered,
                        Message = "Sistem saatinin geriye alındığı tespit edildi. Lütfen sistem saatinizi düzeltin ve internete bağlanın.",
                        LisansTuru = "Ucretsiz"
                    };
                }

                // A stored token settles the result when its verdict is Valid, ValidWithWarning or
                // OfflineGraceExpired. Other verdicts, such as HardwareMismatch or ClockTampered,
                // fall through to the stored-deadline check below.
                if (!string.IsNullOrWhiteSpace(localInfo.Ed25519Token))
                {
                    PelralixLicenseStatus limitKontrol = PelralixLicenseTokenValidator.Dogrula(localInfo.Ed25519Token, uygulamaKodu, cihazHwid, out _);
                    if (limitKontrol == PelralixLicenseStatus.Valid || limitKontrol == PelralixLicenseStatus.ValidWithWarning)
                    {
                        // Moving SonKontrolUtc forward on each success is what lets the rollback
                        // test above catch a later rewind of the clock.
                        localInfo.SonKontrolUtc = now;
                        PelralixTokenStorage.SaveEncrypted(uygulamaKodu, localInfo);

                        // Days left until the stored offline deadline (not the token's exp),
                        // rounded up and floored at zero. For example, 2.1 days left gives 3, and
                        // a past deadline gives 0.
                        int off7Kalan = Math.Max(0, (int)Math.Ceiling((localInfo.OfflineGecerlilikBitisUtc - now).TotalDays));
                        return new PelralixLicenseCheckResult
                        {
                            IsValid = true,
                            Status = limitKontrol,
                            Message = limitKontrol == PelralixLicenseStatus.Valid ? "Çevrimdışı Ed25519 lisans belgesi aktif." : $"Çevrimdışı tolerans modunda çalışıyor (Kalan: {off7Kalan} gün).",
                            LisansTuru = localInfo.LisansTuru,
                            KalanGun = off7Kalan,
                            GuncellemeHakkiBitis = localInfo.GuncellemeHakkiBitis,
                            HakliMaksSurumSirasi = localInfo.HakliMaksSurumSirasi,
                            Token = localInfo.Ed25519Token,
                            Mod = localInfo.Mod,
                            Kid = localInfo.Kid
                        };
                    }
                    else if (limitKontrol == PelralixLicenseStatus.OfflineGraceExpired)
                    {
                        return new PelralixLicenseCheckResult
                        {
                            IsValid = false,
                            Status = PelralixLicenseStatus.OfflineGraceExpired,
                            Message = "Çevrimdışı kullanım toleransı doldu. Lütfen internete bağlanarak lisansınızı yenileyin.",
                            LisansTuru = "Ucretsiz"
                        };
                    }
                }

                // Without a usable token verdict, the stored deadline alone grants
                // ValidWithWarning. KalanGun is not set on this result.
                if (now <= localInfo.OfflineGecerlilikBitisUtc)
                {
                    localInfo.SonKontrolUtc = now;
                    PelralixTokenStorage.SaveEncrypted(uygulamaKodu, localInfo);

                    TimeSpan kalanOffline = localInfo.OfflineGecerlilikBitisUtc - now;
                    return new PelralixLicenseCheckResult
                    {
                        IsValid = true,
                        Status = PelralixLicenseStatus.ValidWithWarning,
                        Message = $"Çevrimdışı lisans aktif (Kalan tolerans: {Math.Ceiling(kalanOffline.TotalDays)} gün).",
                        LisansTuru = localInfo.LisansTuru,
                        GuncellemeHakkiBitis = localInfo.GuncellemeHakkiBitis,
                        HakliMaksSurumSirasi = localInfo.HakliMaksSurumSirasi
                    };
                }

                return new PelralixLicenseCheckResult
                {
                    IsValid = false,
                    Status = PelralixLicenseStatus.OfflineGraceExpired,
                    Message = "Çevrimdışı 7 günlük kullanım toleransı doldu. Lütfen internete bağlanarak lisansınızı yenileyin.",
                    LisansTuru = "Ucretsiz"
                };
            }

            return new PelralixLicenseCheckResult
            {
                IsValid = false,
                Status = PelralixLicenseStatus.NetworkError,
                Message = "Lisans sunucusuna bağlanılamadı ve geçerli bir çevrimdışı lisans belgesi bulunamadı.",
                LisansTuru = "Ucretsiz"
            };
        }

        /// <summary>
        /// Uygulama kaldırılırken lisans sunucusuna kaldırıldı bildirisi gönderir.
        /// </summary>
        public static async Task<bool> KaldirmaBildirAsync(string uygulamaKodu, string surumNumarasi, string cihazHash = null, int timeoutSeconds = 3, string baseApiUrl = null)
        {
            // A blank app code returns false without any network call.
            if (string.IsNullOrWhiteSpace(uygulamaKodu)) return false;
            try
            {
                string effectiveCihazHash = !string.IsNullOrWhiteSpace(cihazHash) ? cihazHash.Trim() : PelralixHwidProvider.GetHwid();
                // Double quotes are removed from each value before it is spliced into the
                // hand-built JSON text.
                string safeApp = uygulamaKodu.Trim().Replace("\"", string.Empty);
                string safeSurum = (surumNumarasi ?? string.Empty).Trim().Replace("\"", string.Empty);
                string safeCihaz = (effectiveCihazHash ?? string.Empty).Trim().Replace("\"", string.Empty);
                string jsonString = "{\"uygulamaKodu\":\"" + safeApp + "\",\"surumNumarasi\":\"" + safeSurum + "\",\"cihazHash\":\"" + safeCihaz + "\"}";

                // The base URL comes from the parameter instead of BaseApiUrl, and falls back to
                // the same default host.
                string baseUrl = string.IsNullOrWhiteSpace(baseApiUrl) ? "https://lisans.example" : baseApiUrl.TrimEnd('/');
                string url = baseUrl + "/api/v1/lisans/kaldirildi";

                // The timeout is the given number of seconds but never below one; 0 or -5 becomes
                // 1 second. The notice goes through plain PostAsync, not the signed sender used by
                // the instance methods.
                using (HttpClient hc = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds)) })
                {
                    using (var content = new StringContent(jsonString, Encoding.UTF8, "application/json"))
                    {
                        using (HttpResponseMessage r = await hc.PostAsync(url, content).ConfigureAwait(false))
                        {
                            return r.IsSuccessStatusCode;
                        }
                    }
                }
            }
            catch
            {
                // Any failure, including a timeout, reports false instead of throwing.
                return false;
            }
        }
    }
}
