/*
 * Turns stored store links or bare ids into store URIs, opens them on the desktop, and builds a
 * notice describing a store update. The three ...BaglantisiCoz resolvers follow the same order. A
 * stored value with an accepted scheme is returned trimmed. A bare token with no '/' or ':' is
 * appended to that store's web address. Otherwise the separate id is used, and null comes back
 * when nothing fits. MagazayiAc tries the replaceable HariciBaglantiAcilastirici hook before
 * shell-executing the target. PelralixMagazaGuncellemeBildirimi.Olustur resolves its link only
 * through the Google Play resolver.
 */
using System;
using System.Net.Http;
using System.Diagnostics;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Store
{
    /// <summary>
    /// Google Play Market açılış URI şablonu için protokol şabluna sabiteleri.
    /// </summary>
    public static class PelralixStoreRedirector
    {
        /// <summary>
        /// MagazayiAc also looks for this prefix and rewrites matching links to
        /// GooglePlayWebAdresi.
        /// </summary>
        public const string GooglePlayMarketSemasi = "market://details?id=";
        public const string GooglePlayWebAdresi = "https://play.google.com/store/apps/details?id=";
        public const string AppStoreWebAdresi = "https://apps.apple.com/app/id";
        public const string AppGalleryWebAdresi = "https://appgallery.huawei.com/app/";

        /// <summary>
        /// Test veya özel platform senaryolarında varsayılan URI açılışını override etmek için.
        /// </summary>
        public static Func<string, bool> HariciBaglantiAcilastirici { get; set; }

        /// <summary>
        /// Paket adından Google Play market URI'si üretir.
        /// </summary>
        public static string GooglePlayMarketUri(string paketAdi)
        {
            if (string.IsNullOrWhiteSpace(paketAdi))
                throw new ArgumentException("Paket adı boş olamaz.", nameof(paketAdi));

            return GooglePlayMarketSemasi + Uri.EscapeDataString(paketAdi.Trim());
        }

        /// <summary>
        /// Paket adından Google Play web URI'si üretir.
        /// </summary>
        public static string GooglePlayWebUri(string paketAdi)
        {
            if (string.IsNullOrWhiteSpace(paketAdi))
                throw new ArgumentException("Paket adı boş olamaz.", nameof(paketAdi));

            return GooglePlayWebAdresi + Uri.EscapeDataString(paketAdi.Trim());
        }

        /// <summary>
        /// Sunucu API kaydındaki github_pages_url değeri (ör. paket adı veya tam URL) ile Android paket adından geçerli açılış URI'sı üretir.
        /// </summary>
        public static string GooglePlayBaglantisiCoz(string kayitliUrl, string paketAdi)
        {
            if (kayitliUrl != null && !string.IsNullOrWhiteSpace(kayitliUrl))
            {
                var t = kayitliUrl.Trim();
                // A value that is already a full link is returned trimmed and is not rebuilt from
                // paketAdi.
                if (t.StartsWith("market://", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return t;
                // A token like "com.x.y" counts as a package name. A value like "play/com.x.y" is
                // skipped here and falls back to paketAdi.
                if (t.IndexOf('/') < 0 && t.IndexOf(':') < 0)
                    return GooglePlayWebUri(t);
            }

            if (!string.IsNullOrWhiteSpace(paketAdi))
                return GooglePlayWebUri(paketAdi);

            // Null means neither argument gave anything usable, so callers must handle a missing
            // link.
            return null;
        }

        /// <summary>
        /// Apple App Store URI'sı üretir/çözümler.
        /// </summary>
        public static string AppStoreBaglantisiCoz(string kayitliUrl, string uygulamaId)
        {
            if (kayitliUrl != null && !string.IsNullOrWhiteSpace(kayitliUrl))
            {
                var t = kayitliUrl.Trim();
                // This resolver also accepts itms-apps links. Because the web address ends in
                // "id", an id of "123" becomes ".../app/id123".
                if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("itms-apps://", StringComparison.OrdinalIgnoreCase))
                    return t;
                if (t.IndexOf('/') < 0 && t.IndexOf(':') < 0)
                    return AppStoreWebAdresi + Uri.EscapeDataString(t);
            }
            if (!string.IsNullOrWhiteSpace(uygulamaId))
                return AppStoreWebAdresi + Uri.EscapeDataString(uygulamaId.Trim());
            return null;
        }

        /// <summary>
        /// Huawei AppGallery URI'sı üretir/çözümler.
        /// </summary>
        public static string AppGalleryBaglantisiCoz(string kayitliUrl, string uygulamaId)
        {
            if (kayitliUrl != null && !string.IsNullOrWhiteSpace(kayitliUrl))
            {
                var t = kayitliUrl.Trim();
                if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return t;
                // Only http and https links pass through for AppGallery. Any other scheme is
                // replaced by the id fallback.
                if (t.IndexOf('/') < 0 && t.IndexOf(':') < 0)
                    return AppGalleryWebAdresi + Uri.EscapeDataString(t);
            }
            if (!string.IsNullOrWhiteSpace(uygulamaId))
                return AppGalleryWebAdresi + Uri.EscapeDataString(uygulamaId.Trim());
            return null;
        }

        /// <summary>
        /// Belirtilmiş mağaza URI'sını/adresini masaüstü varsayılan tarayıcısında veya sistem protokolü (örn. market://) ile açar.
        /// </summary>
        public static bool MagazayiAc(string magazaUrl)
        {
            // Returns false for null or blank input, without calling the hook or starting a
            // process.
            if (magazaUrl == null || string.IsNullOrWhiteSpace(magazaUrl)) return false;

            var hedef = magazaUrl.Trim();
            // The hook is copied to a local, so a concurrent reassignment cannot change it between
            // the null check and the call.
            var acilastirici = HariciBaglantiAcilastirici;
            if (acilastirici != null)
            {
                try
                {
                    return acilastirici(hedef);
                }
                catch (Exception)
                {
                    // integrasyonlar üzerindeki varsayılan UI brideline düşsün
                }
            }

            try
            {
                // market details links are rewritten to the Play web address so a desktop without
                // a handler for that scheme opens them in the browser.
                if (hedef.StartsWith(GooglePlayMarketSemasi, StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the scheme prefix is kept verbatim, including any extra
                    // query text, and is not escaped again.
                    var paketAdi = hedef.Substring(GooglePlayMarketSemasi.Length);
                    hedef = GooglePlayWebAdresi + paketAdi;
                }

                var psi = new ProcessStartInfo
                {
                    FileName = hedef,
                    UseShellExecute = true
                };

                // UseShellExecute lets the OS choose the handler, such as the default browser for
                // http links. Any failure to start is reported as false.
                Process.Start(psi);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Mağaza güncellemesinin olduğunu özetleyen bildirim nesnesi.
    /// </summary>
    public sealed class PelralixMagazaGuncellemeBildirimi
    {
        /// <summary>
        /// When this is false, Mesaj stays empty and MagazaUrl stays null.
        /// </summary>
        public bool GuncellemeVar { get; set; }
        public string Baslik { get; set; } = string.Empty;
        public string Mesaj { get; set; } = string.Empty;
        public string MagazaUrl { get; set; }
        public string PaketAdi { get; set; }
        public string MevcutSurum { get; set; } = string.Empty;
        public string YeniSurum { get; set; } = string.Empty;
        public bool ZorunluMu { get; set; }

        /// <summary>
        /// Mevcut ve sunucu güncel sürümünü karşılaştırarak store güncelleme uyarısı nesnesi yaratır.
        /// </summary>
        public static PelralixMagazaGuncellemeBildirimi Olustur(string uygulamaAdi, string mevcutSurum, string yeniSurum, string magazaUrl, string paketAdi = null, bool zorunluMu = false)
        {
            // Versions are compared as case-insensitive text, not numerically. For example, "1.2"
            // against "1.2.0" counts as an update, as does "2.0 " against "2.0", because trimming
            // happens only afterwards.
            if (string.IsNullOrWhiteSpace(yeniSurum) || string.Equals(yeniSurum, mevcutSurum, StringComparison.OrdinalIgnoreCase))
            {
                // The no-update notice keeps the app name untrimmed and possibly null, and
                // YeniSurum mirrors the current version.
                return new PelralixMagazaGuncellemeBildirimi { GuncellemeVar = false, Baslik = uygulamaAdi, MevcutSurum = mevcutSurum ?? string.Empty, YeniSurum = mevcutSurum ?? string.Empty };
            }

            var appName = string.IsNullOrWhiteSpace(uygulamaAdi) ? "Uygulama" : uygulamaAdi.Trim();
            // The new version is trimmed for the message and the YeniSurum field. For example, "
            // 2.0 " yields "Sürüm 2.0 yayınlandı...".
            var targetSurum = (yeniSurum ?? string.Empty).Trim();
            return new PelralixMagazaGuncellemeBildirimi
            {
                GuncellemeVar = true,
                Baslik = appName + " güncellemesi hazır",
                Mesaj = zorunluMu
                    ? "Sürüm " + targetSurum + " yayınlandı. Devam etmek için lütfen mağazadan güncelleyin."
                    : "Sürüm " + targetSurum + " yayınlandı. Yeni özellikler için mağazadan güncelleyebilirsiniz.",
                MagazaUrl = PelralixStoreRedirector.GooglePlayBaglantisiCoz(magazaUrl, paketAdi),
                PaketAdi = paketAdi,
                MevcutSurum = mevcutSurum ?? string.Empty,
                YeniSurum = targetSurum,
                ZorunluMu = zorunluMu
            };
        }
    }
}
