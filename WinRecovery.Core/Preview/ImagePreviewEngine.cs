using System;
using System.IO;
using WinRecovery.Carving;
using WinRecovery.Core;
using WinRecovery.Disk;

namespace WinRecovery.Preview
{
    /// <summary>
    /// Silinmiş veya bulunmuş görsel dosyalarının baytlarını, arayüzün (WPF) çözümleyebileceği
    /// biçimlerde (JPEG, PNG, GIF, BMP, TIFF, ICO) okuyup döndüren görsel ön izleme motoru.
    /// </summary>
    public static class ImagePreviewEngine
    {
        /// <summary>
        /// Görsel ön izlemesi için okunacak en büyük bayt sayısı (50 MB, SignatureLibrary'deki en
        /// büyük görsel sınırı). Daha büyük dosyaların yalnızca bu kadarı okunur.
        /// </summary>
        private const int MaxImageReadBytes = 50 * 1024 * 1024;

        /// <summary>WPF'in çözebildiği biçimlerin SignatureLibrary Id'leri: JPEG, PNG, GIF87a, GIF89a, BMP, TIFF (II), TIFF (MM), ICO.</summary>
        private static readonly ushort[] DecodableSignatureIds = { 1, 2, 4, 5, 6, 7, 8, 29 };

        /// <summary>
        /// Ad veya tam yolun son uzantısının desteklenen görsel biçimlerinden biri olup olmadığını
        /// (büyük/küçük harf duyarsız) denetler.
        /// </summary>
        public static bool IsSupportedImageExtension(string nameOrPath)
        {
            if (string.IsNullOrWhiteSpace(nameOrPath)) return false;

            string ext = Path.GetExtension(nameOrPath).ToLowerInvariant();
            switch (ext)
            {
                case ".jpg":
                case ".jpeg":
                case ".png":
                case ".gif":
                case ".bmp":
                case ".tif":
                case ".tiff":
                case ".ico":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Kaydın baytlarını okur; okunamayan, 0x00 ile ezilmiş veya başlığı desteklenen bir görsel
        /// imzasına uymayan dosyada Success false ve bir hata mesajı döner.
        /// </summary>
        public static ImagePreviewResult GenerateImagePreview(IFileEntry entry, IBlockDevice device)
        {
            string error = HexPreviewEngine.ReadEntryPrefix(entry, device, MaxImageReadBytes, out byte[] buffer, out int bytesRead);
            if (error != null)
            {
                return new ImagePreviewResult { Success = false, ErrorMessage = error };
            }

            if (VolumeGeometry.IsBufferAllZero(buffer, bytesRead))
            {
                return new ImagePreviewResult { Success = false, ErrorMessage = "Görsel sektörleri 0x00 ile dolu (Veri ezilmiş veya boş)." };
            }

            SignatureLibrary.Signature signature = HexPreviewEngine.MatchSignature(buffer, bytesRead);
            if (signature == null || Array.IndexOf(DecodableSignatureIds, signature.Id) < 0)
            {
                return new ImagePreviewResult { Success = false, ErrorMessage = "Dosya başlığı desteklenen bir görsel biçimine ait değil." };
            }

            // A short read (the data ended early on the device) returns only the bytes read.
            if (bytesRead < buffer.Length) Array.Resize(ref buffer, bytesRead);
            return new ImagePreviewResult { Success = true, ImageData = buffer };
        }
    }
}
