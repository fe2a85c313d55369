/*
 * Reads a FAT12/16/32 volume through a block device. The constructor parses sector 0 into a boot
 * sector. The first Enumerate or EnumerateDeleted call runs one lazy Scan: it loads the FAT, walks
 * the root directory, then the cluster chain of every directory record it finds. Each 32-byte
 * record becomes a FatDirEntry, kept in a flat list and in a map keyed by parent directory
 * cluster. Names come from long-name parts or the 8.3 field, and extents from the FAT chain. Paths
 * are rebuilt by climbing parent keys, and each FileEntry's Meta carries the key the next
 * Enumerate call looks up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WinRecovery.Core;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// Salt-okunur FAT12/FAT16/FAT32 okuyucu: BPB ayrıştırma, FAT zinciri takibi,
    /// dizin tarama (silinmiş 0xE5 kayıtları dahil), 8.3 ve LFN (UTF-16, checksum
    /// doğrulamalı) ad çözümleme, zaman alanları ayrıştırma ve kurtarma önceliği
    /// belirleme. Diskte hiçbir yazma yapılmaz; tüm okumalar
    /// <see cref="IBlockDevice"/> üzerinden sınır denetimiyle yapılır.
    /// </summary>
    public sealed class FatFileSystem : IFileSystem
    {
        /// <summary>
        /// Raw state for one scanned record; records link to each other only by matching
        /// ParentDirCluster to a directory's ClusterStart, never by reference.
        /// </summary>
        private sealed class FatDirEntry
        {
            public string Name { get; set; }
            public bool Deleted { get; set; }
            public bool IsDirectory { get; set; }
            /// <summary>İlk küme. 0 = küme atanmamış (boş dosya/boş dizin).</summary>
            public long ClusterStart { get; set; }
            /// <summary>-1 = dizin girdisi boyutu kullanılmaz (dizinler için).</summary>
            public long Size { get; set; } = -1;
            /// <summary>
            /// Index of the record within the buffer ScanEntryRegion read: one cluster for
            /// subdirectories, or the whole FAT12/16 root region. It becomes Meta for files and the
            /// negative key of cluster-less directories.
            /// </summary>
            public long DirIndex { get; set; } = -1;
            /// <summary>Ebeveyn anahtarı: ebeveyn dizinin ilk kümesi (FAT12/16 kökü için 0).</summary>
            public long ParentDirCluster { get; set; }
            /// <summary>
            /// Copied from the chain walk's result; an entry with no valid first cluster counts as
            /// complete only when both cluster and size are zero.
            /// </summary>
            public bool ChainComplete { get; set; } = true;
            public DateTimeOffset? Created { get; set; }
            public DateTimeOffset? Modified { get; set; }
            public DateTimeOffset? Accessed { get; set; }
            /// <summary>
            /// Stays null for directories, empty files and entries whose first cluster is out of
            /// range.
            /// </summary>
            public List<DataExtent> Extents { get; set; }
        }

        private readonly IBlockDevice _device;
        private readonly FatBootSector _boot;
        /// <summary>
        /// First FAT copy as read from disk; individual cluster entries are decoded from it by the
        /// boot sector's ReadFatEntry.
        /// </summary>
        private byte[] _fat;
        /// <summary>
        /// Set before any scan work, so later calls return at once even when the FAT could not be
        /// loaded, leaving both collections empty.
        /// </summary>
        private bool _scanned;
        private List<FatDirEntry> _entries;
        /// <summary>
        /// Children grouped by parent key: RootKey for root children, otherwise the parent
        /// directory's first cluster.
        /// </summary>
        private Dictionary<long, List<FatDirEntry>> _childrenByDirCluster;
        /// <summary>
        /// Written by every ReadClusterChain call; it must be read right after the call it
        /// describes, before another chain is read.
        /// </summary>
        private bool _lastChainComplete;

        public FatFileSystem(IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
            // Sektör 0 BPB'si okunamıyor veya geçersiz: hiçbir FAT nesnesi oluşturulmaz.
            _boot = FatBootSector.TryParse(ReadSectorZero(device));
            // Construction fails outright instead of leaving an object with no boot sector;
            // TryDetect is the non-throwing probe.
            if (_boot == null) throw new NotSupportedException("sektor 0 FAT BPB girdisi degil; TryDetect kullanin");
        }

        public string Name
        {
            get
            {
                // FAT12 and FAT16 are named explicitly; every other type value reports FAT32.
                switch (_boot.Type)
                {
                    case FatType.Fat12: return "FAT12";
                    case FatType.Fat16: return "FAT16";
                    default: return "FAT32";
                }
            }
        }

        /// <summary>Sektör 0'ı okuyup geçerli bir FAT BPB'si içerip içermediğini sınar.</summary>
        public static bool TryDetect(IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Only IOException is turned into false; any other exception from the device
            // propagates.
            try
            {
                return FatBootSector.TryParse(ReadSectorZero(device)) != null;
            }
            catch (IOException)
            {
                // Sektör 0'a erişilemiyor: FAT değil.
                return false;
            }
        }

        public IFileEntry Root
        {
            get
            {
                // A new object each call. Meta is RootKey, so Enumerate(Root) looks up the same
                // key the scan used for root children. ClusterStart is -1 on FAT12/16 because
                // their root lies in a fixed region, not a cluster.
                FileEntry root = new FileEntry
                {
                    Name = string.Empty,
                    Path = "\\",
                    Kind = FileSystemEntryKind.Directory,
                    Size = -1,
                    Deleted = false,
                    Recovery = RecoveryPriority.High,
                    ClusterStart = _boot.Type == FatType.Fat32 ? _boot.RootDirCluster : -1,
                    Meta = RootKey,
                    Dates = new FileTimes(null, null, null)
                };
                return root;
            }
        }

        public IEnumerable<IFileEntry> Enumerate(IFileEntry directory)
        {
            if (directory == null) throw new ArgumentNullException("directory");
            // Only FileEntry carries the Meta key needed for lookup; other IFileEntry
            // implementations are rejected.
            FileEntry dir = directory as FileEntry;
            if (dir == null) throw new ArgumentException("girdi bu dosya sistemine ait degil", "directory");
            // A file yields an empty list rather than an error.
            if (dir.Kind != FileSystemEntryKind.Directory) return new List<IFileEntry>();

            Scan();

            List<IFileEntry> result = new List<IFileEntry>();
            List<FatDirEntry> children;
            // A directory with no cluster has a negative Meta, which never matches a scan key (0,
            // the root cluster or a cluster of at least 2), so it lists as empty.
            if (_childrenByDirCluster.TryGetValue(dir.Meta, out children))
            {
                for (int i = 0; i < children.Count; i++)
                    result.Add(ToFileEntry(children[i], BuildPath(children[i])));
            }
            return result;
        }

        public IEnumerable<IFileEntry> EnumerateDeleted()
        {
            // Covers every directory the scan reached, including deleted subdirectories, since
            // Scan follows any directory record whatever its Deleted flag.
            Scan();
            List<IFileEntry> result = new List<IFileEntry>();
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].Deleted)
                    result.Add(ToFileEntry(_entries[i], BuildPath(_entries[i])));
            }
            return result;
        }

        public void Dispose()
        {
            // Releases only the cached FAT and scan results; the device is not disposed here and
            // _scanned is left as it is.
            _fat = null;
            _entries = null;
            _childrenByDirCluster = null;
        }

        /// <summary>
        /// Key under which root children are registered: the FAT32 root cluster, or 0 on FAT12/16.
        /// Zero cannot collide with a real directory cluster, because data clusters start at 2.
        /// </summary>
        private long RootKey
        {
            get { return _boot.Type == FatType.Fat32 ? _boot.RootDirCluster : 0L; }
        }

        #region Tarama

        private void Scan()
        {
            if (_scanned) return;
            _scanned = true;
            _entries = new List<FatDirEntry>();
            _childrenByDirCluster = new Dictionary<long, List<FatDirEntry>>();

            // Without the FAT no chain can be followed, so the scan stays empty.
            if (!LoadFatTable()) return;

            // Kök dizinden itibaren girdi girdi dolaş; dizin girdileri olan alt dizinleri
            // kümeleri üzerinden tara (döngü korumalı).
            ScanRootDirectory();

            // Clusters already scanned as directories; two records pointing at one cluster, or a
            // directory cycle, scan it only once.
            HashSet<long> scannedDirs = new HashSet<long>();
            int index = 0;
            // _entries grows while this loop runs, so subdirectories found inside
            // ScanClusterDirectory are visited later in the same loop, level by level.
            while (index < _entries.Count)
            {
                FatDirEntry candidate = _entries[index];
                index++;
                if (!candidate.IsDirectory) continue;
                long cluster = candidate.ClusterStart;
                // Valid data clusters run from 2 to TotalClusters + 1; with 1000 clusters the
                // range is 2..1001.
                if (cluster < 2 || cluster > _boot.TotalClusters + 1) continue;
                if (!scannedDirs.Add(cluster)) continue; // döngü / çift atıf koruması
                ScanClusterDirectory(cluster);
            }
        }

        private bool LoadFatTable()
        {
            // A non-positive FAT size, or one over 512 MiB, is refused instead of allocated.
            long fatBytes = _boot.FatSectorCount * _boot.BytesPerSector;
            if (fatBytes <= 0 || fatBytes > 512L * 1024 * 1024) return false;
            long fatOffset = _boot.ReservedSectors * _boot.BytesPerSector;
            // A FAT that runs past the device end is cut to the bytes present, so a truncated
            // image still yields its readable part.
            if (fatOffset + fatBytes > _device.TotalBytes)
            {
                fatBytes = _device.TotalBytes - fatOffset;
                if (fatBytes <= 0) return false;
            }
            // The 512 MiB cap above keeps this cast within int range.
            int toRead = (int)fatBytes;
            _fat = new byte[toRead];
            // Any positive read counts as success; bytes past a short read stay zero.
            return _device.Read(fatOffset, _fat, toRead) > 0;
        }

        private void ScanRootDirectory()
        {
            // FAT32 keeps its root as an ordinary cluster chain; FAT12/16 keep it in a fixed
            // region located by the boot sector.
            if (_boot.Type == FatType.Fat32)
            {
                if (_boot.RootDirCluster >= 2 && _boot.RootDirCluster <= _boot.TotalClusters + 1)
                    ScanClusterDirectory(_boot.RootDirCluster);
            }
            else
            {
                long rootOffset = _boot.RootDirectoryOffset();
                long rootSize = _boot.RootDirectorySize();
                if (rootOffset < 0 || rootSize <= 0) return;
                if (rootOffset + rootSize > _device.TotalBytes) rootSize = _device.TotalBytes - rootOffset;
                if (rootSize > 0) ScanEntryRegion(rootOffset, rootSize, RootKey);
            }
        }

        private void ScanClusterDirectory(long dirCluster)
        {
            if (dirCluster < 2 || dirCluster > _boot.TotalClusters + 1) return;
            // The limit of TotalClusters + 2 exceeds the number of distinct valid clusters, so a
            // chain that reaches it must have revisited a cluster.
            List<long> chain = ReadClusterChain(dirCluster, (int)(_boot.TotalClusters + 2));
            for (int i = 0; i < chain.Count; i++)
            {
                long offset = _boot.ClusterOffset(chain[i]);
                // Stops at the first cluster that is outside the device or unreadable. A 0x00 end
                // marker only ends the current cluster, and later clusters of the chain are still
                // read.
                if (!ScanEntryRegion(offset, _boot.ClusterSize, dirCluster)) break;
            }
        }

        /// <summary>Bir alan boyunca 32 baytlık ham dizin kayıtlarını tarar; başarısızlıkta false.</summary>
        private bool ScanEntryRegion(long baseOffset, long length, long parentKey)
        {
            if (baseOffset < 0 || baseOffset >= _device.TotalBytes) return false;
            long avail = _device.TotalBytes - baseOffset;
            if (avail > length) avail = length;
            if (avail <= 0) return true;

            // Okuma boyunu sektör boyutunun katına hizala.
            avail = (avail / _device.SectorSize) * _device.SectorSize;
            if (avail <= 0) return true;

            int toRead = (int)avail;
            byte[] buf = new byte[toRead];
            int read = _device.Read(baseOffset, buf, toRead);
            if (read <= 0) return false;

            // Only whole 32-byte records are parsed; a short read just yields fewer records.
            int entryCount = read / 32;
            for (int i = 0; i < entryCount; i++)
            {
                int off = i * 32;
                byte first = buf[off];
                if (first == 0x00) return true; // kayıt sonu
                if (first == 0x2E) continue; // "." / ".." kayıtları
                byte attr = buf[off + 11];
                if (attr == 0x0F) continue; // LFN girdisi
                if ((attr & 0x08) != 0) continue; // birim etiketi
                // The index is relative to this buffer, so long-name parts can be found only
                // inside the same buffer as their short-name record.
                FatDirEntry parsed = ParseDirectoryEntry(buf, i, parentKey);
                if (parsed != null)
                    Register(parsed, parentKey);
            }
            return true;
        }

        private FatDirEntry ParseDirectoryEntry(byte[] buf, int entryIndex, long parentKey)
        {
            int off = entryIndex * 32;
            bool deleted = buf[off] == 0xE5;
            bool isDir = (buf[off + 11] & 0x10) != 0;

            FatDirEntry entry = new FatDirEntry();
            entry.Deleted = deleted;
            entry.IsDirectory = isDir;
            // On FAT32 this combines the high and low halves of the cluster field.
            entry.ClusterStart = ReadFirstCluster(buf, off);
            entry.Size = isDir ? -1L : NtfsLe.U32(buf, off + 28);
            entry.DirIndex = entryIndex;
            entry.ParentDirCluster = parentKey;
            // Creation has date, time and the 10 ms byte; access has only a date; modification has
            // date and time.
            entry.Created = ParseTimestamp(NtfsLe.U16(buf, off + 16), NtfsLe.U16(buf, off + 14), buf[off + 13]);
            entry.Accessed = ParseTimestamp(NtfsLe.U16(buf, off + 18), 0, 0);
            entry.Modified = ParseTimestamp(NtfsLe.U16(buf, off + 24), NtfsLe.U16(buf, off + 22), 0);

            if (entry.ClusterStart >= 2 && entry.ClusterStart <= _boot.TotalClusters + 1)
            {
                List<long> chain = ReadClusterChain(entry.ClusterStart, (int)(_boot.TotalClusters + 2));
                // Must be read here, before any other chain walk overwrites the flag.
                entry.ChainComplete = _lastChainComplete;
                if (!isDir && entry.Size > 0 && chain.Count > 0)
                    entry.Extents = BuildExtents(chain, entry.Size, _lastChainComplete);
            }
            else
            {
                // Without a valid cluster, only an empty record counts as complete; a deleted
                // 5000-byte file whose cluster field is 0 is marked incomplete.
                entry.ChainComplete = entry.ClusterStart == 0 && entry.Size == 0;
            }

            entry.Name = DecodeFullName(buf, off);
            // The chain is already read by now; records whose name decodes empty are dropped
            // anyway.
            if (string.IsNullOrEmpty(entry.Name)) return null;
            return entry;
        }

        /// <summary>
        /// Dizin girdisinin önündeki geçerli denetim toplamlı LFN dizisini toplar;
        /// yoksa 8.3 adı döner.
        /// </summary>
        internal string DecodeFullName(byte[] buf, int offsetBytes)
        {
            string lfn = DecodeLfnChain(buf, offsetBytes);
            if (!string.IsNullOrEmpty(lfn)) return lfn;
            return DecodeShortName(buf, offsetBytes);
        }

        private static string DecodeLfnChain(byte[] buf, int offsetBytes)
        {
            // Part 1 sits directly above the short-name record, and ordinals rise going upward, so
            // walking backward collects the parts in name order.
            int entryIndex = offsetBytes / 32;
            bool sfnDeleted = buf[offsetBytes] == 0xE5;
            List<string> parts = new List<string>(20);
            int i = entryIndex - 1;

            if (!sfnDeleted)
            {
                // SFN'den önceki LFN parçaları SFN denetim toplamıyla ve sıra numarasıyla eşleşmeli.
                byte expectedChecksum = SfnChecksum(buf, offsetBytes);
                int expectedOrdinal = 1;
                bool last = false;
                while (i >= 0)
                {
                    int lfnOff = i * 32;
                    // Checks the long-name attribute, a type byte of 0, a cluster field of 0 and
                    // the matching checksum; any mismatch rejects the whole long name, and the 8.3
                    // name is used.
                    if (buf[lfnOff + 11] != 0x0F || buf[lfnOff + 12] != 0 ||
                        NtfsLe.U16(buf, lfnOff + 26) != 0 || buf[lfnOff + 13] != expectedChecksum) return null;
                    byte seq = buf[lfnOff];
                    // A 30-character name needs three parts: ordinal 1 right above the short
                    // record, then 2, then 3 with bit 0x40 set.
                    if (seq == 0xE5 || (seq & 0x3F) != expectedOrdinal) return null;
                    parts.Add(DecodeLfnPart(buf, lfnOff));
                    if ((seq & 0x40) != 0) { last = true; break; }
                    expectedOrdinal++;
                    i--;
                    // Caps a name at 20 parts, that is 260 UTF-16 units.
                    if (parts.Count >= 20) return null;
                }
                // A run that reaches the buffer start without a part flagged last is rejected.
                if (!last || parts.Count == 0) return null;
            }
            else
            {
                // Silinmiş dosyada SFN'nin ilk baytı ezildiğinden denetim toplamı doğrulanamaz.
                // Yalnız aynı denetim toplamını paylaşan ardışık silinmiş LFN girdileri birleşir;
                // ilk uymayan girdide toplama durur.
                byte? groupChecksum = null;
                // No ordinal check here, because the first byte of each deleted part, which holds
                // the ordinal, is overwritten with 0xE5.
                while (i >= 0 && parts.Count < 20)
                {
                    int lfnOff = i * 32;
                    if (buf[lfnOff + 11] != 0x0F || buf[lfnOff] != 0xE5 ||
                        buf[lfnOff + 12] != 0 || NtfsLe.U16(buf, lfnOff + 26) != 0) break;
                    byte checksum = buf[lfnOff + 13];
                    // The first part found fixes the group's checksum.
                    if (groupChecksum == null) groupChecksum = checksum;
                    else if (checksum != groupChecksum.Value) break;
                    parts.Add(DecodeLfnPart(buf, lfnOff));
                    i--;
                }
                if (parts.Count == 0) return null;
            }

            StringBuilder full = new StringBuilder(parts.Count * 13);
            for (int p = 0; p < parts.Count; p++) full.Append(parts[p]);
            string result = full.ToString();
            return result.Length > 0 ? result : null;
        }

        /// <summary>
        /// LFN doğrulama toplamı: dizin girdisinin 0-10 baytlarındaki 8.3 ad
        /// v = ((v &amp; 1) &lt;&lt; 7) + (v &gt;&gt; 1) + bayt ile toplanır; LFN parçalarındaki
        /// checksum alanı (+13) bununla eşleşmek zorundadır.
        /// </summary>
        private static byte SfnChecksum(byte[] buf, int offsetBytes)
        {
            int sum = 0;
            for (int j = 0; j < 11; j++)
                sum = (((sum & 1) << 7) + (sum >> 1) + buf[offsetBytes + j]) & 0xFF;
            return (byte)sum;
        }

        internal static string DecodeLfnPart(byte[] entry, int offsetBytes)
        {
            // 13 UTF-16 birimi: 0..4 (off +1), 5..10 (off +14), 11..12 (off +28);
            // 0x0000 sonlandırıcısında veya 0xFFFF dolgusunda durulur.
            char[] units = new char[13];
            int u = 0;
            for (int i = 0; i < 5; i++) units[u++] = (char)NtfsLe.U16(entry, offsetBytes + 1 + i * 2);
            for (int i = 0; i < 6; i++) units[u++] = (char)NtfsLe.U16(entry, offsetBytes + 14 + i * 2);
            for (int i = 0; i < 2; i++) units[u++] = (char)NtfsLe.U16(entry, offsetBytes + 28 + i * 2);

            StringBuilder sb = new StringBuilder(13);
            for (int i = 0; i < 13; i++)
            {
                char ch = units[i];
                // Stops at the first terminator; a part filled by all 13 units has none and is
                // taken whole.
                if (ch == '\0' || ch == '\uFFFF') break;
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>8.3 adı: "GOLGE   TXT" → "GOLGE.TXT".</summary>
        internal static string DecodeShortName(byte[] buf, int offsetBytes)
        {
            char[] raw = new char[11];
            for (int i = 0; i < 11; i++)
            {
                char ch = (char)buf[offsetBytes + i];
                // A leading 0x05 stands for 0xE5 and is kept for the check below.
                if (ch < 0x20 && (i > 0 || ch != 0x05)) ch = '_'; // denetim karakteri
                raw[i] = ch;
            }
            // Silinmiş kayıtta ilk bayt 0xE5: '_' ile gösterilir.
            if (raw[0] == (char)0xE5) raw[0] = '_';
            else if (raw[0] == (char)0x05) raw[0] = '\u00E5'; // 0x05: gerçek ilk karakter 0xE5

            StringBuilder sb = new StringBuilder(12);
            // The base stops at its first space, and a dot is added only when the extension's
            // first character is not a space; "README  " with a blank extension gives "README".
            for (int i = 0; i < 8; i++)
            {
                char ch = raw[i];
                if (ch == ' ') break;
                sb.Append(ch);
            }
            for (int i = 8; i < 11; i++)
            {
                char ch = raw[i];
                if (ch == ' ') break;
                if (i == 8) sb.Append('.');
                sb.Append(ch);
            }
            return sb.ToString();
        }

        private long ReadFirstCluster(byte[] buf, int offsetBytes)
        {
            // Low 16 bits sit at offset 26; FAT32 adds the high 16 bits at offset 20, so high
            // 0x0001 and low 0x0002 give cluster 0x10002.
            long low = NtfsLe.U16(buf, offsetBytes + 26);
            if (_boot.Type != FatType.Fat32) return low;
            long high = NtfsLe.U16(buf, offsetBytes + 20);
            return (high << 16) | low;
        }

        /// <summary>
        /// Küme zincirinden veri yaması oluşturur: bitişik küme koşuları birleştirilir.
        /// Zincir eksikse kalan bayt, son kümenin hemen ardından bitişik varsayılan bir yamayla eklenir.
        /// </summary>
        private List<DataExtent> BuildExtents(List<long> chain, long fileSize, bool chainComplete)
        {
            List<DataExtent> extents = new List<DataExtent>();
            long clusterSize = _boot.ClusterSize;
            long remaining = fileSize;
            int i = 0;
            while (i < chain.Count && remaining > 0)
            {
                long firstCluster = chain[i];
                long runLength = 1;
                // Contiguous runs merge: chain 5,6,7,10 with 4096-byte clusters and a 14000-byte
                // file gives 12288 bytes at cluster 5 and 1712 bytes at cluster 10.
                while (i + runLength < chain.Count && chain[(int)(i + runLength)] == firstCluster + runLength)
                    runLength++;
                // The last extent is trimmed to the file size, so cluster slack is not included.
                long takenBytes = Math.Min(runLength * clusterSize, remaining);
                extents.Add(new DataExtent(_boot.ClusterOffset(firstCluster), takenBytes, false));
                remaining -= takenBytes;
                i += (int)runLength;
            }
            if (!chainComplete && remaining > 0 && chain.Count > 0)
            {
                // If the chain ends at cluster 20 with 3000 bytes still missing, this adds a
                // 3000-byte extent starting at cluster 21.
                long afterTailOffset = _boot.ClusterOffset(chain[chain.Count - 1] + 1);
                extents.Add(new DataExtent(afterTailOffset, remaining, false));
            }
            return extents;
        }

        #endregion

        #region Zaman alanları

        /// <summary>
        /// FAT zaman damgası: tarih 16 bit (yıl 9-15 / 1980'den itibaren, ay 5-8, gün 0-4),
        /// zaman 16 bit (saat 11-15, dakika 5-10, 2 sn çözünürlüklü saniye 0-4),
        /// ayrıca 0..199 aralığında 10 ms'lik ince çözünürlük baytı.
        /// 0 tarihi (yazılmamış alan) veya aralık dışı değerler null döner.
        /// </summary>
        internal static DateTimeOffset? ParseTimestamp(ushort date, ushort time, byte tenthsMs)
        {
            if (date == 0) return null;
            int year = 1980 + ((date >> 9) & 0x7F);
            int month = (date >> 5) & 0x0F;
            int day = date & 0x1F;
            int hour = (time >> 11) & 0x1F;
            int minute = (time >> 5) & 0x3F;
            // The fine byte carries whole seconds above 100: a seconds field of 10 with a byte of
            // 150 gives second 21 and 500 ms.
            int second = (time & 0x1F) * 2 + tenthsMs / 100;
            int millis = (tenthsMs % 100) * 10;
            // Day 31 passes this check even in shorter months; the constructor then throws, and
            // the catch below returns null.
            if (month < 1 || month > 12 || day < 1 || day > 31 || hour > 23 || minute > 59 || second > 59) return null;
            try
            {
                // Times are built with a zero offset, since the packed fields carry no time zone.
                return new DateTimeOffset(year, month, day, hour, minute, second, millis, TimeSpan.Zero);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        #endregion

        #region Küme zinciri

        /// <summary>
        /// FAT girdi zinciri: zincir sonu işareti zinciri sonlandırır; bozuk küme, döngü veya
        /// geçerli küme aralığı dışına sıçrama zinciri eksik işaretler
        /// (<c>_lastChainComplete = false</c>).
        /// </summary>
        internal List<long> ReadClusterChain(long firstCluster, int limit)
        {
            List<long> chain = new List<long>();
            // Reset on every call, so the flag describes only the most recent chain.
            _lastChainComplete = true;
            long maxCluster = _boot.TotalClusters + 1;
            long cluster = firstCluster;
            // A zero or negative limit returns an empty chain marked incomplete, since the count
            // check below then holds at once.
            int guard = limit < 0 ? 0 : limit;
            while (chain.Count < guard)
            {
                // Later values are range-checked before being followed, so in practice only the
                // starting cluster fails here, giving an empty chain that stays complete.
                if (cluster < 2 || cluster > maxCluster) { if (chain.Count > 0) _lastChainComplete = false; break; }
                chain.Add(cluster);
                uint entry = _boot.ReadFatEntry(_fat, cluster);
                // The end marker is tested before the range check, so the marker value itself is
                // never added.
                if (_boot.IsEndOfChain(entry)) break;
                if (_boot.IsBadCluster(entry) || entry < 2 || entry > maxCluster) { _lastChainComplete = false; break; }
                cluster = entry;
            }
            if (chain.Count >= guard) _lastChainComplete = false; // döngü koruması
            return chain;
        }

        #endregion

        #region Ağaç yardımcıları

        /// <summary>
        /// Collects names from the entry up to the root, then writes them in reverse. On FAT16,
        /// A.TXT inside DOCS gives pieces [A.TXT, DOCS] and the path "\DOCS\A.TXT".
        /// </summary>
        private string BuildPath(FatDirEntry entry)
        {
            List<string> pieces = new List<string>();
            HashSet<long> guard = new HashSet<long>();
            FatDirEntry current = entry;
            while (current != null)
            {
                // Stops if an ancestor's first cluster repeats, which ends parent cycles.
                if (!guard.Add(current.ClusterStart)) break; // ebeveyn döngüsü
                pieces.Add(current.Name ?? "Kayip");
                long parentCluster = current.ParentDirCluster;
                // Key 0 is the FAT12/16 root; for other keys, the climb ends when no scanned
                // directory record starts at that cluster.
                if (parentCluster <= 0) break;
                current = FindDirectoryEntry(parentCluster);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append('\\');
            for (int i = pieces.Count - 1; i >= 0; i--)
            {
                sb.Append(pieces[i]);
                if (i > 0) sb.Append('\\');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Linear search where the first match wins; if a deleted and a live directory share a
        /// cluster, whichever was registered first is returned.
        /// </summary>
        private FatDirEntry FindDirectoryEntry(long dirCluster)
        {
            for (int i = 0; i < _entries.Count; i++)
            {
                if (_entries[i].IsDirectory && _entries[i].ClusterStart == dirCluster) return _entries[i];
            }
            return null;
        }

        private void Register(FatDirEntry entry, long parentKey)
        {
            _entries.Add(entry);
            List<FatDirEntry> siblings;
            if (!_childrenByDirCluster.TryGetValue(parentKey, out siblings))
            {
                siblings = new List<FatDirEntry>();
                _childrenByDirCluster.Add(parentKey, siblings);
            }
            siblings.Add(entry);
        }

        private IFileEntry ToFileEntry(FatDirEntry entry, string path)
        {
            FileEntry fe = new FileEntry();
            fe.Name = entry.Name ?? string.Empty;
            fe.Path = path;
            fe.Kind = entry.IsDirectory ? FileSystemEntryKind.Directory : FileSystemEntryKind.File;
            fe.Size = entry.Size;
            fe.Deleted = entry.Deleted;
            fe.Recovery = DetermineRecovery(entry);
            fe.ClusterStart = entry.ClusterStart;
            // A directory's Meta must equal the key its children were registered under.
            // Cluster-less directories get -DirIndex-1, so index 3 gives -4, which matches no key.
            if (entry.IsDirectory)
                fe.Meta = entry.ClusterStart >= 2 ? entry.ClusterStart : (-entry.DirIndex - 1);
            else
                fe.Meta = entry.DirIndex;
            fe.Dates = new FileTimes(entry.Created, entry.Modified, entry.Accessed);
            // The extent list is passed on by reference, not copied.
            fe.Extents = entry.Extents;
            return fe;
        }

        private static RecoveryPriority DetermineRecovery(FatDirEntry entry)
        {
            // Live entries are High; deleted directories are Medium; deleted files with a cluster
            // depend on the chain; without one, Low if they claim data, else Medium.
            if (!entry.Deleted) return RecoveryPriority.High;
            if (entry.IsDirectory) return RecoveryPriority.Medium;
            if (entry.ClusterStart >= 2)
                return entry.ChainComplete ? RecoveryPriority.High : RecoveryPriority.Medium;
            return entry.Size > 0 ? RecoveryPriority.Low : RecoveryPriority.Medium;
        }

        private static byte[] ReadSectorZero(IBlockDevice device)
        {
            // Reads at most one sector; sectors or devices under 512 bytes give an empty array,
            // and the read count is not checked.
            long toRead = Math.Min(device.SectorSize, device.TotalBytes);
            if (toRead < 512) return new byte[0];
            byte[] sector = new byte[toRead];
            device.Read(0, sector, (int)toRead);
            return sector;
        }

        #endregion
    }
}
