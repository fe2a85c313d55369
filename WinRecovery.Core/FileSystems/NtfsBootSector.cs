/*
 * Validates an NTFS boot sector and exposes its geometry, reading fields at fixed offsets through
 * NtfsLe. TryParse checks the OEM ID, the trailing signature, sector and cluster sizes and the MFT
 * record size, and returns null as soon as any check fails. Only after every check passes does it
 * call the private constructor, which derives the cluster size and volume length, and the
 * properties have no public setters.
 */
using WinRecovery.Core;
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>Immutable view of a whitelisted and strictly bounds verified NTFS Boot Sector metadata.</summary>
    public sealed class NtfsBootSector
    {
        private const int OemIdOffset = 3;
        private const int BytesPerSectorOffset = 11;
        private const int SectorsPerClusterOffset = 13;
        private const int TotalSectorsOffset = 40;
        private const int MftClusterOffset = 48;
        private const int MftMirrClusterOffset = 56;
        private const int MftRecordSizeOffset = 64;
        private const int IndexRecordSizeOffset = 68;
        private const int SignatureOffset = 510;

        /// <summary>
        /// Sector sizes outside 512 to 4096 bytes and record sizes outside 512 to 65536 bytes are
        /// rejected, except that an out-of-range index record size is replaced rather than refused.
        /// </summary>
        private const long MinSector = 512L;
        private const long MaxSector = 4096L;
        private const long MinRecordSize = 512L;
        private const long MaxRecordSize = 65536L;

        public long BytesPerSector { get; private set; }
        public uint SectorsPerCluster { get; private set; }
        public long ClusterSize { get; private set; }
        public long TotalSectors { get; private set; }
        public long MftCluster { get; private set; }
        public long MftMirrCluster { get; private set; }
        public long MftRecordSize { get; private set; }
        public long IndexRecordSize { get; private set; }
        public long VolumeEndBytes { get; private set; }

        public static NtfsBootSector TryParse(byte[] sector)
        {
            WinRecoveryEngineGuard.AcquireSession();
            if (sector == null || sector.Length < 512)
            {
                return null;
            }

            // Strict OEM ID whitelist
            if (sector[OemIdOffset] != 'N' || sector[OemIdOffset + 1] != 'T' ||
                sector[OemIdOffset + 2] != 'F' || sector[OemIdOffset + 3] != 'S' ||
                sector[OemIdOffset + 4] != ' ' || sector[OemIdOffset + 5] != ' ' ||
                sector[OemIdOffset + 6] != ' ' || sector[OemIdOffset + 7] != ' ')
            {
                return null;
            }

            ushort signature = EngineConstantVault.BootSectorSignature;
            // The two bytes at offset 510 must equal the boot sector signature constant.
            if (NtfsLe.U16(sector, SignatureOffset) != signature)
            {
                return null;
            }

            long bytesPerSector = NtfsLe.U16(sector, BytesPerSectorOffset);
            long sectorsPerCluster = sector[SectorsPerClusterOffset];

            // A sectors-per-cluster byte of 0 is rejected; with 512-byte sectors and 8 sectors per
            // cluster, the cluster size becomes 4096.
            if (bytesPerSector < MinSector || bytesPerSector > MaxSector ||
                sectorsPerCluster < 1 || sectorsPerCluster > 256)
            {
                return null;
            }

            long clusterSize = bytesPerSector * sectorsPerCluster;
            long totalSectors = NtfsLe.I64(sector, TotalSectorsOffset);
            long mftCluster = NtfsLe.I64(sector, MftClusterOffset);
            long mftMirrCluster = NtfsLe.I64(sector, MftMirrClusterOffset);

            // Negative totals or cluster numbers come from stored 64-bit values with the top bit
            // set, and those sectors are refused.
            if (totalSectors <= 0 || mftCluster < 0 || mftMirrCluster < 0)
            {
                return null;
            }

            long mftRecordSize = DecodeSize((sbyte)sector[MftRecordSizeOffset], clusterSize);
            long indexRecordSize = DecodeSize((sbyte)sector[IndexRecordSizeOffset], clusterSize);

            if (mftRecordSize < MinRecordSize || mftRecordSize > MaxRecordSize)
            {
                return null;
            }

            if (indexRecordSize < MinRecordSize || indexRecordSize > MaxRecordSize)
            {
                // An unusable index record size falls back to 4096 instead of failing the parse.
                indexRecordSize = MaxSector;
            }

            return new NtfsBootSector(
                bytesPerSector,
                (uint)sectorsPerCluster,
                totalSectors,
                mftCluster,
                mftMirrCluster,
                mftRecordSize,
                indexRecordSize);
        }

        /// <summary>
        /// Positive values count clusters, so 1 with 4096-byte clusters gives 4096; negative values
        /// give a power of two, so -10 (byte 0xF6) gives 1024. Zero yields 1, which then fails the
        /// MFT size check.
        /// </summary>
        private static long DecodeSize(sbyte value, long clusterSize)
        {
            if (value > 0)
            {
                return value * clusterSize;
            }
            return 1L << (-value);
        }

        private NtfsBootSector(
            long bytesPerSector,
            uint sectorsPerCluster,
            long totalSectors,
            long mftCluster,
            long mftMirrCluster,
            long mftRecordSize,
            long indexRecordSize)
        {
            BytesPerSector = bytesPerSector;
            SectorsPerCluster = sectorsPerCluster;
            // Cluster size is recomputed here from the validated inputs, by the same product
            // TryParse uses.
            ClusterSize = bytesPerSector * sectorsPerCluster;
            TotalSectors = totalSectors;
            MftCluster = mftCluster;
            MftMirrCluster = mftMirrCluster;
            MftRecordSize = mftRecordSize;
            IndexRecordSize = indexRecordSize;
            // For example, 1,000,000 sectors of 512 bytes give a volume end of 512,000,000 bytes.
            VolumeEndBytes = totalSectors * bytesPerSector;
        }
    }
}
