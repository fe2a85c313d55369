/*
 * Reads an NTFS volume without writing to it and turns its MFT records into file entries,
 * including records no longer in use. The constructor only parses sector zero. The first call to
 * Root, Enumerate, EnumerateDeleted or GetUnallocatedClusterFilter runs ScanEntries once. That
 * scan reads MFT records through the run list of record 0 when it can, or else as one contiguous
 * area from the MFT start. It then fills three lookups: the record list, records by number and
 * children by parent number. All later calls build paths, entry objects and recovery priorities
 * from these lookups. After Dispose clears them, the lookups are null.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// Salt-okunur NTFS okuyucu. Önyükleme sektöründen MFT'nin yerini bulur ve MFT
    /// kayıtlarını ayrıştırır; dizinleri gezer, silinmiş (kullanımda olmayan) kayıtları
    /// kurtarma önceliğiyle listeler. $Bitmap okunabildiyse
    /// <see cref="GetUnallocatedClusterFilter"/> bunu bir <see cref="UnallocatedClusterFilter"/>
    /// olarak sunar.
    /// </summary>
    public sealed class NtfsFileSystem : Core.IFileSystem, IDisposable
    {
        private const string FormatName = "NTFS";
        private const string RootPath = "\\";
        /// <summary>
        /// Record 5 is treated as the root directory and record 6 as the allocation bitmap; Root,
        /// BuildPath and TryLoadAllocationBitmap look these numbers up in _entriesByNumber.
        /// </summary>
        private const long RootRecordNumber = 5;
        private const long BitmapRecordNumber = 6;
        /// <summary>
        /// Upper bound on records examined by either scan path, so a corrupt MFT size cannot drive
        /// an unbounded read.
        /// </summary>
        private const int MaxMftRecords = 4_000_000;
        /// <summary>
        /// Count of consecutive records without the FILE signature after which a scan stops, on the
        /// assumption that the rest of the MFT is unused.
        /// </summary>
        private const int BlankRecordBail = 256;
        /// <summary>
        /// Records read per device call; with 1024-byte records one read covers 65536 bytes.
        /// </summary>
        private const int RecordsPerChunk = 64;

        // Öznitelik türü imzaları (NTFS belgelerindeki değerler)
        private const uint AttrEnd = 0xFFFFFFFF;
        private const uint AttrStandardInfo = 0x10;
        private const uint AttrFileName = 0x30;
        private const uint AttrData = 0x80;
        private const uint AttrIndexRoot = 0x90;

        // MFT kayıt bayrakları
        private const ushort FlagsInUse = 0x0001;
        private const ushort FlagsDirectory = 0x0002;

        // Standart-bilgi dosya öznitelik bayrakları
        private const uint DosFileAttrDirectory = 0x0010;

        private readonly Core.IBlockDevice _device;
        private readonly NtfsBootSector _boot;
        /// <summary>
        /// These lookups stay null until ScanEntries runs; every public member except Name calls
        /// ScanEntries before touching them.
        /// </summary>
        private List<MftEntry> _entries;
        private Dictionary<long, MftEntry> _entriesByNumber;
        /// <summary>
        /// Keyed by the parent record number from the first file-name attribute; records with no
        /// such attribute land under -1.
        /// </summary>
        private Dictionary<long, List<MftEntry>> _children;
        private UnallocatedClusterFilter _bitmapFilter;
        private bool _scanned;

        public NtfsFileSystem(Core.IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            _device = device;
            // An empty array, returned when the device is smaller than 512 bytes, reaches TryParse
            // the same way as an unreadable sector.
            _boot = NtfsBootSector.TryParse(ReadSectorZero(device));
            if (_boot == null) throw new NotSupportedException("sektor 0 NTFS birim girdisi degil; TryDetect kullanin");
        }

        public string Name { get { return FormatName; } }

        public static bool TryDetect(Core.IBlockDevice device)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Only IOException is mapped to false; other exceptions from the device or the parser
            // still propagate.
            try { return NtfsBootSector.TryParse(ReadSectorZero(device)) != null; }
            catch (System.IO.IOException) { return false; }
        }

        public Core.IFileEntry Root
        {
            get
            {
                ScanEntries();
                MftEntry root;
                // If record 5 was not recovered, a synthetic root still lets callers start
                // enumerating, with Meta 5 pointing at the same children bucket.
                if (_entriesByNumber.TryGetValue(RootRecordNumber, out root)) return ToFileEntry(root, RootPath);
                return BuildRootFallback();
            }
        }

        public IEnumerable<Core.IFileEntry> Enumerate(Core.IFileEntry directory)
        {
            if (directory == null) throw new ArgumentNullException("directory");
            // Meta carries the MFT record number, so only entries created by this class can be
            // used as directory tokens.
            FileEntry token = directory as FileEntry;
            if (token == null) throw new ArgumentException("girdi bu dosya sistemine ait degil", "directory");
            ScanEntries();

            List<Core.IFileEntry> list = new List<Core.IFileEntry>();
            List<MftEntry> kids;
            if (_children.TryGetValue(token.Meta, out kids))
            {
                for (int i = 0; i < kids.Count; i++)
                {
                    // The root lists itself as its own parent, so without this check Enumerate on
                    // the root would return the root among its children.
                    if (kids[i].Number == token.Meta) continue;
                    list.Add(ToFileEntry(kids[i], BuildPath(kids[i])));
                }
            }
            return list;
        }

        public IEnumerable<Core.IFileEntry> EnumerateDeleted()
        {
            ScanEntries();
            List<Core.IFileEntry> list = new List<Core.IFileEntry>();
            for (int i = 0; i < _entries.Count; i++)
            {
                MftEntry e = _entries[i];
                // Entries are returned in scan order and each path is rebuilt from the parent
                // chain, so a deleted file whose parent record survived still gets its full path.
                if (!e.InUse) list.Add(ToFileEntry(e, BuildPath(e)));
            }
            return list;
        }

        public void Dispose()
        {
            _entries = null;
            _entriesByNumber = null;
            _children = null;
            _bitmapFilter = null;
        }

        /// <summary>
        /// $Bitmap'ten oluşturulan küme filtresi; okunamadı ya da bulunmadıysa null.
        /// </summary>
        public UnallocatedClusterFilter GetUnallocatedClusterFilter()
        {
            ScanEntries();
            return _bitmapFilter;
        }

        private void ScanEntries()
        {
            if (_scanned) return;
            // The flag is set before any work, so the scan runs at most once per instance, even
            // when it returns early on bad geometry.
            _scanned = true;

            _entries = new List<MftEntry>();
            _entriesByNumber = new Dictionary<long, MftEntry>();
            _children = new Dictionary<long, List<MftEntry>>();

            // For example MFT cluster 786432 with 4096-byte clusters gives a byte offset of
            // 3221225472.
            long mftStart = _boot.MftCluster * _boot.ClusterSize;
            // The scan never reads past the end of the device or the volume, whichever comes
            // first.
            long zoneEnd = Math.Min(_device.TotalBytes, _boot.VolumeEndBytes);
            if (mftStart < 0 || mftStart >= zoneEnd) return;

            long recordLength = _boot.MftRecordSize;
            if (recordLength <= 0 || recordLength > int.MaxValue) return;
            int recLen = (int)recordLength;

            // 0 girdi
            byte[] rec0 = new byte[recLen];
            // Record 0 describes the MFT itself; if it reads in full, carries FILE and passes
            // fixup, its run list gives the true MFT layout, including fragments.
            if (InternalBlockDeviceBridge.ReadUnaligned(_device, mftStart, rec0, recLen) == recLen
                && IsFileRecordSignature(rec0)
                && NtfsFixup.ApplyFileRecord(rec0, recLen, _boot.BytesPerSector))
            {
                MftEntry zero = ParseRecord(rec0, 0, _boot.ClusterSize);
                if (zero != null && zero.Extents != null && zero.Extents.Count > 0)
                {
                    // A fragmented MFT is followed extent by extent; the contiguous fallback below
                    // runs only when record 0 gives no extents.
                    ScanMftExtents(zero.Extents, zoneEnd, recLen);
                    TryLoadAllocationBitmap();
                    return;
                }
            }

            long bufferLen = recordLength * RecordsPerChunk;
            // Halves the buffer until it is a whole number of sectors or no larger than one
            // record; with 1024-byte records and 512-byte sectors, 65536 is kept as is.
            for (; bufferLen % _device.SectorSize != 0 && bufferLen > recordLength; bufferLen >>= 1) { }
            // If halving still left a size that is not a sector multiple, one sector is used; when
            // that is smaller than a record, chunkRecords becomes 0 and the scan returns.
            if (bufferLen % _device.SectorSize != 0) bufferLen = _device.SectorSize;

            // The record count is limited by the space up to zoneEnd and then by MaxMftRecords.
            long maxRecords = (zoneEnd - mftStart) / recordLength;
            if (maxRecords > MaxMftRecords) maxRecords = MaxMftRecords;
            int chunkRecords = (int)Math.Min(bufferLen / recordLength, maxRecords);
            if (chunkRecords <= 0) return;

            byte[] buffer = new byte[chunkRecords * recLen];
            byte[] one = new byte[recLen];

            int blanks = 0;
            for (long processed = 0; processed < maxRecords; )
            {
                long readOffset = mftStart + processed * recordLength;
                int want = chunkRecords * recLen;
                if (readOffset + want > zoneEnd)
                {
                    // Near zoneEnd only whole records are read; with 2500 bytes left and 1024-byte
                    // records, want becomes 2048.
                    want = (int)((zoneEnd - readOffset) / recLen) * recLen;
                    if (want <= 0) break;
                }
                int read = _device.Read(readOffset, buffer, want);
                // A read shorter than one record ends the scan.
                if (read < recLen) break;
                // A partial trailing record in a short read is dropped, and processed advances
                // only by whole records.
                int got = read / recLen;
                for (int r = 0; r < got; r++)
                {
                    // Each record is copied into its own buffer because fixup rewrites sector
                    // tails in place.
                    Array.Copy(buffer, r * recLen, one, 0, recLen);
                    if (!IsFileRecordSignature(one))
                    {
                        blanks++;
                        // Setting processed to maxRecords, and then leaving the inner loop, ends
                        // the outer loop too.
                        if (blanks >= BlankRecordBail) { processed = maxRecords; break; }
                        continue;
                    }
                    blanks = 0;
                    // A record whose sector tails fail the update-sequence check is skipped but
                    // does not count as blank, so it does not move the scan toward the blank-run
                    // limit.
                    if (!NtfsFixup.ApplyFileRecord(one, recLen, _boot.BytesPerSector)) continue;
                    // The record number is the record's index from the MFT start, which matches
                    // its MFT number only because this path assumes a contiguous MFT.
                    MftEntry entry = ParseRecord(one, processed + r, _boot.ClusterSize);
                    if (entry != null) Register(entry);
                }
                processed += got;
            }

            // The bitmap is loaded after all records are registered because it depends on record 6
            // being in _entriesByNumber.
            TryLoadAllocationBitmap();
        }

        private void TryLoadAllocationBitmap()
        {
            MftEntry bitmapRecord;
            if (!_entriesByNumber.TryGetValue(BitmapRecordNumber, out bitmapRecord)
                || bitmapRecord == null || bitmapRecord.Size <= 0)
                return;

            // The bitmap copy is capped at 8 MiB (8388608 bytes), however large record 6 reports
            // itself to be.
            int maxBytes = (int)Math.Min(bitmapRecord.Size, 8L << 20);
            if (maxBytes <= 0) return;
            byte[] bytes = new byte[maxBytes];
            int filled = 0;

            // Resident content is copied from the record itself; otherwise the extents are read
            // through VolumeGeometry using a temporary file entry.
            if (bitmapRecord.ResidentData != null && bitmapRecord.ResidentData.Length > 0)
            {
                filled = Math.Min(maxBytes, bitmapRecord.ResidentData.Length);
                Buffer.BlockCopy(bitmapRecord.ResidentData, 0, bytes, 0, filled);
            }
            else if (bitmapRecord.Extents != null && bitmapRecord.Extents.Count > 0)
            {
                Core.IFileEntry bitmapEntry = ToFileEntry(bitmapRecord, "\\$Bitmap");
                filled = Disk.VolumeGeometry.ReadEntryPrefix(_device, bitmapEntry, bytes, maxBytes);
            }

            if (filled > 0)
            {
                // The filter is built only from bytes actually obtained, so a short read gives a
                // filter covering fewer clusters rather than trailing zero bytes.
                if (filled < bytes.Length)
                {
                    byte[] trimmed = new byte[filled];
                    Buffer.BlockCopy(bytes, 0, trimmed, 0, filled);
                    bytes = trimmed;
                }
                _bitmapFilter = UnallocatedClusterFilter.FromBitmap(bytes, _boot.ClusterSize);
            }
        }

        private void ScanMftExtents(List<Core.DataExtent> extents, long zoneEnd, int recLen)
        {
            // With 1024-byte records a chunk is 65536 bytes; with 32768-byte records it would be 2
            // MiB, so it falls back to one record per read.
            long chunkBytes = recLen * (long)RecordsPerChunk;
            if (chunkBytes > (1 << 20)) chunkBytes = recLen;
            byte[] buffer = new byte[chunkBytes];
            byte[] one = new byte[recLen];

            int blanks = 0;
            long processed = 0;
            for (int ei = 0; ei < extents.Count && processed < MaxMftRecords; ei++)
            {
                Core.DataExtent ext = extents[ei];
                long recordsInExtent = ext.Length / recLen;
                if (recordsInExtent <= 0) continue;

                // Sparse or out-of-range extents are not read, but their records still count
                // toward processed, so record numbers in later extents keep their true positions.
                if (ext.IsSparse || ext.ByteOffset < 0 || ext.ByteOffset >= zoneEnd)
                {
                    processed += recordsInExtent;
                    continue;
                }

                long extentEnd = Math.Min(zoneEnd, ext.ByteOffset + ext.Length);
                long readOffset = ext.ByteOffset;
                // The last extent is trimmed so the total across all extents never exceeds
                // MaxMftRecords.
                long local = Math.Min(recordsInExtent, MaxMftRecords - processed);
                long localProcessed = 0;
                while (localProcessed < local && readOffset + recLen <= extentEnd)
                {
                    // A read is the smaller of one chunk and the records still owed by this
                    // extent, cut to whole records before extentEnd.
                    int want = (int)Math.Min(chunkBytes / recLen, local - localProcessed) * recLen;
                    if (readOffset + want > extentEnd)
                        want = (int)((extentEnd - readOffset) / recLen) * recLen;
                    if (want <= 0) break;
                    int read = InternalBlockDeviceBridge.ReadUnaligned(_device, readOffset, buffer, want);
                    int got = read / recLen;
                    // A read that yields no whole record abandons this extent, but processed still
                    // advances by the extent's full record count.
                    if (got <= 0) break;
                    for (int r = 0; r < got; r++)
                    {
                        Array.Copy(buffer, r * recLen, one, 0, recLen);
                        if (!IsFileRecordSignature(one))
                        {
                            blanks++;
                            // Unlike the contiguous path, the blank counter carries across
                            // extents, and reaching the limit returns at once.
                            if (blanks >= BlankRecordBail) return;
                            continue;
                        }
                        blanks = 0;
                        if (!NtfsFixup.ApplyFileRecord(one, recLen, _boot.BytesPerSector)) continue;
                        // The MFT record number is the running index across all extents plus the
                        // position inside this extent.
                        MftEntry entry = ParseRecord(one, processed + localProcessed + r, _boot.ClusterSize);
                        if (entry != null) Register(entry);
                    }
                    readOffset += got * recLen;
                    localProcessed += got;
                }
                processed += recordsInExtent;
            }
        }

        private static bool IsFileRecordSignature(byte[] rec)
        {
            // Checks only the ASCII bytes F, I, L, E at the start; fixup and parsing validate the
            // rest.
            return rec.Length >= 4 && rec[0] == 'F' && rec[1] == 'I' && rec[2] == 'L' && rec[3] == 'E';
        }

        private void Register(MftEntry entry)
        {
            _entries.Add(entry);
            // A later record with the same number replaces the earlier one in the lookup, while
            // both stay in _entries and in their parent buckets.
            _entriesByNumber[entry.Number] = entry;
            List<MftEntry> bucket;
            if (!_children.TryGetValue(entry.ParentNumber, out bucket))
            {
                bucket = new List<MftEntry>();
                _children.Add(entry.ParentNumber, bucket);
            }
            bucket.Add(entry);
        }

        // ------------------------------------------------------------------ MFT record parsing

        private static MftEntry ParseRecord(byte[] rec, long recordNumber, long clusterSize)
        {
            // 0x30 bytes is the smallest buffer from which the header fields read below are taken.
            if (rec.Length < 0x30) return null;

            // Offset 0x14 holds where the first attribute starts; 0 or a start too close to the
            // end rejects the record.
            int attrOff = NtfsLe.U16(rec, 0x14);
            if (attrOff <= 0 || attrOff + 16 > rec.Length) return null;

            // Yalnız temel kayıtlar işlenir; eklenti kayıtları
            // (BaseFileRecordSegment != 0) atlanır.
            long baseRef = NtfsLe.I64(rec, 0x20);
            // A non-zero value at 0x20 marks an extension record of another file, whose attributes
            // are not merged into the base record.
            if (baseRef != 0) return null;

            ushort recordFlags = NtfsLe.U16(rec, 0x16);
            MftEntry entry = new MftEntry();
            entry.Number = recordNumber;
            // Flag bit 0x0001 clear marks the record as not in use; EnumerateDeleted and
            // DetermineRecovery rely on this field.
            entry.InUse = (recordFlags & FlagsInUse) != 0;
            entry.IsDirectory = (recordFlags & FlagsDirectory) != 0;

            int pos = attrOff;
            while (pos + 16 <= rec.Length)
            {
                uint type = NtfsLe.U32(rec, pos);
                // Both the end marker and a zero type end the walk, so a zero-filled tail stops
                // parsing instead of looping.
                if (type == AttrEnd || type == 0) break;
                long attrLen = NtfsLe.U32(rec, pos + 4);
                // A length under 16 or running past the buffer ends the walk; this also guarantees
                // pos always moves forward.
                if (attrLen < 16 || pos + attrLen > rec.Length) break;
                bool nonResident = rec[pos + 8] != 0;
                int nameLength = rec[pos + 9];

                if (type == AttrStandardInfo && !nonResident)
                {
                    ParseStandardInfo(rec, pos, entry);
                }
                else if (type == AttrFileName && !nonResident)
                {
                    ParseFileName(rec, pos, entry);
                }
                else if (type == AttrData)
                {
                    // Yalnız adsız $DATA akışı dosyanın içeriğidir; adlı akışlar
                    // boyutu ve kurtarılabilirliği belirlemez.
                    if (nameLength == 0)
                    {
                        if (nonResident)
                        {
                            ParseNonResidentData(rec, pos, attrLen, clusterSize, entry);
                        }
                        else
                        {
                            ParseResidentData(rec, pos, entry);
                        }
                    }
                }
                else if (type == AttrIndexRoot)
                {
                    // An index root attribute marks the record as a directory even when the record
                    // flags do not.
                    entry.IsDirectory = true;
                }

                pos += (int)attrLen;
                // Rounds up to a multiple of 8, for example pos 90 becomes 96.
                pos = (pos + 7) & ~7; // sekizli hizalama
            }

            entry.Name = ChooseName(entry);
            return entry;
        }

        private static void ParseStandardInfo(byte[] rec, int attrOffset, MftEntry entry)
        {
            // For a resident attribute, offset 20 gives the value start relative to the attribute
            // and offset 16 gives the value length.
            int valueOff = attrOffset + NtfsLe.U16(rec, attrOffset + 20);
            long valueLen = NtfsLe.U32(rec, attrOffset + 16);
            if (valueLen < 32 || valueOff + valueLen > rec.Length) return;
            // Three 8-byte timestamps are read from value offsets 0, 8 and 24; the one at 16 is
            // not used.
            entry.Created = ToDateTimeOffset(NtfsLe.I64(rec, valueOff));
            entry.Modified = ToDateTimeOffset(NtfsLe.I64(rec, valueOff + 8));
            entry.Accessed = ToDateTimeOffset(NtfsLe.I64(rec, valueOff + 24));
            // The directory bit in the DOS attribute word at value offset 32 also marks the record
            // as a directory, when the value is long enough to hold it.
            if (valueLen >= 36 && valueOff + 36 <= rec.Length
                && (NtfsLe.U32(rec, valueOff + 32) & DosFileAttrDirectory) != 0)
            {
                entry.IsDirectory = true;
            }
        }

        private static void ParseFileName(byte[] rec, int attrOffset, MftEntry entry)
        {
            int valueOff = attrOffset + NtfsLe.U16(rec, attrOffset + 20);
            long valueLen = NtfsLe.U32(rec, attrOffset + 16);
            if (valueLen < 66 || valueOff + valueLen > rec.Length) return;
            // The name length in UTF-16 characters is at value offset 0x40, its name space at
            // 0x41, and the characters start at 66, so they take nameLen * 2 bytes.
            int nameLen = rec[valueOff + 0x40];
            int nameSpace = rec[valueOff + 0x41];
            if (nameLen <= 0 || nameLen >= 512 || nameSpace < 0 || nameSpace >= entry.NamesBySpace.Length)
                return;
            if (valueOff + 66 + nameLen * 2 > rec.Length) return;
            string name = Encoding.Unicode.GetString(rec, valueOff + 66, nameLen * 2);
            // Only the first name seen for each name space is kept; ChooseName picks among them
            // later.
            if (entry.NamesBySpace[nameSpace] == null) entry.NamesBySpace[nameSpace] = name;
            if (entry.ParentNumber < 0)
            {
                long parentRef = NtfsLe.I64(rec, valueOff); // dosya başvurusu: alt 48 bit + 16 bit sıra
                // The parent comes from the first accepted file-name attribute; the mask drops the
                // top 16 bits, so 0x0005000000000005 gives record 5.
                entry.ParentNumber = parentRef & 0x0000FFFFFFFFFFFFL;
            }
        }

        private static void ParseNonResidentData(byte[] rec, int attrOffset, long attrLen, long clusterSize, MftEntry entry)
        {
            int minHeaderLength = 0x38; // Gerçek boyut alanı dahil en az 0x38 bayt gerekir.
            if (attrLen < minHeaderLength || attrOffset + minHeaderLength > rec.Length) return;

            // Gerçek veri boyutu (0x30); boyut yalnız büyütülür.
            long realSize = NtfsLe.I64(rec, attrOffset + 0x30);
            // Size starts at -1 and only grows, so the largest size seen across unnamed data
            // attributes wins.
            if (realSize > entry.Size) entry.Size = realSize;

            // Tüm koşu listesini ayrıştır.
            List<Core.DataExtent> extents = ParseAllDataRuns(rec, attrOffset, attrLen, clusterSize);
            if (extents.Count > 0)
            {
                entry.Extents = extents;
                // ClusterStart, seyrek olmayan ilk koşunun kümesidir.
                for (int i = 0; i < extents.Count; i++)
                {
                    if (extents[i].IsSparse)
                        continue;
                    if (clusterSize <= 0)
                        continue;
                    // ClusterStart is derived from the first non-sparse extent: a ByteOffset of
                    // 603979776 with 4096-byte clusters gives cluster 147456.
                    entry.ClusterStart = extents[i].ByteOffset / clusterSize;
                    entry.HasDataRun = true;
                    break;
                }
            }
        }

        private static void ParseResidentData(byte[] rec, int attrOffset, MftEntry entry)
        {
            int valueOff = attrOffset + NtfsLe.U16(rec, attrOffset + 20);
            long valueLen = NtfsLe.U32(rec, attrOffset + 16);
            // A value starting before its own attribute header, or running past the record, leaves
            // the entry without resident data.
            if (valueLen < 0 || valueOff < attrOffset || valueOff + valueLen > rec.Length) return;
            entry.HasResidentData = true;
            // Boyut yalnız büyütülür.
            if (valueLen > entry.Size) entry.Size = valueLen;

            // Satıriçi veri, sonradan ek disk okuması olmadan kullanılabilsin diye kopyalanır.
            byte[] payload = new byte[valueLen];
            // The copy keeps the content after the record buffer, which the scan loops reuse for
            // the next record.
            if (valueLen > 0) Buffer.BlockCopy(rec, valueOff, payload, 0, (int)valueLen);
            entry.ResidentData = payload;
        }

        /// <summary>
        /// NTFS FILETIME değerini DateTimeOffset'e çevirir; sıfır, negatif ya da
        /// aralık dışı değerlerde null döner.
        /// </summary>
        private static DateTimeOffset? ToDateTimeOffset(long fileTime)
        {
            // Zero means no timestamp, and a negative value would be rejected by FromFileTimeUtc;
            // both become null.
            if (fileTime <= 0) return null;
            try
            {
                return new DateTimeOffset(DateTime.FromFileTimeUtc(fileTime));
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static List<Core.DataExtent> ParseAllDataRuns(byte[] rec, int attrOffset, long attrLen, long clusterSize)
        {
            var extents = new List<Core.DataExtent>();
            // Offset 0x20 of a non-resident attribute gives where its run list starts, relative to
            // the attribute.
            int runOff = NtfsLe.U16(rec, attrOffset + 0x20);
            int attrEnd = Math.Min(rec.Length, attrOffset + (int)attrLen);
            if (runOff <= 0 || attrOffset + runOff >= attrEnd) return extents;
            if (clusterSize <= 0) return extents;

            int p = attrOffset + runOff;
            long currentLcn = 0;
            while (p < attrEnd)
            {
                // The low nibble of the header gives the byte count of the cluster count and the
                // high nibble gives the byte count of the LCN delta; a zero header ends the list.
                byte header = rec[p++];
                if (header == 0) break;
                int lenSize = header & 0x0F;
                int offSize = (header >> 4) & 0x0F;
                if (lenSize == 0 || lenSize > 8 || offSize > 8) break;
                if (p + lenSize + offSize > attrEnd) break;
                long clusterCount = 0;
                for (int i = 0; i < lenSize; i++)
                {
                    // For header 0x31 followed by 10 00 40 02, the count is 16 clusters and the
                    // delta is 0x024000, that is 147456; with 4096-byte clusters that makes an
                    // extent at 603979776 of 65536 bytes.
                    clusterCount |= ((long)rec[p + i]) << (8 * i);
                }
                long lcnDelta = 0;
                for (int i = 0; i < offSize; i++)
                {
                    lcnDelta |= ((long)rec[p + lenSize + i]) << (8 * i);
                }
                // The delta is signed: with two delta bytes 00 FF the top bit is set, so 0xFF00 is
                // extended to -256 and the run lies before the previous one.
                if (offSize > 0 && offSize < 8 && (rec[p + lenSize + offSize - 1] & 0x80) != 0)
                {
                    lcnDelta |= ~((1L << (offSize * 8)) - 1);
                }
                p += lenSize + offSize;
                // A zero-length run adds no extent but its bytes were already consumed, so parsing
                // continues with the next header.
                if (clusterCount <= 0) continue;

                long runLen = clusterCount * clusterSize;
                if (offSize == 0)
                {
                    // Seyrek koşu: diskte karşılığı olan küme yok.
                    extents.Add(new Core.DataExtent(0, runLen, true));
                }
                else
                {
                    // Each delta is relative to the previous non-sparse run, so sparse runs do not
                    // change currentLcn.
                    currentLcn += lcnDelta;
                    // A negative absolute cluster ends the list; the runs already collected are
                    // kept.
                    if (currentLcn < 0) break;
                    extents.Add(new Core.DataExtent(currentLcn * clusterSize, runLen, false));
                }
            }
            return extents;
        }

        private static string ChooseName(MftEntry entry)
        {
            // Name spaces are tried in the order 1, 3, 0, 2; the second loop covers any other
            // slot, which a four-element array never holds.
            int[] priority = { 1, 3, 0, 2 };
            for (int i = 0; i < priority.Length; i++)
            {
                if (entry.NamesBySpace[priority[i]] != null) return entry.NamesBySpace[priority[i]];
            }
            for (int i = 0; i < entry.NamesBySpace.Length; i++)
            {
                if (entry.NamesBySpace[i] != null) return entry.NamesBySpace[i];
            }
            return null;
        }

        private string BuildPath(MftEntry entry)
        {
            if (entry.Number == RootRecordNumber) return RootPath;
            List<string> parts = new List<string>();
            HashSet<long> seen = new HashSet<long>();
            MftEntry cur = entry;
            // The seen set stops parent cycles, for example two records that each name the other
            // as parent.
            while (cur != null && cur.Number != RootRecordNumber && seen.Add(cur.Number))
            {
                parts.Add(NameOf(cur));
                MftEntry parent;
                // When the parent is unknown or missing, the walk stops and the path is built from
                // the ancestors found so far, placed directly under the root.
                if (cur.ParentNumber < 0 || !_entriesByNumber.TryGetValue(cur.ParentNumber, out parent)) break;
                cur = parent;
            }
            StringBuilder sb = new StringBuilder(RootPath);
            // Parts were collected from child to ancestor, so they are appended in reverse: record
            // 40 a.txt with parent 30 docs under root gives \docs\a.txt.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                sb.Append(parts[i]);
                if (i > 0) sb.Append('\\');
            }
            return sb.ToString();
        }

        private static string NameOf(MftEntry entry)
        {
            // A record with no file-name attribute gets a placeholder such as Unknown_40, so paths
            // and names are never null.
            return entry.Name ?? ("Unknown_" + entry.Number.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private Core.IFileEntry ToFileEntry(MftEntry entry, string path)
        {
            return new FileEntry
            {
                Name = NameOf(entry),
                Path = path,
                Kind = entry.IsDirectory ? Core.FileSystemEntryKind.Directory : Core.FileSystemEntryKind.File,
                Size = entry.IsDirectory ? -1 : entry.Size,
                Deleted = !entry.InUse,
                Recovery = DetermineRecovery(entry),
                ClusterStart = entry.ClusterStart,
                Meta = entry.Number,
                Dates = new Core.FileTimes(entry.Created, entry.Modified, entry.Accessed),
                Extents = entry.Extents,
                ResidentData = entry.ResidentData
            };
        }

        private Core.RecoveryPriority DetermineRecovery(MftEntry entry)
        {
            // Records in use are always High and deleted directories Medium; only deleted files
            // with a size go through the data checks below.
            if (entry.InUse) return Core.RecoveryPriority.High;
            if (entry.IsDirectory) return Core.RecoveryPriority.Medium;
            if (entry.Size > 0)
            {
                // Boyutu olup ne veri koşusu ne satıriçi verisi olan kayıttan veri geri alınamaz.
                if (!entry.HasDataRun && !entry.HasResidentData)
                {
                    return Core.RecoveryPriority.Low;
                }
                // A deleted file whose first cluster the bitmap no longer reports as unallocated
                // gets Low. Without a bitmap, or without a known first cluster, the file stays
                // High.
                if (_bitmapFilter != null && entry.ClusterStart >= 0 && !_bitmapFilter.IsUnallocated(entry.ClusterStart))
                {
                    return Core.RecoveryPriority.Low;
                }
                return Core.RecoveryPriority.High;
            }
            // Boyutsuz silinmiş kayıtlar orta öncelikte listelenir.
            return Core.RecoveryPriority.Medium;
        }

        private static Core.IFileEntry BuildRootFallback()
        {
            return new FileEntry
            {
                Name = string.Empty,
                Path = RootPath,
                Kind = Core.FileSystemEntryKind.Directory,
                Size = -1,
                Deleted = false,
                Recovery = Core.RecoveryPriority.High,
                ClusterStart = -1,
                Meta = RootRecordNumber,
                Dates = new Core.FileTimes(null, null, null)
            };
        }

        private static byte[] ReadSectorZero(Core.IBlockDevice device)
        {
            long sector = Math.Min(device.SectorSize, device.TotalBytes);
            // Devices smaller than 512 bytes yield an empty array, which the boot-sector parser
            // receives instead of a short read.
            if (sector < 512) return new byte[0];
            byte[] buf = new byte[sector];
            device.Read(0, buf, (int)sector);
            return buf;
        }

        private sealed class MftEntry
        {
            public MftEntry()
            {
                // NamesBySpace holds one slot per file-name space, indexed by the name-space byte
                // that ParseFileName checks against its length.
                NamesBySpace = new string[4];
                Number = 0;
                InUse = false;
                IsDirectory = false;
                Name = null;
                // -1 marks ParentNumber, Size and ClusterStart as not yet known; ParseFileName
                // sets the parent only while it is still -1.
                ParentNumber = -1;
                Size = -1;
                ClusterStart = -1;
                HasDataRun = false;
                HasResidentData = false;
                Created = null;
                Modified = null;
                Accessed = null;
            }

            public long Number;
            public bool InUse;
            public bool IsDirectory;
            public string[] NamesBySpace;
            public string Name;
            public long ParentNumber;
            public long Size;
            public long ClusterStart;
            public bool HasDataRun;
            public bool HasResidentData;
            public DateTimeOffset? Created;
            public DateTimeOffset? Modified;
            public DateTimeOffset? Accessed;
            public List<Core.DataExtent> Extents;
            public byte[] ResidentData;
        }
    }
}
