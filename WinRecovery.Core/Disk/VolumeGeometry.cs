/*
 * Turns file records into bytes on a block device and samples those bytes for zero content.
 * ClusterToByteOffset detects the file system from the boot sector or the structure at offset 1024
 * and maps a cluster number to a device byte offset. ReadEntryPrefix and ReadEntrySlice pick a
 * data source per record (resident bytes, extents, raw offset or cluster) and read through
 * BlockDeviceExtensions.ReadUnaligned. IsEntryZeroFilled and GetZeroFilledRatio build on those
 * reads. The public reading and mapping methods call WinRecoveryEngineGuard.AcquireSession before
 * doing any work.
 */
using System;
using IO = System.IO;
using System.Collections.Generic;
using System.Linq;
using WinRecovery.Core;
using WinRecovery.Security;

namespace WinRecovery.Disk
{
    /// <summary>
    /// cluster_number -> byte_offset dönüşümü, cihazın başındaki boot sector'ün
    /// (ve gerekirse 1024 ofsetindeki superblock / volume header'ın) doğrudan okunmasıyla yapılır.
    ///
    /// Bu sınıf, dosya sisteminin küme boyutunu (BytesPerSector * SectorsPerCluster)
    /// disk üzerinden hesaplar. NTFS, FAT (12/16/32), exFAT, ext2/3/4 ve HFS+
    /// imzalarını tanır; hiçbiri tutmazsa 4 KB'lık genel varsayılana düşer.
    /// </summary>
    public static class VolumeGeometry
    {
        // Yalnızca boot sector'e (offset 0) ve 1024 ofsetindeki yapıya dayanıyoruz;
        // tüm cihaz taranmaz. Tüm aygıt tiplerinde geçerlidir.
        public static long ClusterToByteOffset(IBlockDevice device, long clusterStart)
        {
            // The boot sector is read again on every call; nothing is cached between calls.
            WinRecoveryEngineGuard.AcquireSession();

            // -1 means no usable offset; callers treat any negative result as nothing to read.
            if (device == null || clusterStart < 0)
                return -1;

            // Adli düzey ve sektör hizalamasına dikkat eden VBS okuması (read-only, IBlockDevice sözleşmesine uygun).
            try
            {
                // --- NTFS Boot Sektörü (OEM = "NTFS    " @ 0x03) ---
                if (device.TotalBytes >= 512)
                {
                    byte[] boot = new byte[512];
                    // A short read skips all boot-sector checks, and detection moves on to the
                    // structure at offset 1024.
                    if (BlockDeviceExtensions.ReadUnaligned(device, 0, boot, 512) >= 512)
                    {
                        if (boot[3] == (byte)'N' && boot[4] == (byte)'T' && boot[5] == (byte)'F' && boot[6] == (byte)'S')
                        {
                            // Little-endian BytesPerSector at 0x0B, with zero replaced by 512.
                            // With 512 bytes and 8 sectors per cluster, cluster 100 maps to 100 *
                            // 4096 = 409600.
                            long bps = (long)(boot[11] | (boot[12] << 8));
                            if (bps == 0) bps = 512;

                            long spc = (long)boot[13];
                            if (spc == 0) spc = 8;

                            return clusterStart * (bps * spc);
                        }
                        // --- exFAT @ 0x03 = "EXFAT   " ---
                        if (boot[3] == (byte)'E' && boot[4] == (byte)'X' && boot[5] == (byte)'F' && boot[6] == (byte)'A' && boot[7] == (byte)'T')
                        {
                            int bsBits = (int)boot[108];      // BytesPerSectorShift @ 0x6C
                            int spcBits = (int)boot[109];     // SectorsPerClusterShift @ 0x6D
                            if (bsBits >= 9 && bsBits <= 21 && spcBits >= 0 && bsBits + spcBits <= 25)
                            {
                                // On exFAT the cluster heap starts at cluster 2, so lower numbers
                                // have no data location.
                                if (clusterStart < 2) return -1;
                                long bytesPerSector = (long)1 << bsBits;
                                long bytesPerCluster = (long)1 << (bsBits + spcBits);
                                uint clusterHeapOffsetInSectors = BitConverter.ToUInt32(boot, 88); // @ 0x58
                                // Example: heap at sector 2048, bsBits 9, spcBits 3. Cluster 5
                                // maps to 2048*512 + 3*4096 = 1060864.
                                return (long)clusterHeapOffsetInSectors * bytesPerSector + (clusterStart - 2L) * bytesPerCluster;
                            }
                        }

                        // --- FAT12/16/32 (boot sektörü 55 AA imzası ve FAT imzası/geometri kontrolü ile) ---
                        if (boot[510] == 0x55 && boot[511] == 0xAA)
                        {
                            long bps = (long)(boot[11] | (boot[12] << 8)); // @ 0x0B BytesPerSector
                            long spc = (long)boot[13];                     // @ 0x0D SectorsPerCluster
                            long rsv = (long)(boot[14] | (boot[15] << 8)); // @ 0x0E Reserved sectors
                            long nf = (long)boot[16];                      // @ 0x10 Number of FATs
                            long rde = (long)(boot[17] | (boot[18] << 8)); // @ 0x11 Root Dir Entry Count
                            long fatSize16 = (long)(boot[22] | (boot[23] << 8)); // @ 0x16 FAT size in sectors
                            long fatSize32 = (long)BitConverter.ToUInt32(boot, 36); // @ 0x24 FAT32 FAT size

                            // Either a FAT type label at the FAT12/16 or FAT32 position, or a
                            // plausible geometry, is enough to treat the volume as FAT.
                            bool hasFat = (boot[54] == 'F' && boot[55] == 'A' && boot[56] == 'T') || (boot[82] == 'F' && boot[83] == 'A' && boot[84] == 'T');   // "FAT12/16" veya "FAT32   "
                            bool validBps = bps >= 512 && bps <= 4096 && (bps & (bps - 1)) == 0;  // 2'nin kuvveti
                            bool validSpc = spc >= 1 && spc <= 128 && (spc & (spc - 1)) == 0;     // 2'nin kuvveti
                            bool validNf = nf >= 1 && nf <= 4;
                            bool validGeometry = validBps && validSpc && rsv > 0 && validNf && (fatSize16 > 0 || fatSize32 > 0);

                            if (hasFat || validGeometry)
                            {
                                if (clusterStart < 2) return -1; // FAT'ta cluster >= 2 daima
                                if (bps == 0) bps = 512;
                                if (spc == 0) spc = 8;
                                
                                // The 16-bit FAT size wins when it is nonzero; the 32-bit field is
                                // used only when it is zero.
                                long fatSizeSectors = fatSize16 > 0 ? fatSize16 : fatSize32;

                                // Rounds the root directory size up to whole sectors: 512 entries
                                // * 32 bytes on 512-byte sectors gives 32 sectors. FAT32 stores 0
                                // entries and gets 0 sectors.
                                long rootDirSectors = rde == 0 ? 0 : ((rde * 32) + bps - 1) / bps;
                                long dataSector = rsv + (nf * fatSizeSectors) + rootDirSectors;
                                
                                // Example: bps 512, spc 4, 32 reserved sectors, 2 FATs of 1000
                                // sectors, no root directory. The data area starts at sector 2032
                                // (byte 1040384), and cluster 10 adds 8 * 2048, giving 1056768.
                                return (dataSector * bps) + (clusterStart - 2L) * (bps * spc);
                            }
                        }

                    }
                }

                // 2048 bytes are needed because the structure read here occupies bytes 1024 to
                // 2047.
                if (device.TotalBytes >= 2048)
                {
                    // --- ext2/3/4 Superblock @ 1024 (0xEF53 magic) ---
                    byte[] sb = new byte[1024];
                    if (BlockDeviceExtensions.ReadUnaligned(device, 1024, sb, 1024) >= 1024)
                    {
                        // The ext magic 0xEF53 is stored little-endian at byte 56 of the
                        // superblock.
                        if (sb[56] == 0x53 && sb[57] == 0xEF)                           // magic
                        {
                            uint logBlockSize = BitConverter.ToUInt32(sb, 24);       // @ 0x18
                            if (logBlockSize <= 16)
                            {
                                // The block size is 1024 shifted left by the stored value; a value
                                // of 2 gives 4096, so cluster 10 maps to 40960. Values over 16 are
                                // not used as a shift.
                                long blockSize = 1024L << (int)logBlockSize;
                                return clusterStart * blockSize;
                            }
                        }
                        // --- HFS+ Volume Header @ 1024 ("H+" = 0x482B, "HX" = 0x4858) ---
                        if (sb[0] == (byte)'H')
                        {
                            if (sb[1] == (byte)'+' || sb[1] == (byte)'X')
                            {
                                // The HFS+ block size is big-endian at offset 40 of the volume
                                // header, and zero falls back to 4096.
                                uint blockSize = ((uint)sb[40] << 24) | ((uint)sb[41] << 16) | ((uint)sb[42] << 8) | (uint)sb[43];
                                if (blockSize == 0) blockSize = 4096;
                                return clusterStart * blockSize; // HFS+ allocation block boyutu
                            }
                        }
                    }
                }
            }
            catch { }

            // Dosya sistemi tespit edilemezse (boot sector okunamadı / bilinmeyen dosya sistemi)
            // varsayılan olarak 4096 byte'lık küme faktörü kullanılır.
            return clusterStart * 4096L;
        }

