using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using WinRecovery.Core;
using WinRecovery.Disk;
using WinRecovery.Security;

namespace WinRecovery.Recovery
{
    /// <summary>
    /// Bulunan bir dosya kaydını hedef klasöre tam boyutuyla yazar. Veri, VolumeGeometry'deki
    /// okuyucularla aynı sırayla aranır: resident veri, extent listesi, ham bayt ofseti, küme başlangıcı.
    /// Okunamayan sektörler 0x00 ile doldurulup sayılır; yazılan verinin SHA-256 özeti döndürülür.
    /// </summary>
    public static class RecoveryEngine
    {
        /// <summary>Tek seferde okunup yazılan blok (1 MiB); okuma hatasında blok sektör sektör yeniden okunur.</summary>
        private const int ChunkBytes = 1024 * 1024;

        /// <summary>Windows dosya adlarında bulunamayan karakterler (0-31 arası kontrol karakterleri ayrıca elenir).</summary>
        private static readonly char[] InvalidNameChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        /// <summary>
        /// Kaydı targetDirectory altına (istenirse kaydın klasör yoluyla) yazar. Aynı adda dosya
        /// varsa ada " (1)", " (2)"... eklenir. Veri kaynağı olmayan kayıtta
        /// InvalidOperationException fırlatır.
        /// </summary>
        public static void RecoverFile(IFileEntry entry, IBlockDevice device, string targetDirectory, bool preserveDirectoryStructure, BadSectorMap badSectorMap, out string sha256, out int zeroedSectorCount)
        {
            WinRecoveryEngineGuard.AcquireSession();

            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!VolumeGeometry.HasReadableDataSource(entry))
            {
                throw new InvalidOperationException($"'{entry?.Name}' kurtarılamıyor: dosyanın boyutu veya veri konumu (küme, extent, resident veri, ham ofset) bilinmiyor.");
            }

            string folder = targetDirectory;
            if (preserveDirectoryStructure)
            {
                folder = Path.Combine(folder, GetRelativeFolder(entry));
            }
            Directory.CreateDirectory(folder);
            string outputPath = GetFreePath(folder, SanitizeName(entry.Name));

            int zeroed = 0;
            using (var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                byte[] buffer = new byte[ChunkBytes];
                var ext = entry as IExtendedFileEntry;
                if (ext != null && ext.ResidentData != null && ext.ResidentData.Length > 0)
                {
                    int n = (int)Math.Min(entry.Size, ext.ResidentData.Length);
                    output.Write(ext.ResidentData, 0, n);
                    hash.AppendData(ext.ResidentData, 0, n);
                }
                else if (ext != null && ext.Extents != null && ext.Extents.Count > 0)
                {
                    // Extents are written in list order up to Size, so the slack of the last
                    // cluster is not written; extents that end short of Size leave the file
                    // shorter, as in VolumeGeometry's readers. Sparse extents become zeros without
                    // being counted. An extent outside the device is read as unreadable sectors,
                    // and the extents after it are still written.
                    long remaining = entry.Size;
                    for (int i = 0; i < ext.Extents.Count && remaining > 0; i++)
                    {
                        DataExtent extent = ext.Extents[i];
                        if (extent.Length <= 0) continue;
                        long take = Math.Min(extent.Length, remaining);
                        zeroed += CopyRange(device, extent.ByteOffset, take, extent.IsSparse, badSectorMap, buffer, output, hash);
                        remaining -= take;
                    }
                }
                else
                {
                    // The raw offset and the cluster start both treat the file as contiguous on
                    // the device. A cluster that maps to no offset (-1) is read as unreadable.
                    long start = ext != null && ext.RawByteOffset.HasValue && ext.RawByteOffset.Value >= 0
                        ? ext.RawByteOffset.Value
                        : VolumeGeometry.ClusterToByteOffset(device, entry.ClusterStart);
                    zeroed = CopyRange(device, start, entry.Size, false, badSectorMap, buffer, output, hash);
                }

                sha256 = Convert.ToHexStringLower(hash.GetHashAndReset());
            }

            zeroedSectorCount = zeroed;
        }

