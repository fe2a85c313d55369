/*
 * Validates an exFAT boot sector, then lists the volume's directory tree and its deleted entries.
 * ExFatFileSystem parses sector 0 when it is built, but loads the FAT region and scans directories
 * only on the first Enumerate or EnumerateDeleted call. The scan walks the root directory's
 * clusters and then each subdirectory it finds. In each one it parses File entries, both in use
 * and deleted, together with the stream extension and name entries that follow them. Each parsed
 * entry goes into a flat list and into a map keyed by the first cluster of its parent directory.
 * Paths and data extents are derived from those two structures and from the FAT chains.
 * ReadClusterChain writes _lastChainComplete, and CompleteChain reads it straight afterwards, so
 * no other chain read may happen between the two.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WinRecovery.Core;
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// exFAT boot sector (BPB) verisini çözüp doğrulayan blok.
    /// </summary>
    internal sealed class ExFatBootSector
    {
        /// <summary>
        /// Base-2 logarithm of the sector size; TryParse only accepts values from 9 to 21.
        /// </summary>
        public int BytesPerSectorShift { get; private set; }
        /// <summary>
        /// For example, a shift of 9 gives 512 bytes.
        /// </summary>
        public long BytesPerSector { get { return 1L << this.BytesPerSectorShift; } }
        /// <summary>
        /// The two shifts are added: sector shift 9 and cluster shift 3 give 1 &lt;&lt; 12 = 4096
        /// bytes. TryParse caps the sum at 25, so a cluster is at most 32 MiB.
        /// </summary>
        public long ClusterSize { get { return 1L << (this.BytesPerSectorShift + this.SectorsPerClusterShift); } }
        public int SectorsPerClusterShift { get; private set; }
        public long NumberOfFats { get; private set; }
        /// <summary>
        /// Every byte offset and length here is a sector count from the boot sector multiplied by
        /// BytesPerSector.
        /// </summary>
        public long FatByteOffset { get; private set; }
        public long FatByteLength { get; private set; }
        public long ClusterByteOffset { get; private set; }
        public long ClusterCount { get; private set; }
        public long RootDirCluster { get; private set; }
        public long VolumeByteLength { get; private set; }

        /// <summary>
        /// Heap clusters are numbered from 2, so cluster 2 sits at ClusterByteOffset. With the heap
        /// at 1048576 and 4096-byte clusters, cluster 5 maps to 1048576 + 3 * 4096 = 1060864.
        /// </summary>
        public long ClusterOffset(long cluster)
        {
            return this.ClusterByteOffset + ((cluster - 2) * this.ClusterSize);
        }

        /// <summary>
        /// Each FAT entry is 4 bytes, so cluster 5 reads bytes 20..23, and the top 4 bits are
        /// masked off. The checked cast throws OverflowException if the offset exceeds int. Callers
        /// must make sure offset + 4 fits in the array, as ReadClusterChain does.
        /// </summary>
        public uint ReadFatEntry(byte[] fat, long cluster)
        {
            int offset = checked((int)(cluster * 4));
            return NtfsLe.U32(fat, offset) & 0x0FFFFFFFu;
        }

        /// <summary>
        /// Any value at or above this threshold ends a chain. Free (0) and bad values fall below it
        /// and are handled by the caller.
        /// </summary>
        public bool IsEndOfChain(uint value) => value >= 0x0FFFFFF8u;

        /// <summary>
        /// Writes the low 16 bits at the entry offset and the high 16 bits two bytes later. Unlike
        /// ReadFatEntry, the upper four bits of the value are not masked.
        /// </summary>
        public static void WriteFatEntry(byte[] fat, long cluster, uint value)
        {
            int offset = checked((int)(cluster * 4));
            NtfsLe.W16(fat, offset, (ushort)(value & 0xFFFFu));
            NtfsLe.W16(fat, offset + 2, (ushort)((value >> 16) & 0xFFFFu));
        }

        /// <summary>
        /// Every failed check returns null instead of throwing, so callers treat null as "not
        /// exFAT". At least 512 bytes are required because fields up to offset 511 are read.
        /// </summary>
        public static ExFatBootSector TryParse(byte[] boot)
        {
            WinRecoveryEngineGuard.AcquireSession();
            if (boot == null || boot.Length < 512) return null;

            // Jump instruction and required exFAT signature.
            if (boot[0] != 0xEB || boot[1] != 0x76 || boot[2] != 0x90) return null;
            // The two bytes at offset 510 must equal the shared boot sector signature constant.
            if (NtfsLe.U16(boot, 510) != EngineConstantVault.BootSectorSignature) return null;

            // OEM Name: must be "EXFAT   " (8 bytes, space-padded).
            if (!MatchesOemName(boot)) return null;

            // Must-be-zero reserved area (offsets 11..63).
            for (int i = 11; i <= 63; i++)
            {
                // A single nonzero byte in this range rejects the sector.
                if (boot[i] != 0) return null;
            }

            // A shift of 9..21 means sectors of 512 bytes up to 2 MiB.
            int bytesPerSectorShift = boot[108];
            if (bytesPerSectorShift < 9 ||
                bytesPerSectorShift > 21) return null;

            int sectorsPerClusterShift = boot[109];
            if (sectorsPerClusterShift < 0) return null;
            // Capping the combined shift at 25 keeps ClusterSize at or below 32 MiB and keeps the
            // 1L shifts small.
            if (bytesPerSectorShift + sectorsPerClusterShift > 25) return null;

            long numberOfFats = boot[110];
            if (numberOfFats != 1 && numberOfFats != 2) return null;

            // The 32-bit fields are widened to long, so the later multiplications by
            // bytesPerSector cannot wrap in 32 bits. The volume length at offset 72 is a 64-bit
            // sector count.
            long fatOffsetSectors = NtfsLe.U32(boot, 80);
            long fatLengthSectors = NtfsLe.U32(boot, 84);
            long clusterHeapOffsetSectors = NtfsLe.U32(boot, 88);
            long clusterCount = NtfsLe.U32(boot, 92);
            long rootDirFirstCluster = NtfsLe.U32(boot, 96);
            long volumeLength = NtfsLe.I64(boot, 72);

            if (clusterCount <= 0) return null;
            // The root directory must start inside the heap range 2..ClusterCount+1.
            if (rootDirFirstCluster < 2 || rootDirFirstCluster > clusterCount + 1) return null;

            // The FAT must start after sector 0 and before the cluster heap.
            if (fatOffsetSectors <= 0 || clusterHeapOffsetSectors <= fatOffsetSectors)
                return null;

            long bytesPerSector = 1L << bytesPerSectorShift;
            long fatByteLength = fatLengthSectors * bytesPerSector;
            // The FAT needs 4 bytes for every cluster plus 8 for entries 0 and 1. For example,
            // 1000 clusters need 4008 bytes, so 512-byte sectors require at least 8 FAT sectors
            // (4096 bytes).
            if (fatByteLength < (clusterCount * 4) + 8)
                return null;

            long clusterHeapOffsetBytes = clusterHeapOffsetSectors * bytesPerSector;
            long volumeByteLength = volumeLength * bytesPerSector;
            if (volumeByteLength <= 0) return null;

            return new ExFatBootSector
            {
                BytesPerSectorShift = bytesPerSectorShift,
                SectorsPerClusterShift = sectorsPerClusterShift,
                NumberOfFats = numberOfFats,
                FatByteOffset = fatOffsetSectors * bytesPerSector,
                FatByteLength = fatByteLength,
                ClusterByteOffset = clusterHeapOffsetBytes,
                ClusterCount = clusterCount,
                RootDirCluster = rootDirFirstCluster,
                VolumeByteLength = volumeByteLength
            };
        }

        private static bool MatchesOemName(byte[] boot)
        {
            // "EXFAT   " (8 bytes at offsets 3..10)
            return boot[3] == 0x45 &&
                   boot[4] == 0x58 &&
                   boot[5] == 0x46 &&
                   boot[6] == 0x41 &&
                   boot[7] == 0x54 &&
                   boot[8] == 0x20 &&
                   boot[9] == 0x20 &&
                   boot[10] == 0x20;
        }
    }

    /// <summary>
    /// exFAT filesystem sürücüsü. Dizin ağacını FAT zincirleri üzerinden
    /// tarar, silinmiş girdileri listeler ve her dosya için veri
    /// extent'lerini çıkarır.
    /// </summary>
    public sealed class ExFatFileSystem : IFileSystem, IDisposable
    {
        private readonly IBlockDevice _device;
        private readonly ExFatBootSector _boot;
        /// <summary>
        /// Set before any work is done, so Scan runs at most once even when the FAT fails to load
        /// and the collections stay empty.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// Holds the whole FAT region in memory, possibly cut short at the end of the device.
        /// </summary>
        private byte[] _fat;
        private List<ExFatDirEntry> _entries;
        /// <summary>
        /// The key is the first cluster of the parent directory (the root cluster for top-level
        /// entries). Each list keeps its children in scan order.
        /// </summary>
        private Dictionary<long, List<ExFatDirEntry>> _childrenByDirCluster;
        /// <summary>
        /// Every ReadClusterChain call overwrites this flag. It is valid only until the next chain
        /// read.
        /// </summary>
        private bool _lastChainComplete;

        /// <summary>
        /// Throws NotSupportedException when sector 0 is not an exFAT boot sector. No FAT or
        /// directory data is read here.
        /// </summary>
        public ExFatFileSystem(IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
            _boot = ExFatBootSector.TryParse(ReadSectorZero(device));
            if (_boot == null) throw new NotSupportedException("sektor 0 exFAT BPB girdisi degil; TryDetect kullanin");
        }

        public string Name { get { return "exFAT"; } }

        /// <summary>
        /// Sektör 0'a bakıp exFAT BPB olup olmadığını sınar. Sektör okunurken
        /// oluşan <see cref="IOException"/> yutulur ve sonuç false döner.
        /// </summary>
        public static bool TryDetect(IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            try
            {
                // Only IOException is turned into false; other exceptions from the device
                // propagate.
                return ExFatBootSector.TryParse(ReadSectorZero(device)) != null;
            }
            catch (IOException)
            {
                return false;
            }
        }

        public IFileEntry Root
        {
            get
            {
                // A new object is built on each get. Meta holds the root cluster, which is the
                // same key the scan uses for top-level entries, so Enumerate(Root) finds them.
                var root = new FileEntry
                {
                    Name = string.Empty,
                    Path = "\\",
                    Kind = FileSystemEntryKind.Directory,
                    Size = -1,
                    Deleted = false,
                    Recovery = RecoveryPriority.High,
                    ClusterStart = this._boot.RootDirCluster,
                    Meta = this._boot.RootDirCluster
                };
                root.Dates = new FileTimes(null, null, null);
                return root;
            }
        }

        /// <summary>
        /// Only FileEntry objects are accepted. The children are looked up by entry.Meta, which
        /// ToFileEntry sets to a directory's first cluster, matching the parentKey used during the
        /// scan. Each call builds new FileEntry objects and recomputes every path.
        /// </summary>
        public IEnumerable<IFileEntry> Enumerate(IFileEntry directory)
        {
            if (directory == null) throw new ArgumentNullException(nameof(directory));
            var entry = directory as FileEntry;
            if (entry == null) throw new ArgumentException("girdi bu dosya sistemine ait degil", nameof(directory));
            if (entry.Kind != FileSystemEntryKind.Directory) return new List<IFileEntry>();
            Scan();

            var result = new List<IFileEntry>();
            if (_childrenByDirCluster.TryGetValue(entry.Meta, out var list))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    result.Add(ToFileEntry(list[i], BuildPath(list[i])));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns deleted entries from every scanned directory in scan order, each with a path
        /// rebuilt from its ancestors.
        /// </summary>
        public IEnumerable<IFileEntry> EnumerateDeleted()
        {
            Scan();
            var items = _entries;
            var result = new List<IFileEntry>();
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Deleted)
                {
                    result.Add(ToFileEntry(items[i], BuildPath(items[i])));
                }
            }
            return result;
        }

        /// <summary>
        /// Only drops the in-memory tables; the block device is left untouched.
        /// </summary>
        public void Dispose()
        {
            _fat = null; _entries = null; _childrenByDirCluster = null;
        }

        /// <summary>
        /// Scans the root first, then walks _entries by index while ScanClusterDirectory keeps
        /// appending to it. Subdirectories found along the way are therefore reached in the same
        /// loop, level by level. visitedDirs stops a cluster from being scanned twice.
        /// </summary>
        private void Scan()
        {
            if (_scanned) return;
            _scanned = true;

            _entries = new List<ExFatDirEntry>();
            _childrenByDirCluster = new Dictionary<long, List<ExFatDirEntry>>();

            if (!LoadFatTable()) return;

            // Start at Root, then enumerate subdirectory clusters.
            ScanClusterDirectory(_boot.RootDirCluster, _boot.RootDirCluster);

            var visitedDirs = new HashSet<long>();
            for (int i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                if (!entry.IsDirectory) continue;
                long dirCluster = entry.ClusterStart;
                // Skips directory entries whose first cluster lies outside the heap, such as
                // entries with a zero cluster.
                if (dirCluster < 2 || dirCluster > _boot.ClusterCount + 1) continue;
                if (!visitedDirs.Add(dirCluster)) continue;
                // The directory's own first cluster becomes the parentKey of its children.
                // ContiguousLength is nonzero only when the directory's stream had NoFatChain set.
                ScanClusterDirectory(dirCluster, dirCluster, entry.ContiguousLength);
            }
        }

        /// <summary>
        /// Rejects a FAT that is empty or larger than 1073741824 bytes (1 GiB). A FAT running past
        /// the device end is cut short: a FAT at 1 MiB with a length of 4 MiB on a 3 MiB device
        /// keeps 2 MiB. Any nonzero read counts as success, even when the buffer is only partly
        /// filled.
        /// </summary>
        private bool LoadFatTable()
        {
            long length = _boot.FatByteLength;
            if (length <= 0 || length > 1073741824L) return false;

            long baseOffset = _boot.FatByteOffset;
            if (baseOffset + length > _device.TotalBytes)
            {
                length = _device.TotalBytes - baseOffset;
                if (length <= 0) return false;
            }
            _fat = new byte[checked((int)length)];
            int read = _device.Read(baseOffset, _fat, (int)length);
            return read > 0;
        }

        /// <summary>
        /// Belirli bir cluster'ın FAT chain'ini izleyip cluster bloklarındaki
        /// directory entry'lerini okur. Bir cluster bölgesi okunamazsa
        /// tarama durur. A directory stored with NoFatChain set has no FAT entries: a positive
        /// <paramref name="contiguousLength"/> gives its clusters as the run that follows
        /// <paramref name="dirCluster"/>.
        /// </summary>
        private void ScanClusterDirectory(long dirCluster, long parentKey, long contiguousLength = 0)
        {
            List<long> chain;
            if (contiguousLength > 0)
            {
                // A contiguous run ends with its length or at the last cluster of the heap.
                chain = new List<long>();
                // The cluster count is the length rounded up to whole clusters. A length of 10000
                // with 4096-byte clusters gives 3 clusters, so starting at 10 the run ends at 12,
                // capped at ClusterCount+1.
                long lastCluster = Math.Min(dirCluster + (contiguousLength + _boot.ClusterSize - 1) / _boot.ClusterSize - 1, _boot.ClusterCount + 1);
                for (long c = dirCluster; c <= lastCluster; c++) chain.Add(c);
            }
            else
            {
                // A limit of ClusterCount+2 bounds the walk, so a cyclic chain still ends.
                chain = ReadClusterChain(dirCluster, checked((int)(_boot.ClusterCount + 2)));
            }
            if (chain.Count == 0) return;

            // Bulunan directory entry'leri ilgili cluster'larda tara.
            for (int i = 0; i < chain.Count; i++)
            {
                long cluster = chain[i];
                long clusterOffset = _boot.ClusterOffset(cluster);
                // Stops at the first cluster whose region lies outside the device or returns no
                // data. Clusters already parsed stay registered.
                if (!ScanEntryRegion(clusterOffset, _boot.ClusterSize, parentKey))
                    break;
            }
        }

        /// <summary>
        /// Returns false only when the offset is outside the device or the read returns nothing.
        /// Otherwise it returns true, even when no entry was parsed.
        /// </summary>
        private bool ScanEntryRegion(long baseOffset, long length, long parentKey)
        {
            if (baseOffset < 0 || baseOffset >= _device.TotalBytes) return false;
            long available = Math.Min(length, _device.TotalBytes - baseOffset);
            if (available <= 0) return true;

            // Only whole sectors are read. With 1000 bytes left before the device end and 512-byte
            // sectors, 512 bytes are read.
            long aligned = (available / _device.SectorSize) * _device.SectorSize;
            if (aligned <= 0) return true;
            int toRead = checked((int)aligned);
            var buf = new byte[toRead];
            int read = _device.Read(baseOffset, buf, toRead);
            if (read <= 0) return false;

            // Directory entries are 32-byte slots. A type byte of 0 ends the loop for this region,
            // but the caller still scans the chain's later clusters.
            int entryCount = read / 32;
            for (int i = 0; i < entryCount; i++)
            {
                int slotOffset = i * 32;
                byte typeByte = buf[slotOffset];
                if (typeByte == 0) break;

                // Stream and name slots are consumed by ParseFileEntry by their position after the
                // File slot. When the loop reaches them on their own, this check skips them.
                if (!IsFileEntryType(typeByte)) continue;

                var entry = ParseFileEntry(buf, i, parentKey);
                if (entry != null) Register(entry, parentKey);
            }
            return true;
        }

        private static bool IsFileEntryType(byte typeByte)
        {
            // 0x85 = in-use File, 0x05 = deleted File
            return typeByte == 0x85 || typeByte == 0x05;
        }

        /// <summary>
        /// Expects the stream extension in the slot right after the File slot and the name entries
        /// after that; the secondary count byte is not consulted. If an entry set crosses the end
        /// of the buffer, the stream is not found and the entry is dropped.
        /// </summary>
        private ExFatDirEntry ParseFileEntry(byte[] buf, int slotIndex, long parentKey)
        {
            int o = slotIndex * 32;
            // Types 0x05 and 0x85 differ only in bit 7, so 0x05 is recorded as deleted.
            bool deleted = (buf[o] & 0x80) == 0; // bit7 = InUse
            // Bit 0x10 of the 16-bit attribute field at offset 4 marks a directory.
            bool isDir = (NtfsLe.U16(buf, o + 4) & 0x10) != 0;

            var entry = new ExFatDirEntry
            {
                Deleted = deleted,
                IsDirectory = isDir,
                DirIndex = slotIndex,
                ParentDirCluster = parentKey,
                Created = ParseTimestamp(NtfsLe.U32(buf, o + 8), buf[o + 20]),
                Modified = ParseTimestamp(NtfsLe.U32(buf, o + 12), buf[o + 21]),
                Accessed = ParseTimestamp(NtfsLe.U32(buf, o + 16), 0)
            };

            int streamByte = o + 32;
            int nameLength = 0;
            bool noFatChain = false;
            long declaredLength = 0L;
            int firstCluster = 0;
            bool haveStreamExt = false;

            // The stream extension is only read when all 32 of its bytes lie inside the buffer.
            if (streamByte + 32 <= buf.Length)
            {
                byte streamType = buf[streamByte];
                // 0xC0 = Stream Extension (InUse), 0x40 = Stream Extension (deleted)
                if (streamType == 0xC0 ||
                    streamType == 0x40)
                {
                    haveStreamExt = true;
                    byte generalFlags = buf[streamByte + 1];
                    nameLength = buf[streamByte + 3];
                    long validDataLength = NtfsLe.I64(buf, streamByte + 8);
                    long rawFirstCluster = NtfsLe.U32(buf, streamByte + 20);
                    // A first cluster above int.MaxValue becomes 0 for the chain walk, so
                    // CompleteChain treats the entry as having no clusters. ClusterStart still
                    // keeps the raw value.
                    firstCluster = rawFirstCluster > int.MaxValue ? 0 : (int)rawFirstCluster;
                    declaredLength = NtfsLe.I64(buf, streamByte + 24);
                    noFatChain = (generalFlags & 0x02) != 0;
                    // A contiguous directory is read as one run of clusters, not through the FAT.
                    if (isDir && noFatChain) entry.ContiguousLength = declaredLength;

                    // Size becomes the larger of the two lengths. ContiguousLength, set just
                    // above, keeps the unadjusted DataLength.
                    if (declaredLength < validDataLength) declaredLength = validDataLength;

                    entry.ClusterStart = rawFirstCluster;
                    entry.Size = isDir ? -1 : declaredLength;
                }
            }

            // An entry without a stream extension has nameLength 0 and is discarded here, as is a
            // name longer than 255.
            if (nameLength <= 0 || nameLength > 255) return null;

            // Each name entry holds 15 UTF-16 units, so 15 characters need 1 entry and 16
            // characters need (16 + 14) / 15 = 2.
            int nameEntryCount = (nameLength + 14) / 15;
            string name = DecodeNameEntrySet(buf, streamByte + 32, nameEntryCount, nameLength);
            if (string.IsNullOrEmpty(name)) return null;
            entry.Name = name;

            if (haveStreamExt)
                entry.ChainComplete = CompleteChain(entry, firstCluster, declaredLength, noFatChain, isDir);
            else
                entry.ChainComplete = entry.Size == 0;

            return entry;
        }

        /// <summary>
        /// Entry için chain extent'lerini hesaplayıp kaydeder; entry chain'inin
        /// tamamen geçerli olup olmadığını (boyut ile fiziksel cluster alanı
        /// eşleşiyor mu, FAT tablosunda döngü/ara-cluster kırığı var mı) döndürür.
        /// </summary>
        private bool CompleteChain(ExFatDirEntry entry, int firstCluster, long dataLength, bool noFatChain, bool isDir)
        {
            // A first cluster below 2 means nothing is allocated. Such a chain counts as complete
            // only for an empty file or a directory.
            if (firstCluster < 2) return dataLength == 0 || isDir;

            if (noFatChain)
            {
                long clusterSize = _boot.ClusterSize;
                // A length of 5000 with 4096-byte clusters needs 2 clusters, so a run starting at
                // 100 ends at 101.
                long clustersByLength = dataLength == 0 ? 0 : (dataLength + clusterSize - 1) / clusterSize;
                long lastCluster = firstCluster + clustersByLength - 1;

                // Chain geçersiz olsa bile ardışık extent kaydedilir
                if (!isDir && dataLength > 0)
                {
                    entry.Extents = new List<DataExtent>
                    {
                        new DataExtent(_boot.ClusterOffset(firstCluster), dataLength, false)
                    };
                }

                // NoFatChain=1 ise DataLength'in kapladığı cluster aralığı
                // volume sınırını aşıyorsa chain geçersiz sayılır.
                if (clustersByLength <= 0) return false;
                if (lastCluster > _boot.ClusterCount + 1) return false;
                return true;
            }

            // _lastChainComplete is read below, right after this call, with no chain read in
            // between. Extents are built only for files that have data and at least one valid
            // cluster.
            var chain = ReadClusterChain(firstCluster, checked((int)(_boot.ClusterCount + 2)));
            if (!isDir && dataLength > 0 && chain.Count > 0)
            {
                entry.Extents = BuildExtents(chain, dataLength, _lastChainComplete);
            }
            return _lastChainComplete;
        }

        /// <summary>
        /// Merges consecutive cluster numbers into one extent and trims the last one to the bytes
        /// left. With the chain 10,11,12,20, 4096-byte clusters and 15000 bytes, this gives 12288
        /// bytes at cluster 10, then 2712 bytes at cluster 20.
        /// </summary>
        private List<DataExtent> BuildExtents(List<long> chain, long fileSize, bool chainComplete)
        {
            var list = new List<DataExtent>();
            long clusterSize = _boot.ClusterSize;
            long remaining = fileSize;
            int i = 0;
            while (i < chain.Count && remaining > 0)
            {
                long startCluster = chain[i];
                long j = 1;
                while (i + j < chain.Count && chain[(int)(i + j)] == startCluster + j)
                {
                    j++;
                }
                long bytesInRun = Math.Min(j * clusterSize, remaining);
                list.Add(new DataExtent(_boot.ClusterOffset(startCluster), bytesInRun, false));
                remaining -= bytesInRun;
                i += (int)j;
            }

            // When the chain broke early, the remaining bytes are assumed to follow the last
            // cluster directly. With the chain 10,11 and 12000 bytes, a tail of 3808 bytes is
            // added at cluster 12.
            if (!chainComplete && remaining > 0 && chain.Count > 0)
            {
                long tailStart = chain[chain.Count - 1] + 1;
                list.Add(new DataExtent(_boot.ClusterOffset(tailStart), remaining, false));
            }
            return list;
        }

        /// <summary>
        /// Stops at the buffer end or at the first slot that is not a name entry, returning the
        /// partial name. Each UTF-16 unit, taken from byte 2 of the slot onward, is appended as is.
        /// </summary>
        private static string DecodeNameEntrySet(byte[] buf, int startOffset, int slotCount, int nameLength)
        {
            var sb = new StringBuilder(nameLength);
            int remaining = nameLength;
            int slotStart = startOffset;
            for (int s = 0; s < slotCount && remaining > 0; s++)
            {
                if (slotStart + 32 > buf.Length) return sb.ToString();
                byte type = buf[slotStart];
                // 0xC1 = in-use, 0x41 = deleted (same 15-character name chunk layout)
                if (type != 0xC1 &&
                    type != 0x41) return sb.ToString();

                for (int i = 0; i < 15 && remaining > 0; i++, remaining--)
                {
                    int chOffset = slotStart + 2 + (i * 2);
                    if (chOffset + 2 > buf.Length) break;
                    ushort c = NtfsLe.U16(buf, chOffset);
                    sb.Append((char)c);
                }
                slotStart += 32;
            }
            return sb.ToString();
        }

        /// <summary>
        /// exFAT DirectoryEntry tarih-saat alanları bit-packed formatta tutulur:
        /// <code>
        ///   Year  : bits 25..31 (7-bit, base 1980)
        ///   Month : bits 21..24 (4-bit, 1..12)
        ///   Day   : bits 16..20 (5-bit, 1..31)
        ///   Hour  : bits 11..15 (5-bit, 0..23)
        ///   Minute: bits  5..10 (6-bit, 0..59)
        ///   Second: bits  0.. 4 (5-bit, 2-second increments)
        /// </code>
        /// 10ms hassasiyeti <c>Increment10ms</c> alanında (byte 20/21) tutulur.
        /// </summary>
        internal static DateTimeOffset? ParseTimestamp(uint timestamp, byte increment10ms)
        {
            // Tracing the seconds: doubleSeconds 29 and increment 199 give 58 + 1 = 59 seconds and
            // 99 * 10 = 990 ms. doubleSeconds 30 or 31 yields 60 or more, which the constructor
            // rejects, so null is returned. The result always uses offset zero.
            uint doubleSeconds = timestamp & 0x1F;
            int minute = (int)((timestamp >> 5) & 0x3F);
            int hour = (int)((timestamp >> 11) & 0x1F);
            int day = (int)((timestamp >> 16) & 0x1F);
            int month = (int)((timestamp >> 21) & 0x0F);
            int yearOffset = (int)((timestamp >> 25) & 0x7F);

            int year = 1980 + yearOffset;
            int seconds = (int)(doubleSeconds * 2) + (increment10ms / 100);
            int millis = (increment10ms % 100) * 10;

            // A zero timestamp fails here because its month is 0. Combinations that pass this
            // check but are impossible, such as day 31 in a 30-day month or hour 24, throw in the
            // constructor and also become null.
            if (month < 1 || month > 12 || day < 1 || day > 31) return null;
            try
            {
                return new DateTimeOffset(year, month, day, hour, minute, seconds, millis, TimeSpan.Zero);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>
        /// FAT zincirini en fazla <paramref name="limit"/> cluster'a kadar okur.
        /// Zincir geçersiz bir cluster'a sapar ya da limit dolarsa
        /// (ör. döngü) zincir eksik kabul edilir.
        /// </summary>
        internal List<long> ReadClusterChain(long firstCluster, int limit)
        {
            // Resets the flag on each call. It stays true when an end-of-chain value is reached,
            // and also when the first cluster is already invalid and the result is empty.
            var result = new List<long>();
            _lastChainComplete = true;
            long maxCluster = _boot.ClusterCount + 1;
            long cur = firstCluster;
            while (result.Count < limit)
            {
                // Veri alanı dışındaki cluster'lar zincire alınmaz.
                if (cur < 2 || cur > maxCluster)
                {
                    if (result.Count > 0) _lastChainComplete = false;
                    break;
                }
                result.Add(cur);
                // FAT tablosu kısaltılmış okunduysa bu cluster'ın girdisi yoktur.
                if ((cur * 4) + 4 > _fat.Length)
                {
                    _lastChainComplete = false;
                    break;
                }
                uint raw = _boot.ReadFatEntry(_fat, cur);
                if (_boot.IsEndOfChain(raw)) break;

                // FAT chain'inde kırılma: sonraki cluster geçersiz.
                if (raw < 2 || raw > maxCluster)
                {
                    _lastChainComplete = false;
                    break;
                }
                cur = raw;
            }
            // Cycle tespiti — limit doldu ama chain henüz bitmedi
            if (result.Count >= limit) _lastChainComplete = false;
            return result;
        }

        /// <summary>
        /// Walks upward through ParentDirCluster, looking up the directory entry with that first
        /// cluster, until it reaches the root or a parent cannot be found. The segments are then
        /// reversed: "a.txt" inside "docs" under the root gives "\docs\a.txt". visitedClusters
        /// stops the walk on a loop. If an ancestor is missing, the path starts at the highest
        /// ancestor found.
        /// </summary>
        private string BuildPath(ExFatDirEntry entry)
        {
            var segments = new List<string>();
            var visitedClusters = new HashSet<long>();
            ExFatDirEntry current = entry;
            while (current != null)
            {
                if (!visitedClusters.Add(current.ClusterStart))
                {
                    // Cycle detected in Path chain — stop walking.
                    break;
                }

                segments.Add(current.Name ?? "Kayip");
                long parentCluster = current.ParentDirCluster;
                if (parentCluster < 2) break;

                var parent = FindDirectoryEntry(parentCluster);
                if (parent == null) break;
                current = parent;
            }

            var sb = new StringBuilder("\\");
            for (int i = segments.Count - 1; i >= 0; i--)
            {
                sb.Append(segments[i]);
                if (i > 0) sb.Append('\\');
            }
            return sb.ToString();
        }

        /// <summary>
        /// A linear search in which the first directory scanned with a matching cluster wins. It
        /// returns null for the root cluster, which ends BuildPath's walk.
        /// </summary>
        private ExFatDirEntry FindDirectoryEntry(long dirCluster)
        {
            if (dirCluster == _boot.RootDirCluster) return null;
            int count = _entries.Count;
            for (int i = 0; i < count; i++)
            {
                var entry = _entries[i];
                if (!entry.IsDirectory) continue;
                if (entry.ClusterStart == dirCluster) return entry;
            }
            return null;
        }

        /// <summary>
        /// Adds the entry to the flat list and to the list of its parent key, creating that list on
        /// first use.
        /// </summary>
        private void Register(ExFatDirEntry entry, long parentKey)
        {
            _entries.Add(entry);
            if (!_childrenByDirCluster.TryGetValue(parentKey, out var list))
            {
                list = new List<ExFatDirEntry>();
                _childrenByDirCluster.Add(parentKey, list);
            }
            list.Add(entry);
        }

        /// <summary>
        /// For directories, Meta is the first cluster, used as the Enumerate key. For files, it is
        /// the slot index within the cluster buffer that was read.
        /// </summary>
        private IFileEntry ToFileEntry(ExFatDirEntry entry, string path)
        {
            RecoveryPriority priority = DetermineRecovery(entry);
            var fe = new FileEntry
            {
                Name = entry.Name ?? string.Empty,
                Path = path,
                Kind = entry.IsDirectory ? FileSystemEntryKind.Directory : FileSystemEntryKind.File,
                Size = entry.Size,
                Deleted = entry.Deleted,
                Recovery = priority,
                ClusterStart = entry.ClusterStart,
                Meta = entry.IsDirectory ? entry.ClusterStart : entry.DirIndex,
                Dates = new FileTimes(entry.Created, entry.Modified, entry.Accessed),
                Extents = entry.Extents
            };
            return fe;
        }

        /// <summary>
        /// The deleted flag alone decides the priority.
        /// </summary>
        private static RecoveryPriority DetermineRecovery(ExFatDirEntry entry)
        {
            if (!entry.Deleted) return RecoveryPriority.High;
            return RecoveryPriority.Low;
        }

        /// <summary>
        /// Boot sector (sektör 0) okur; okunabilecek alan 512 bayttan
        /// küçükse boş dizi döner.
        /// </summary>
        private static byte[] ReadSectorZero(IBlockDevice device)
        {
            // Reads min(sector size, device size) bytes. Below 512 it returns an empty array,
            // which TryParse rejects; the read count is not checked.
            long probe = Math.Min(device.SectorSize, device.TotalBytes);
            if (probe < 512) return new byte[0];

            var buffer = new byte[probe];
            device.Read(0, buffer, (int)probe);
            return buffer;
        }

        /// <summary>
        /// Size is -1 for directories and for entries without a stream extension. DirIndex is the
        /// slot index within its cluster buffer, and ParentDirCluster is the key used in
        /// _childrenByDirCluster.
        /// </summary>
        private sealed class ExFatDirEntry
        {
            public string Name { get; set; }
            public bool Deleted { get; set; }
            public bool IsDirectory { get; set; }
            public long ClusterStart { get; set; }
            public long Size { get; set; } = -1;
            public long DirIndex { get; set; } = -1;
            public long ParentDirCluster { get; set; }
            public bool ChainComplete { get; set; } = true;
            public DateTimeOffset? Created { get; set; }
            public DateTimeOffset? Modified { get; set; }
            public DateTimeOffset? Accessed { get; set; }
            public List<DataExtent> Extents { get; set; }
            public long ContiguousLength { get; set; }
        }
    }
}
