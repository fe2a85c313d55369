using System.Runtime.Serialization;

namespace PELRALIX.Client.Sdk.Models
{
    /// <summary>Güncelleme kontrolünün (guncelleme-kontrol) sonucu; MevcutSurum istemci tarafından doldurulur.</summary>
    [DataContract]
    public class PelralixUpdateCheckResult
    {
        [DataMember(Name = "guncellemeVarMi")] public bool HasUpdate { get; set; }
        [DataMember(Name = "yeniSurum")] public string YeniSurum { get; set; }
        [DataMember(Name = "mesaj")] public string Mesaj { get; set; }
        [DataMember(Name = "indirmeUrl")] public string IndirmeUrl { get; set; }
        [DataMember(Name = "zorunluMu")] public bool ZorunluMu { get; set; }
        [DataMember(Name = "mevcutSurum")] public string MevcutSurum { get; set; }
    }
}
