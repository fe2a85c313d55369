/*
 * Defines one report row and the shared column layout that both report writers use. Cells turns an
 * entry's fields, its hash and its zeroed-sector count into ten text cells.
 */
using System.Globalization;
using WinRecovery.Core;

namespace WinRecovery.Recovery
{
    /// <summary>Rapordaki bir satır: kayıt, kurtarılan dosyanın SHA-256 özeti ve sıfırlanan sektör sayısı.</summary>
    public sealed class RecoveryReportRow
    {
        public IFileEntry Entry { get; set; }
        /// <summary>Dosya henüz kurtarılmadıysa null; raporda boş hücre olur.</summary>
        public string Sha256 { get; set; }
        public int ZeroedSectorCount { get; set; }
    }

    /// <summary>CSV ve HTML raporlarının ortak sütunları.</summary>
    internal static class ReportColumns
    {
        /// <summary>
        /// The order here must match the array built in Cells, because the writers pair headers and
        /// cells only by position.
        /// </summary>
        internal static readonly string[] Headers =
        {
            "Ad", "Yol", "Boyut (bayt)", "Silinmiş", "Kurtarılabilirlik", "Oluşturulma", "Değiştirilme", "Erişim", "SHA-256", "Sıfırlanan Sektör"
        };

        internal static string[] Cells(RecoveryReportRow row)
        {
            // Entry must be set, because a null Entry throws as soon as its fields are read.
            IFileEntry e = row.Entry;
            return new[]
            {
                e.Name ?? string.Empty,
                e.Path ?? string.Empty,
                e.Size.ToString(CultureInfo.InvariantCulture),
                e.Deleted ? "Evet" : "Hayır",
                e.Recovery.ToString(),
                FormatDate(e.Dates.Created),
                FormatDate(e.Dates.Modified),
                FormatDate(e.Dates.Accessed),
                row.Sha256 ?? string.Empty,
                row.ZeroedSectorCount.ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>Bilinmeyen tarih boş hücre olur.</summary>
        private static string FormatDate(System.DateTimeOffset? value)
        {
            // Invariant culture keeps the output the same under any system locale, and zzz adds
            // the offset as +hh:mm or -hh:mm.
            return value.HasValue ? value.Value.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) : string.Empty;
        }
    }
}