        /// <summary>
        /// Aygıtın offset'inden başlayan length baytı bloklar halinde yazar; okunamayan sektör
        /// sayısını döndürür.
        /// </summary>
        private static int CopyRange(IBlockDevice device, long offset, long length, bool sparse, BadSectorMap map, byte[] buffer, Stream output, IncrementalHash hash)
        {
            long sectorSize = SectorSizeOf(device);
            int zeroed = 0;
            long done = 0;
            while (done < length)
            {
                int want = (int)Math.Min(buffer.Length, length - done);
                long at = offset + done;
                if (sparse || offset < 0)
                {
                    Array.Clear(buffer, 0, want);
                    // A range that maps to no device offset is unreadable as a whole; sparse
                    // zeros are data and are not counted.
                    if (!sparse) zeroed += (int)((want + sectorSize - 1) / sectorSize);
                }
                else
                {
                    // The whole chunk is tried without the map first, because a failed read
                    // records its entire range as bad. Only what failed is then retried sector by
                    // sector, and only those sector reads go into the map.
                    int got = BlockDeviceExtensions.ReadUnalignedWithTimeout(device, at, buffer, want);
                    if (got < want) zeroed += ReadBySector(device, at + got, buffer, got, want - got, map);
                }

                output.Write(buffer, 0, want);
                hash.AppendData(buffer, 0, want);
                done += want;
            }
            return zeroed;
        }

        /// <summary>
        /// count baytı aygıt sektör sınırlarında parçalara bölerek buffer[index..] içine okur;
        /// okunamayan her parça 0x00 ile doldurulur ve bir sektör olarak sayılır.
        /// </summary>
        private static int ReadBySector(IBlockDevice device, long offset, byte[] buffer, int index, int count, BadSectorMap map)
        {
            long sectorSize = SectorSizeOf(device);
            byte[] sector = new byte[sectorSize];
            int zeroed = 0;
            while (count > 0)
            {
                // Each piece ends at the next sector boundary of the device. Example: 512-byte
                // sectors and offset 1000 give a first piece of 24 bytes.
                int piece = (int)Math.Min(count, sectorSize - offset % sectorSize);
                int got = BlockDeviceExtensions.ReadUnalignedWithTimeout(device, offset, sector, piece, 2000, map);
                if (got == piece)
                {
                    Buffer.BlockCopy(sector, 0, buffer, index, piece);
                }
                else
                {
                    Array.Clear(buffer, index, piece);
                    zeroed++;
                }
                offset += piece;
                index += piece;
                count -= piece;
            }
            return zeroed;
        }

        private static long SectorSizeOf(IBlockDevice device)
        {
            return device.SectorSize > 0 ? device.SectorSize : 512;
        }

        /// <summary>
        /// Kaydın klasör yolu. Path çoğu dosya sisteminde dosya adıyla biter (\docs\a.txt); o son
        /// parça atılır. Derin tarama kayıtlarında Path yalnızca klasördür (\Carved\jpg).
        /// </summary>
        private static string GetRelativeFolder(IFileEntry entry)
        {
            string[] parts = (entry.Path ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            int count = parts.Length;
            if (count > 0 && string.Equals(parts[count - 1], entry.Name, StringComparison.Ordinal)) count--;

            string folder = string.Empty;
            for (int i = 0; i < count; i++)
            {
                // "." and ".." would leave the target folder, so they are dropped.
                if (parts[i] == "." || parts[i] == "..") continue;
                folder = Path.Combine(folder, SanitizeName(parts[i]));
            }
            return folder;
        }

        /// <summary>
        /// Windows'un kabul etmediği karakterleri '_' yapar; sondaki nokta ve boşlukları (Windows
        /// bunları siler) atar. Boş kalan ad "_" olur.
        /// </summary>
        private static string SanitizeName(string name)
        {
            var sb = new StringBuilder(name ?? string.Empty);
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] < 32 || Array.IndexOf(InvalidNameChars, sb[i]) >= 0) sb[i] = '_';
            }
            string clean = sb.ToString().TrimEnd('.', ' ');
            return clean.Length == 0 ? "_" : clean;
        }

        /// <summary>Hedefte aynı adda dosya veya klasör varsa "ad (1).uzanti", "ad (2).uzanti"... denenir.</summary>
        private static string GetFreePath(string folder, string fileName)
        {
            string path = Path.Combine(folder, fileName);
            string stem = Path.GetFileNameWithoutExtension(fileName);
            string extension = Path.GetExtension(fileName);
            for (int i = 1; File.Exists(path) || Directory.Exists(path); i++)
            {
                path = Path.Combine(folder, $"{stem} ({i}){extension}");
            }
            return path;
        }
    }
}
