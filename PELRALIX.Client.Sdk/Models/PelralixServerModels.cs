using System;
using System.Runtime.Serialization;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>Sponsor kampanyası; sunucu JSON'u ve istemcinin yerel önbelleği.</summary>
    [DataContract]
    public class PelralixSponsorData
    {
        [DataMember(Name = "aktifKampanyaVarMi")] public bool AktifKampanyaVarMi { get; set; }
        [DataMember(Name = "kampanyaId")] public string KampanyaId { get; set; }
        [DataMember(Name = "medyaUrl")] public string MedyaUrl { get; set; }
        [DataMember(Name = "gorselBase64")] public string GorselBase64 { get; set; }
        [DataMember(Name = "mobilDikeyMedyaUrl")] public string MobilDikeyMedyaUrl { get; set; }
        [DataMember(Name = "mobilDikeyGorselBase64")] public string MobilDikeyGorselBase64 { get; set; }
        [DataMember(Name = "videoMu")] public bool VideoMu { get; set; }

        // Aşağıdakiler istemci tarafından önbelleğe yazılır.
        [DataMember(Name = "sonSenkronizasyonUtc")] public DateTime SonSenkronizasyonUtc { get; set; }
        [DataMember(Name = "yerelGorselYolu")] public string YerelGorselYolu { get; set; }
        [DataMember(Name = "yerelMobilDikeyGorselYolu")] public string YerelMobilDikeyGorselYolu { get; set; }
    }

    /// <summary>Uygulama durum kontrolünün (durum-kontrol) sonucu.</summary>
    [DataContract]
    public class PelralixAppStatusResult
    {
        [DataMember(Name = "aktifMi")] public bool AktifMi { get; set; }
        [DataMember(Name = "durum")] public string Durum { get; set; }
        [DataMember(Name = "kapatilsinMi")] public bool KapatilsinMi { get; set; }
        [DataMember(Name = "zorunluGuncellemeMi")] public bool ZorunluGuncellemeMi { get; set; }
        [DataMember(Name = "mesaj")] public string Mesaj { get; set; }
        [DataMember(Name = "yonlendirmeUrl")] public string YonlendirmeUrl { get; set; }
    }
}
