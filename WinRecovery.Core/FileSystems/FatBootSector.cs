/*
 * Parses a FAT boot sector into geometry values and then serves as the layout reference for
 * reading the volume. TryParse checks the BIOS parameter block fields, works out where the data
 * area starts, how many clusters there are and which FAT variant applies, and returns null when
 * any check fails. The other members use those properties to turn cluster numbers into byte
 * offsets and to locate the fixed FAT12/16 root directory. They also read or write entries in a
 * FAT table that the caller has already loaded into a byte array. The variant chosen from the
 * cluster count decides entry packing and the end-of-chain and bad-cluster values.
 */
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// FAT12/16/32 recovery - MS-DOS Programmers Reference özelliklerine göre:
    /// - Boot Sector (BPB) validation (sectors_per_cluster, reserved sectors, total sectors)
    /// - Root Directory (FAT12/16) & Cluster Chain (FAT32)
    /// - Deleted entry: first_byte = 0xE5 (FAT12/16 LFN & Short)
    /// - FAT zinciri okuma/yazma (FAT12/16/32)
    /// </summary>
    internal sealed class FatBootSector
    {
        public long BytesPerSector { get; private set; }
        public long SectorsPerCluster { get; private set; }
        public long ClusterSize { get; private set; }
        public long ReservedSectors { get; private set; }
        public long NumberOfFats { get; private set; }
        public long RootEntryCount { get; private set; }
        public long TotalSectors { get; private set; }
        public long FatSectorCount { get; private set; }
        public long RootDirCluster { get; private set; }
        public FatType Type { get; private set; }
        public long DataStartSector { get; private set; }
        public long TotalClusters { get; private set; }
        /// <summary>
        /// FAT12 also reports 2 here; its packed 12-bit entries are decoded by ReadFatEntry and
        /// WriteFatEntry instead.
        /// </summary>
        public int FatEntrySize => Type == FatType.Fat32 ? 4 : 2;

        public bool IsDeletedFirstByte(byte value) => value == 0xE5;

        public static FatBootSector TryParse(byte[] boot)
        {
            // A null buffer or one shorter than 512 bytes yields null, and every field read below
            // lies inside the first 512 bytes.
            WinRecoveryEngineGuard.AcquireSession(); if (boot == null || boot.Length < 512) return null;
            if (NtfsLe.U16(boot, 510) != EngineConstantVault.BootSectorSignature) return null;

            // Fields are little-endian at fixed BPB offsets; the FAT32-only fields at 36 and 44
            // are read for every variant but used only when the type is FAT32.
            long bytesPerSector = NtfsLe.U16(boot, 11);
            long sectorsPerCluster = boot[13];
            long reserved = NtfsLe.U16(boot, 14);
            long numFats = boot[16];
            long rootEntryCount = NtfsLe.U16(boot, 17);
            long totalSectors16 = NtfsLe.U16(boot, 19);
            long fatSectors16 = NtfsLe.U16(boot, 22);
            long totalSectors32 = NtfsLe.U32(boot, 32);
            long fat32Size = NtfsLe.U32(boot, 36);
            long rootCluster32 = NtfsLe.U32(boot, 44);

            // BPB Sanity (MS-DOS 2.0+ BPB standard)
            if (bytesPerSector < 512 || bytesPerSector > 4096 || (bytesPerSector & (bytesPerSector - 1)) != 0) return null;
            // x & (x - 1) is zero only for powers of two: 8 & 7 = 0 passes, 6 & 5 = 4 fails.
            if (sectorsPerCluster < 1 || sectorsPerCluster > 128 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0) return null;
            if (reserved <= 0 || numFats < 1 || numFats > 4) return null;

            // A zero 16-bit total means the count is kept in the 32-bit field.
            long actualTotalSectors = totalSectors16 != 0 ? totalSectors16 : totalSectors32;
            if (actualTotalSectors <= 0 || (fatSectors16 == 0 && fat32Size == 0)) return null;

            long fatSectorCount = fatSectors16 != 0 ? fatSectors16 : fat32Size;
            // Rounds up to whole sectors: 512 entries × 32 bytes = 16384 bytes, which is 32
            // sectors of 512 bytes. FAT32 reports 0 entries, giving 0.
            long rootDirSectors = (rootEntryCount * 32 + bytesPerSector - 1) / bytesPerSector;
            // Example: 1 reserved sector plus 2 FATs of 9 sectors plus 14 root sectors puts the
            // data area at sector 33.
            long dataStartSector = reserved + (numFats * fatSectorCount) + rootDirSectors;

            if (dataStartSector >= actualTotalSectors) return null;
            // Sectors left over after the last whole cluster are dropped.
            long totalClusters = (actualTotalSectors - dataStartSector) / sectorsPerCluster;
            if (totalClusters <= 0) return null;

            FatType type;
            // The variant follows from the cluster count alone: 4084 clusters is FAT12, while 4085
            // is FAT16.
            if (totalClusters < 4085) type = FatType.Fat12;
            else if (totalClusters < 65525) type = FatType.Fat16;
            else type = FatType.Fat32;

            if (type == FatType.Fat32)
            {
                // Clusters 0 and 1 are not data clusters, so the root cluster must be at least 2.
                // Forcing the entry count to 0 makes RootDirectorySize return 0 for FAT32.
                if (fat32Size == 0 || rootCluster32 < 2) return null;
                rootEntryCount = 0;
            }
            else if (fatSectors16 == 0 || rootEntryCount <= 0) return null;

            return new FatBootSector
            {
                BytesPerSector = bytesPerSector,
                SectorsPerCluster = sectorsPerCluster,
                ClusterSize = bytesPerSector * sectorsPerCluster,
                ReservedSectors = reserved,
                NumberOfFats = numFats,
                RootEntryCount = rootEntryCount,
                TotalSectors = actualTotalSectors,
                FatSectorCount = fatSectorCount,
                RootDirCluster = type == FatType.Fat32 ? rootCluster32 : -1,
                Type = type,
                DataStartSector = dataStartSector,
                TotalClusters = totalClusters
            };
        }

        /// <summary>Cluster numarasından fiziksel ofsete (Data Area). Cluster 2 = ilk veri clusterı.</summary>
        public long ClusterOffset(long cluster) => DataStartSector * BytesPerSector + (cluster - 2) * ClusterSize;

        /// <summary>Root Directory (FAT12/16) fiziksel ofseti.</summary>
        public long RootDirectoryOffset()
        {
            if (TotalSectors <= 0) return -1;
            if (Type == FatType.Fat32) return -1; // Kök dizin küme zinciri olarak işlenir
            // The root directory sits right after the FAT copies: (1 + 2 × 9) × 512 = 9728.
            return ReservedSectors * BytesPerSector + (NumberOfFats * FatSectorCount * BytesPerSector);
        }

        public long RootDirectorySize() => RootEntryCount * 32L;

        /// <summary>FAT üzerinden bir sonraki cluster numarasını okur.</summary>
        public uint ReadFatEntry(byte[] fat, long cluster)
        {
            // The upper 4 bits are masked off, leaving 28 bits. The checked cast throws
            // OverflowException if the byte index exceeds int range.
            if (Type == FatType.Fat32)
                return NtfsLe.U32(fat, checked((int)(cluster * 4))) & 0x0FFFFFFF; // Upper 4 bits reserved
            if (Type == FatType.Fat16)
                return NtfsLe.U16(fat, checked((int)(cluster * 2)));
            // FAT12 odd/even cluster packing
            int i = checked((int)(cluster * 3 / 2));
            ushort val = NtfsLe.U16(fat, i);
            // Two FAT12 entries share three bytes. Cluster 2 reads bytes 3–4 and keeps the low 12
            // bits; cluster 3 reads bytes 4–5 and shifts out the low 4 bits.
            return (uint)((cluster & 0x1) == 0 ? (val & 0xFFF) : (val >> 4));
        }

        /// <summary>FAT'taki cluster zincirini değiştirir (silinmiş dosya restorasyonu için).</summary>
        public static void WriteFatEntry(byte[] fat, FatType type, long cluster, uint value)
        {
            if (type == FatType.Fat32)
            {
                // The value is written as two 16-bit halves, low half first, including its upper 4
                // bits.
                NtfsLe.W16(fat, checked((int)(cluster * 4)), (ushort)(value & 0xFFFF));
                NtfsLe.W16(fat, checked((int)(cluster * 4)) + 2, (ushort)((value >> 16) & 0xFFFF));
            }
            else if (type == FatType.Fat16) NtfsLe.W16(fat, checked((int)(cluster * 2)), (ushort)(value & 0xFFFF));
            else
            {
                int i = checked((int)(cluster * 3 / 2));
                ushort val = NtfsLe.U16(fat, i);
                // The neighbouring entry's nibble in the shared word is preserved: even clusters
                // keep bits 12–15, odd clusters keep bits 0–3.
                val = (ushort)((cluster & 0x1) == 0 ? (val & 0xF000) | (value & 0xFFF) : (val & 0x000F) | ((value & 0xFFF) << 4));
                NtfsLe.W16(fat, i, val);
            }
        }

        public bool IsEndOfChain(uint value)
        {
            // Any value at or above the variant's threshold ends a chain.
            if (Type == FatType.Fat32) return value >= 0x0FFFFFF8;
            if (Type == FatType.Fat16) return value >= 0xFFF8;
            return value >= 0xFF8;
        }

        public bool IsBadCluster(uint value)
        {
            // A bad cluster is one exact marker value per variant.
            if (Type == FatType.Fat32) return value == 0x0FFFFFF7;
            if (Type == FatType.Fat16) return value == 0xFFF7;
            return value == 0xFF7;
        }
    }
}
