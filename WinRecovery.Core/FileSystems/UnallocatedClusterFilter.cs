using System;
using WinRecovery.Core;
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// Allocation tablosunda tahsis edilmemiş (freed / stale) kümeleri
    /// tespit eden yardımcı. Filtre, FAT tablosu okuyan bir delegate'ten
    /// veya ham bir allocation bitmap'inden oluşturulabilir.
    /// </summary>
    public sealed class UnallocatedClusterFilter
    {
        /// <summary>
        /// Returns true when the cluster is free. The factory methods below decide which cluster
        /// numbers can ever be free.
        /// </summary>
        private readonly Func<long, bool> _isUnallocated;

        public UnallocatedClusterFilter(Func<long, bool> isUnallocated)
        {
            // A null delegate fails here, at construction, rather than at the first lookup.
            if (isUnallocated == null) throw new ArgumentNullException(nameof(isUnallocated));
            this._isUnallocated = isUnallocated;
        }

        /// <summary>
        /// Belirtilen kümenin allocation tablosunda tahsis edilmemiş
        /// (free / unallocated) olup olmadığını döndürür.
        /// </summary>
        public bool IsUnallocated(long cluster)
        {
            return this._isUnallocated(cluster);
        }

        /// <summary>
        /// FAT entry okuyan bir delegate ile filter oluşturur.
        /// <paramref name="readFatEntry"/> FAT table'dan ilgili cluster'ın
        /// değerini döner; 2'den küçük cluster'lar hiçbir zaman free sayılmaz.
        /// </summary>
        public static UnallocatedClusterFilter FromFat(Func<long, uint> readFatEntry)
        {
            if (readFatEntry == null) throw new ArgumentNullException(nameof(readFatEntry));
            // Clusters 0 and 1 are never free. Any other cluster is free only when its FAT entry
            // reads 0.
            return new UnallocatedClusterFilter(cluster =>
                cluster >= 2 &&
                readFatEntry(cluster) == 0u);
        }

        /// <summary>
        /// NTFS $Bitmap benzeri raw bitmap verisiyle filter oluşturur.
        /// Bit 0 = free, Bit 1 = allocated.
        /// </summary>
        public static UnallocatedClusterFilter FromBitmap(byte[] bitmap, long bytesPerCluster)
        {
            if (bitmap == null) throw new ArgumentNullException(nameof(bitmap));
            return new UnallocatedClusterFilter(cluster =>
            {
                if (cluster < 0) return false;
                // Bits are numbered LSB-first, so cluster 10 is bit 2 of byte 1. The cluster value
                // is used as the bit index with no offset.
                long byteIdx = cluster / 8;
                // Negative clusters and clusters past the end of the bitmap count as allocated.
                if (byteIdx >= bitmap.Length) return false;
                int bitIdx = (int)(cluster % 8);
                return (bitmap[byteIdx] & (1 << bitIdx)) == 0;
            });
        }
    }
}
