using System;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>
    /// Lisans doğrulamasının sonucu. Uygulamanın Türkçe adları, SDK'nın koyduğu değerlerin eş adlarıdır.
    /// </summary>
    public enum PelralixLicenseStatus
    {
        Unlicensed,
        Valid,
        ValidWithWarning,
        HardwareMismatch,
        ClockTampered,
        OfflineGraceExpired,
        Revoked,
        VersionEntitlementExceeded,
        DeviceLimitReached,
        Expired,
        NetworkError,

        Yok = Unlicensed,
        Iptal = Revoked,
        CihazLimitiDolu = DeviceLimitReached,
        GuncellemeHakkiBitti = VersionEntitlementExceeded,
        LisansBitti = Expired
    }

    /// <summary>Lisans sunucusunun veya çevrimdışı belgenin verdiği sonuç.</summary>
    public class PelralixLicenseCheckResult
    {
        public bool IsValid { get; set; }
        public PelralixLicenseStatus Status { get; set; }
        public string Message { get; set; }
        public string LisansTuru { get; set; }
        public int KalanGun { get; set; }
        public DateTime? GuncellemeHakkiBitis { get; set; }
        public int? HakliMaksSurumSirasi { get; set; }
        public string Token { get; set; }
        public string Mod { get; set; }
        public string Kid { get; set; }

        /// <summary>Geçerli ve ücretsiz/portable dışı bir lisans türü taşıyan sonuç Pro sayılır.</summary>
        public bool IsPro
        {
            get
            {
                return IsValid && !string.IsNullOrWhiteSpace(LisansTuru)
                    && !string.Equals(LisansTuru.Trim(), "Ucretsiz", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(LisansTuru.Trim(), "Portable", StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>Cihazda şifreli saklanan lisans kaydı.</summary>
    public class PelralixLicenseInfo
    {
        public string DeviceToken { get; set; }
        public string LisansAnahtari { get; set; }
        public string LisansTuru { get; set; }
        public string Hwid { get; set; }
        public DateTime? GuncellemeHakkiBitis { get; set; }
        public int? HakliMaksSurumSirasi { get; set; }
        public DateTime SonKontrolUtc { get; set; }
        public DateTime OfflineGecerlilikBitisUtc { get; set; }
        public string Ed25519Token { get; set; }
        public string Mod { get; set; }
        public string Kid { get; set; }
    }
}
