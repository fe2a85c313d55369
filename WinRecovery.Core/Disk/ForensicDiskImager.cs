using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinRecovery.Core;
// WinRecoveryEngineGuard Security klasöründe
using WinRecovery.Security; 

namespace WinRecovery.Disk
{
    /// <summary>
    /// Adli düzeyde disk imajlama işleminin sonucu: başarı durumu, hata mesajı,
    /// yazılan toplam bayt, bozuk sektör sayısı ve hedef dosya yolu.
    /// </summary>
    public sealed class ImageCreationResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public long TotalBytesWritten { get; set; }
        public long BadSectorCount { get; set; }
        public string OutputPath { get; set; }
    }

    public static class ForensicDiskImager
    {
        /// <summary>
        /// Diski bloklar halinde okur. 
        /// Bir okuma hatası veya zaman aşımı oluşursa okumayı iptal etmez, 
        /// o sektörü sıfırlarla (0x00) doldurarak (padding) "Bozuk Sektör Toleransı" uygular.
        /// </summary>
        public static async Task<ImageCreationResult> CreateImageAsync(IBlockDevice sourceDevice, string outputPath, BadSectorMap badSectorMap, IProgress<int> progress, CancellationToken ct)
        {
            // This runs before the argument checks, so it is reached even for calls that end in an
            // error result.
            WinRecoveryEngineGuard.AcquireSession();

            if (sourceDevice == null) return new ImageCreationResult { Success = false, ErrorMessage = "Kaynak sürücü boş." };
            if (string.IsNullOrWhiteSpace(outputPath)) return new ImageCreationResult { Success = false, ErrorMessage = "Hedef dosya yolu belirtilmedi." };

            long totalBytes = sourceDevice.TotalBytes;
            if (totalBytes <= 0) return new ImageCreationResult { Success = false, ErrorMessage = "Kaynak sürücü boyutu geçersiz veya 0 bayt." };

            // Blok tabanlı (Block-based) imaj okuyucu
            return await Task.Run(() =>
            {
                long bytesWritten = 0;
                long badSectors = 0;

                // İmaj büyük boyutlu olabileceğinden 2 MB'lık bir okuma bloğu kullanılır
                int chunkSize = 2 * 1024 * 1024; 
                byte[] dataBuffer = new byte[chunkSize];
                // Nothing ever writes into this buffer, so it stays all zeros and supplies the
                // fill for unreadable sectors.
                byte[] paddingBuffer = new byte[chunkSize];

                try
                {
                    // FileMode.Create truncates an existing file at outputPath. WriteThrough asks
                    // the OS to push each write to the device instead of holding it in cache.
                    using (FileStream fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough))
                    {
                        long currentOffset = 0;
                        
                        while (currentOffset < totalBytes)
                        {
                            // The token is checked only between chunks, and here cancellation
                            // returns a result instead of throwing. A token already cancelled
                            // before the task starts makes Task.Run's task cancelled, so the await
                            // throws.
                            if (ct.IsCancellationRequested)
                            {
                                return new ImageCreationResult { Success = false, ErrorMessage = "İşlem kullanıcı tarafından iptal edildi.", TotalBytesWritten = bytesWritten, BadSectorCount = badSectors, OutputPath = outputPath };
                            }

                            // The last chunk is shorter. For example, a 5 MB source is read as 2
                            // MB, 2 MB, then 1 MB.
                            int toRead = (int)Math.Min(chunkSize, totalBytes - currentOffset);

                            // Bloğu zaman aşımıyla okumaya çalış (bozuk sektör haritası dahil)
                            int bytesRead = 0;
                            try
                            {
                                // Each attempt gets 1500 ms. Any exception is handled the same way
                                // as a zero-byte read.
                                bytesRead = BlockDeviceExtensions.ReadUnalignedWithTimeout(sourceDevice, currentOffset, dataBuffer, toRead, 1500, badSectorMap);
                            }
                            catch
                            {
                                bytesRead = 0;
                            }

                            if (bytesRead > 0)
                            {
                                fs.Write(dataBuffer, 0, bytesRead);
                                bytesWritten += bytesRead;
                                // The offset advances by the bytes actually read, so after a short
                                // read the next pass starts at the first unread byte.
                                currentOffset += bytesRead;
                            }
                            else
                            {
                                // Bozuk Sektör Toleransı:
                                // Okuma hatası veya süre aşımı durumunda imajdaki byte hizalamasını bozmamak için
                                // okunamayan sektörü 0x00 ile doldururuz.
                                badSectors++;
                                // Only one sector is padded per failure, and the next pass retries
                                // a full chunk from the following sector. The sector size falls
                                // back to 512 when it is not positive. The pad is capped at the
                                // remaining bytes, so the image never grows past totalBytes.
                                int padLength = (int)Math.Min(sourceDevice.SectorSize > 0 ? sourceDevice.SectorSize : 512, totalBytes - currentOffset);
                                fs.Write(paddingBuffer, 0, padLength);
                                
                                bytesWritten += padLength;
                                currentOffset += padLength;
                            }

                            // İlerleme Durumu (Progress UI) bildirimi
                            if (progress != null)
                            {
                                // Integer percentage of bytes processed. For example, 1 GB done of
                                // 4 GB reports 25. It reaches 100 only after the last byte.
                                int percent = (int)((currentOffset * 100) / totalBytes);
                                progress.Report(percent);
                            }
                        }

                        fs.Flush();
                    }

                    return new ImageCreationResult
                    {
                        Success = true,
                        TotalBytesWritten = bytesWritten,
                        BadSectorCount = badSectors,
                        OutputPath = outputPath
                    };
                }
                catch (Exception ex)
                {
                    // A partially written image stays at outputPath. The counts show the progress
                    // made before the exception.
                    return new ImageCreationResult { Success = false, ErrorMessage = "İmaj oluşturma hatası: " + ex.Message, TotalBytesWritten = bytesWritten, BadSectorCount = badSectors, OutputPath = outputPath };
                }
            }, ct);
        }

        /// <summary>
        /// Hızlı sağlık testi. Boot sektörünü ve 1024 ofsetindeki sektörü zaman aşımıyla okuyarak
        /// diskin erişim kararlılığını kontrol eder.
        /// </summary>
        public static bool QuickHealthCheck(IBlockDevice device, out string reason)
        {
            reason = string.Empty;
            // A null device reports healthy, with an empty reason.
            if (device == null) return true; // Test edilemiyorsa tolerans göster

            try
            {
                // The same buffer serves both reads. Its contents are never inspected; only
                // whether any bytes came back is checked.
                byte[] testSector = new byte[512];
                // Sektör 0'ı testSector olarak zaman aşımıyla (1000ms) oku
                int bytes = BlockDeviceExtensions.ReadUnalignedWithTimeout(device, 0, testSector, 512, 1000, null);
                if (bytes <= 0)
                {
                    reason = "Sektör 0 (Boot Sektörü) okunamadı veya zaman aşımına uğradı.";
                    return false;
                }

                // 1024 ofsetindeki sektörün kontrolü
                int sector1024Bytes = BlockDeviceExtensions.ReadUnalignedWithTimeout(device, 1024, testSector, 512, 1000, null);
                // This second read starts at byte 1024, the third 512-byte sector.
                if (sector1024Bytes <= 0)
                {
                    reason = "Bölüm başlangıç sektörleri yanıt vermiyor.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }
    }
}