        /// <summary>
        /// Kümeden başlangıç, ResidentData, Extent veya RawByteOffset içeren ve boyutu sıfırdan büyük
        /// dosya kayıtlarını okunabilir veri kaynağına sahip sayar.
        /// </summary>
        public static bool HasReadableDataSource(IFileEntry entry)
        {
            // Records with no size are never readable, whatever locations they carry.
            if (entry == null || entry.Size <= 0) return false;
            // A non-negative cluster start is enough on its own; the extended sources are checked
            // only when it is negative.
            if (entry.ClusterStart >= 0) return true;
            var ext = entry as IExtendedFileEntry;
            if (ext != null)
            {
                if (ext.ResidentData != null && ext.ResidentData.Length > 0) return true;
                if (ext.Extents != null && ext.Extents.Count > 0) return true;
                if (ext.RawByteOffset.HasValue && ext.RawByteOffset.Value >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Dosya kaydının başından en fazla maxBytes kadar veriyi (resident veri, extent listesi,
        /// ham bayt ofseti veya küme başlangıcı üzerinden) okuyup okunan byte uzunluğunu döndürür.
        /// </summary>
        public static int ReadEntryPrefix(IBlockDevice device, IFileEntry entry, byte[] buffer, int maxBytes)
        {
            WinRecoveryEngineGuard.AcquireSession();

            if (device == null || entry == null || buffer == null || maxBytes <= 0 || buffer.Length == 0)
                return 0;

            // Caps the read at maxBytes, at the buffer length and at the file size. A size of zero
            // or less leaves the size out of the cap, so want is then min(maxBytes,
            // buffer.Length).
            int want = (int)Math.Min(maxBytes, Math.Min(buffer.Length, entry.Size > 0 ? entry.Size : maxBytes));
            if (want <= 0) return 0;

            var ext = entry as IExtendedFileEntry;
            // Sources are tried in this order: resident data, extents, raw offset, cluster. An
            // empty ResidentData counts as none, so the other sources are tried.
            if (ext != null && ext.ResidentData != null && ext.ResidentData.Length > 0)
            {
                int n = Math.Min(want, ext.ResidentData.Length);
                if (n > 0) Buffer.BlockCopy(ext.ResidentData, 0, buffer, 0, n);
                return n;
            }
            if (ext != null && ext.Extents != null && ext.Extents.Count > 0)
                return ReadFromExtents(device, ext.Extents, buffer, want);

            if (ext != null && ext.RawByteOffset.HasValue)
            {
                long off = ext.RawByteOffset.Value;
                // A raw offset outside the device yields 0 instead of an out-of-range read.
                if (off < 0 || off >= device.TotalBytes) return 0;
                return BlockDeviceExtensions.ReadUnaligned(device, off, buffer, want);
            }
            if (entry.ClusterStart >= 0)
            {
                // A failed mapping (-1) or an offset past the end of the device returns 0.
                long off = ClusterToByteOffset(device, entry.ClusterStart);
                if (off < 0 || off >= device.TotalBytes) return 0;
                return BlockDeviceExtensions.ReadUnaligned(device, off, buffer, want);
            }
            return 0;
        }

        /// <summary>
        /// Fills buffer from the start of the file by walking extents in order, and stops at the
        /// first extent that is out of range or reads short, so the total counts only contiguous
        /// bytes from position 0. Example: a 1000-byte sparse extent and then a 3000-byte real one,
        /// with want 4096: 1000 zeros are written, the real extent is read into tmp and copied at
        /// index 1000, and the result is 4000.
        /// </summary>
        private static int ReadFromExtents(IBlockDevice device, IReadOnlyList<DataExtent> extents, byte[] buffer, int want)
        {
            int total = 0;
            byte[] tmp = null;
            for (int i = 0; i < extents.Count && total < want; i++)
            {
                DataExtent ext = extents[i];
                if (ext.Length <= 0) continue;
                int take = (int)Math.Min(ext.Length, want - total);
                // Sparse runs are written as zeros without a device read.
                if (ext.IsSparse) { Array.Clear(buffer, total, take); total += take; continue; }
                if (ext.ByteOffset < 0 || ext.ByteOffset >= device.TotalBytes) break;
                // ReadUnaligned has no destination-offset parameter, so only a read that lands at
                // index 0 can target buffer directly; later extents go through tmp.
                if (total == 0)
                {
                    int n = BlockDeviceExtensions.ReadUnaligned(device, ext.ByteOffset, buffer, take);
                    total += n;
                    if (n < take) break;
                    continue;
                }
                // tmp is reused across extents and grows only when a larger take is needed.
                if (tmp == null || tmp.Length < take) tmp = new byte[take];
                int nn = BlockDeviceExtensions.ReadUnaligned(device, ext.ByteOffset, tmp, take);
                if (nn > 0) { Buffer.BlockCopy(tmp, 0, buffer, total, nn); total += nn; }
                if (nn < take) break;
            }
            return total;
        }

        /// <summary>
        /// Tamponun ilk length baytının tamamen sıfır (00) olup olmadığını denetler.
        /// </summary>
        public static bool IsBufferAllZero(byte[] buffer, int length)
        {
            // A null buffer or a non-positive length counts as not all zero.
            if (buffer == null || length <= 0) return false;
            int n = Math.Min(length, buffer.Length);
            for (int i = 0; i < n; i++)
            {
                if (buffer[i] != 0) return false;
            }
            return true;
        }

        public static bool IsEntryZeroFilled(IBlockDevice device, IFileEntry entry, int sampleBytes = 4096)
        {
            if (device == null || entry == null || entry.Size <= 0 || !HasReadableDataSource(entry)) return false;
            // The sample is at least 1 byte and never longer than the file; the default samples
            // the first 4096 bytes.
            int sample = (int)Math.Min(entry.Size, Math.Max(1, sampleBytes));
            byte[] tmp = new byte[sample];
            try
            {
                int r = ReadEntryPrefix(device, entry, tmp, sample);
                // An empty read counts as not zero-filled, so an unreadable record is never
                // reported as blank.
                return r > 0 && IsBufferAllZero(tmp, r);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the share of zero bytes among all bytes read from up to five 4096-byte samples.
        /// Samples that fail or return nothing add nothing to the count, and 0 is returned when
        /// nothing could be read.
        /// </summary>
        public static double GetZeroFilledRatio(IBlockDevice device, IFileEntry entry)
        {
            if (device == null || entry == null || entry.Size <= 0 || !HasReadableDataSource(entry))
                return 0;

            long[] offsets;
            if (entry.Size <= 4096) offsets = new long[] { 0 };
            else
            {
                long limit = entry.Size - 4096;
                // Samples at the start, the quarter points and the last 4096 bytes. A 20480-byte
                // file gives limit 16384 and offsets 0, 4096, 8192, 12288 and 16384, so the last
                // sample ends exactly at the end of the file.
                offsets = new long[] { 0, limit / 4, limit / 2, (limit * 3) / 4, limit };
            }

            byte[] buf = new byte[4096];
            long totalRead = 0;
            long zeroRead = 0;

            for (int i = 0; i < offsets.Length; i++)
            {
                int want = (int)Math.Min(4096, entry.Size - offsets[i]);
                if (want > 0)
                {
                    int r = 0;
                    try { r = ReadEntrySlice(device, entry, offsets[i], buf, want); }
                    catch { r = 0; }

                    if (r > 0)
                    {
                        totalRead += r;
                        for (int j = 0; j < r; j++) if (buf[j] == 0) zeroRead++;
                    }
                }
            }

            if (totalRead <= 0) return 0;
            return (double)zeroRead / totalRead;
        }

        /// <summary>
        /// Reads up to want bytes starting at fileOffset within the record, trying the same sources
        /// in the same order as ReadEntryPrefix, and returns the number of bytes placed at the
        /// start of buffer.
        /// </summary>
        private static int ReadEntrySlice(IBlockDevice device, IFileEntry entry, long fileOffset, byte[] buffer, int want)
        {
            if (fileOffset <= 0) return ReadEntryPrefix(device, entry, buffer, want);

            var extended = entry as IExtendedFileEntry;
            if (extended != null && extended.ResidentData != null && extended.ResidentData.Length > 0)
            {
                // Resident data is copied directly, clipped to what remains after fileOffset.
                if (fileOffset >= extended.ResidentData.Length) return 0;
                int n = (int)Math.Min(want, extended.ResidentData.Length - fileOffset);
                Buffer.BlockCopy(extended.ResidentData, (int)fileOffset, buffer, 0, n);
                return n;
            }
            if (extended != null && extended.Extents != null && extended.Extents.Count > 0)
            {
                long currentFileOffset = 0;
                int totalWritten = 0;
                for (int i = 0; i < extended.Extents.Count && totalWritten < want; i++)
                {
                    DataExtent ext = extended.Extents[i];
                    if (ext.Length <= 0) continue;
                    long extEnd = currentFileOffset + ext.Length;
                    // Skips extents that end at or before the current read position;
                    // currentFileOffset tracks where each extent begins in the file.
                    if (extEnd <= fileOffset + totalWritten)
                    {
                        currentFileOffset = extEnd;
                        continue;
                    }
                    // Example: extents of 4096 and 8192 bytes, fileOffset 6000, want 4096. The
                    // first extent is skipped; in the second, relOffset is 1904 and take is
                    // min(6288, 4096) = 4096, read from ByteOffset + 1904.
                    long relOffset = Math.Max(0L, (fileOffset + totalWritten) - currentFileOffset);
                    int take = (int)Math.Min(ext.Length - relOffset, want - totalWritten);
                    
                    if (ext.IsSparse)
                    {
                        Array.Clear(buffer, totalWritten, take);
                        totalWritten += take;
                    }
                    else
                    {
                        byte[] t = new byte[take];
                        int rd = BlockDeviceExtensions.ReadUnaligned(device, ext.ByteOffset + relOffset, t, take);
                        if (rd > 0) { Buffer.BlockCopy(t, 0, buffer, totalWritten, rd); totalWritten += rd; }
                        // A short device read ends the walk, so the bytes returned stay
                        // contiguous.
                        if (rd < take) break;
                    }
                    currentFileOffset = extEnd;
                }
                return totalWritten;
            }
            if (extended != null && extended.RawByteOffset.HasValue && extended.RawByteOffset.Value >= 0)
            {
                long off = extended.RawByteOffset.Value;
                // The raw offset points at the start of the file, so the slice position is added
                // to it.
                long shifted = off + fileOffset;
                if (shifted >= device.TotalBytes) return 0;
                return BlockDeviceExtensions.ReadUnaligned(device, shifted, buffer, want);
            }
            if (entry.ClusterStart >= 0)
            {
                long bOff = ClusterToByteOffset(device, entry.ClusterStart);
                // The cluster is mapped once to the start of the file, and the slice must still
                // begin inside the device.
                if (bOff < 0 || bOff + fileOffset >= device.TotalBytes) return 0;
                return BlockDeviceExtensions.ReadUnaligned(device, bOff + fileOffset, buffer, want);
            }
            return 0;
        }
    }
}
