using System;
using System.IO;
using System.Text;
using WinRecovery.Core;
using WinRecovery.Disk;

namespace WinRecovery.Preview
{
    /// <summary>
    /// Diskin üzerindeki serbest bırakılmış (Deleted) veya kurtarılmış metin dosyalarının
    /// okunabilir içeriğini render etmek için kullanılan metin ön izleme motoru.
    /// Dosyanın veri sektörlerinden okunan bytearray'i UTF-8, UTF-16LE, UTF-16BE veya Windows-1254 (Türkçe)
    /// encoding tiplerine göre byte-order-mark (BOM) analizi ve fallback ayrıştırıcı ile çözümler.
    /// </summary>
    public static class TextPreviewEngine
    {
        /// <summary>
        /// Metin ön izlemesi için okunacak maksimum byte snapshot'ı (64 KB).
        /// Çok büyük .log dosyaları veya ASCII/CSV dosyaları UI thread'ini donduracak 
        /// ölçüde string allocation akışı oluşturmasını önler.
        /// </summary>
        private const int MaxTextReadBytes = 65536; // 64 KB log, CSV ve konfigürasyon snapshot'ları için optimize edilmiş güvenli tampon

        /// <summary>
        /// Belirtilen dosyanın uzantısının metin/kod tabanlı ayrıştırmayı destekleyip desteklemediğini doğrular.
        /// </summary>
        public static bool IsSupportedTextExtension(string filename)
        {
            // Null, empty or whitespace names have no extension to test and count as non-text.
            if (string.IsNullOrWhiteSpace(filename)) return false;

            // Only the last extension is compared, lowercased with the invariant culture.
            // "Notes.TXT" matches and "a.txt.bak" does not. On .NET Framework, Path.GetExtension
            // throws ArgumentException for names with invalid path characters.
            string ext = Path.GetExtension(filename).ToLowerInvariant();
            switch (ext)
            {
                case ".txt":
                case ".log":
                case ".csv":
                case ".cfg":
                case ".cmd":
                case ".css":
                case ".cpp":
                case ".xml":
                case ".sql":
                case ".ini":
                case ".bat":
                case ".ps1":
                case ".htm":
                case ".yml":
                case ".env":
                case ".json":
                case ".conf":
                case ".html":
                case ".yaml":
                case ".js":
                case ".ts":
                case ".cs":
                case ".py":
                case ".md":
                case ".c":
                case ".h":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Hedef dosyanın metin verilerinin ilk 64 KB'lık kısmını okuyup çözümler.
        /// </summary>
        public static TextPreviewResult GenerateTextPreview(IFileEntry entry, IBlockDevice device)
        {
            if (entry == null || device == null)
            {
                return new TextPreviewResult
                {
                    Success = false,
                    ErrorMessage = "Girdi veya aygıt boş."
                };
            }

            // Either the entry name or its full path may carry the extension. The match is also
            // copied into failure results, so the caller can still treat the entry as text.
            bool extensionMatch = IsSupportedTextExtension(entry.Name) || IsSupportedTextExtension(entry.Path);

            if (!VolumeGeometry.HasReadableDataSource(entry))
            {
                return new TextPreviewResult
                {
                    Success = false,
                    IsTextFile = extensionMatch,
                    ErrorMessage = "Dosya boyutu veya küme bilgisi mevcut değil."
                };
            }

            // At most 64 KB is read: a 10 KB file reads 10240 bytes, and a 1 MB file reads 65536.
            int readSize = (int)Math.Min(entry.Size, MaxTextReadBytes);
            byte[] buffer = new byte[readSize];
            int bytesRead = 0;

            try
            {
                bytesRead = VolumeGeometry.ReadEntryPrefix(device, entry, buffer, readSize);
            }
            catch (Exception ex)
            {
                return new TextPreviewResult
                {
                    Success = false,
                    IsTextFile = extensionMatch,
                    ErrorMessage = $"Disk okuma hatası: {ex.Message}"
                };
            }

            if (bytesRead <= 0)
            {
                return new TextPreviewResult
                {
                    Success = false,
                    IsTextFile = extensionMatch,
                    ErrorMessage = "Sektör verisi okunamadı."
                };
            }

            // Zero-filled (0x00) kontrolü
            bool allZeros = true;
            for (int i = 0; i < bytesRead; i++)
            {
                if (buffer[i] != 0)
                {
                    allZeros = false;
                    break;
                }
            }

            // This runs before the binary heuristic, so a fully zeroed area is reported as
            // overwritten or blank rather than as binary data.
            if (allZeros)
            {
                return new TextPreviewResult
                {
                    Success = false,
                    IsTextFile = extensionMatch,
                    IsZeroFilled = true,
                    ErrorMessage = "Metin sektörleri 0x00 ile dolu (Veri ezilmiş veya boş)."
                };
            }

            // Binary dosya sezgisi (null karakterlerin oranı)
            int nullCount = 0;
            // Only the first 1024 bytes are sampled for zero bytes.
            int sampleSize = Math.Min(bytesRead, 1024);
            for (int i = 0; i < sampleSize; i++)
            {
                if (buffer[i] == 0) nullCount++;
            }

            // BOM olmayan fakat null byte oranı yüksek olanları reddet
            bool hasNoUtf16Bom = !(bytesRead >= 2 && ((buffer[0] == 0xFF && buffer[1] == 0xFE) || (buffer[0] == 0xFE && buffer[1] == 0xFF)));
            // Data is rejected as binary only when all of these hold: it has no UTF-16 BOM, the
            // sample has more than 5 zero bytes, and the extension is not in the text list. A
            // listed extension always reaches decoding. UTF-16 text has many zero bytes, which is
            // why a UTF-16 BOM exempts it.
            if (hasNoUtf16Bom && nullCount > 5 && !extensionMatch)
            {
                return new TextPreviewResult
                {
                    Success = false,
                    IsTextFile = false,
                    ErrorMessage = "Dosya metin değil, ikili (binary) veri içeriyor."
                };
            }

            // Encoding Çözümleme
            string decodedText = DecodeText(buffer, bytesRead, out string encodingName);

            int lineCount = 0;
            if (!string.IsNullOrEmpty(decodedText))
            {
                foreach (char c in decodedText)
                {
                    if (c == '\n') lineCount++;
                }
                // The count is newlines plus one, so "a\nb" and "a\n" both give 2. An empty decode
                // gives 0.
                lineCount++;
            }

            return new TextPreviewResult
            {
                Success = true,
                IsTextFile = true,
                Content = decodedText,
                EncodingName = encodingName,
                LineCount = lineCount,
                CharacterCount = decodedText?.Length ?? 0,
                IsZeroFilled = false
            };
        }

        /// <summary>
        /// The BOM checks must run before the strict UTF-8 attempt. UTF-16 text made of ASCII
        /// characters is mostly valid UTF-8, since zero bytes are legal there, and would decode
        /// with embedded NUL characters.
        /// </summary>
        private static string DecodeText(byte[] buffer, int length, out string encodingName)
        {
            // 1. UTF-8 BOM (EF BB BF)
            if (length >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
            {
                encodingName = "UTF-8 (BOM)";
                // The three BOM bytes are skipped so the mark does not appear in the content.
                return Encoding.UTF8.GetString(buffer, 3, length - 3);
            }

            // 2. UTF-16 LE BOM (FF FE)
            if (length >= 2 && buffer[0] == 0xFF && buffer[1] == 0xFE)
            {
                encodingName = "UTF-16 LE (Unicode)";
                return Encoding.Unicode.GetString(buffer, 2, length - 2);
            }

            // 3. UTF-16 BE BOM (FE FF)
            if (length >= 2 && buffer[0] == 0xFE && buffer[1] == 0xFF)
            {
                encodingName = "UTF-16 BE (Big Endian)";
                return Encoding.BigEndianUnicode.GetString(buffer, 2, length - 2);
            }

            // 4. UTF-8 geçerlilik sınaması (UTF-8 Strict)
            try
            {
                // The second argument makes invalid byte sequences throw instead of becoming
                // U+FFFD. That exception is what sends non-UTF-8 data to the fallback below.
                var utf8Strict = new UTF8Encoding(false, true);
                string result = utf8Strict.GetString(buffer, 0, length);
                encodingName = "UTF-8";
                return result;
            }
            catch (Exception)
            {
                // 5. ANSI / Windows-1254 (Türkçe) veya ASCII Fallback
                encodingName = "ANSI / Windows-1254";
                // On .NET Framework, Encoding.Default is the system ANSI code page and replaces
                // bytes it cannot map instead of throwing.
                return Encoding.Default.GetString(buffer, 0, length);
            }
        }
    }
}
