using System;
using System.Text;
using WinRecovery.Carving;
using WinRecovery.Core;
using WinRecovery.Disk;

namespace WinRecovery.Preview
{
    /// <summary>
    /// Dosyanın ilk baytlarını klasik hex dökümü olarak (ofset, 16 bayt hex, ASCII) gösteren ön
    /// izleme motoru. Başlık baytları SignatureLibrary imzalarıyla karşılaştırılır ve sektörlerin
    /// 0x00 ile ezilip ezilmediği bildirilir.
    /// </summary>
    public static class HexPreviewEngine
    {
        private const int BytesPerLine = 16;

        /// <summary>
        /// Kaydın ilk maxBytes baytını (dosya daha kısaysa dosyanın tamamını) okuyup hex dökümünü üretir.
        /// </summary>
        public static PreviewResult GeneratePreview(IFileEntry entry, IBlockDevice device, int maxBytes)
        {
            string error = ReadEntryPrefix(entry, device, maxBytes, out byte[] buffer, out int bytesRead);
            if (error != null)
            {
                return new PreviewResult { Success = false, ErrorMessage = error };
            }

            // A zeroed area is still a successful read; the caller shows it as overwritten data.
            SignatureLibrary.Signature signature = MatchSignature(buffer, bytesRead);
            return new PreviewResult
            {
                Success = true,
                HeaderSignature = signature != null ? signature.Name : "Bilinmiyor",
                IsZeroFilled = VolumeGeometry.IsBufferAllZero(buffer, bytesRead),
                BytesRead = bytesRead,
                HexDump = BuildHexDump(buffer, bytesRead)
            };
        }

        /// <summary>
        /// Kaydın ilk maxBytes baytını (dosya daha kısaysa tamamını) okur; okunamazsa hata mesajı,
        /// okunursa null döner. Görsel ön izleme de bunu kullanır.
        /// </summary>
        internal static string ReadEntryPrefix(IFileEntry entry, IBlockDevice device, int maxBytes, out byte[] buffer, out int bytesRead)
        {
            buffer = null;
            bytesRead = 0;
            if (entry == null || device == null) return "Girdi veya aygıt boş.";
            if (!VolumeGeometry.HasReadableDataSource(entry)) return "Dosya boyutu veya küme bilgisi mevcut değil.";

            buffer = new byte[(int)Math.Min(entry.Size, maxBytes)];
            try
            {
                bytesRead = VolumeGeometry.ReadEntryPrefix(device, entry, buffer, buffer.Length);
            }
            catch (Exception ex)
            {
                return $"Disk okuma hatası: {ex.Message}";
            }

            return bytesRead > 0 ? null : "Sektör verisi okunamadı.";
        }

        /// <summary>
        /// İlk length bayta HeaderOffset konumunda uyan ilk imzayı döndürür; yoksa null.
        /// ImagePreviewEngine de görsel biçimini bununla tanır.
        /// </summary>
        internal static SignatureLibrary.Signature MatchSignature(byte[] data, int length)
        {
            foreach (SignatureLibrary.Signature signature in SignatureLibrary.BuiltIn)
            {
                if (signature.HeaderOffset + signature.Header.Length > length) continue;
                if (data.AsSpan(signature.HeaderOffset, signature.Header.Length).SequenceEqual(signature.Header)) return signature;
            }
            return null;
        }

        /// <summary>
        /// Her satır: 8 haneli hex ofset, 16 baytın hex değeri ve yazdırılabilir ASCII karşılığı
        /// (0x20-0x7E dışındakiler '.'). Örnek: "00000000  89 50 4E 47 ...  .PNG........IHDR".
        /// </summary>
        private static string BuildHexDump(byte[] data, int length)
        {
            var sb = new StringBuilder();
            for (int line = 0; line < length; line += BytesPerLine)
            {
                int count = Math.Min(BytesPerLine, length - line);
                sb.Append(line.ToString("X8")).Append("  ");
                for (int i = 0; i < BytesPerLine; i++)
                {
                    // A short last line is padded so its ASCII column lines up with the others.
                    sb.Append(i < count ? data[line + i].ToString("X2") + " " : "   ");
                }
                sb.Append(' ');
                for (int i = 0; i < count; i++)
                {
                    byte b = data[line + i];
                    sb.Append(b >= 0x20 && b <= 0x7E ? (char)b : '.');
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
