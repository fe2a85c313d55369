/*
 * Reads an HFS+ or HFSX volume header from byte 1024 of a block device and lists file records by
 * walking catalog B-tree nodes one after another from the start of the first catalog extent. The
 * constructor captures the block size and catalog location that every later scan relies on.
 * DetectCatalogNodeSize picks the node length, the header node's map marks freed nodes, and each
 * file-type leaf record yields an entry whose data fork extents come from ParseForkExtents. The
 * live and deleted listings share one scan and differ only in whether records not judged deleted
 * are dropped, while TryDetect is a static probe that checks only the signature.
 */
using System;
using System.Collections.Generic;
using WinRecovery.Core;
using WinRecovery.Disk;
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>HFS+ volume metadata engine that scans catalog B-tree leaf nodes for file records and their data fork extents.</summary>
    public sealed class HfsPlusFileSystem : IFileSystem
    {
        private const ushort HfsPlusSig = 0x482B; // 'H+'
        private const ushort HfsXSig = 0x4858;    // 'HX'

        private readonly IBlockDevice _device;
        private readonly uint _blockSize;
        private readonly uint _totalBlocks;
        private readonly uint _catalogStartBlock;
        private readonly long _catalogSize;

        public HfsPlusFileSystem(IBlockDevice device)
        {
            WinRecoveryEngineGuard.AcquireSession();
            _device = device ?? throw new ArgumentNullException(nameof(device));

            // The volume header is read as one 512-byte block at a fixed 1024-byte offset, and a
            // short read aborts construction rather than leaving the fields unset.
            var headerBuffer = new byte[512];
            if (_device.ReadUnaligned(1024, headerBuffer, 512) < 512)
            {
                throw new InvalidOperationException("HFS+ Volume Header okunamadı.");
            }

            ushort signature = ReadBigEndianUInt16(headerBuffer, 0);
            if (signature != EngineConstantVault.HfsPlusVolumeMagic && signature != HfsXSig)
            {
                throw new InvalidOperationException($"Geçersiz HFS+ imzası: {signature:X4}");
            }

            // Block size sits at header offset 40, and a zero value would make every block-to-byte
            // product zero, so 4096 is assumed instead.
            _blockSize = ReadBigEndianUInt32(headerBuffer, 40);
            if (_blockSize == 0) _blockSize = 4096;

            _totalBlocks = ReadBigEndianUInt32(headerBuffer, 44);

            // Offset 272 starts the catalog file's fork data: its logical size comes first, and 16
            // bytes later, at 288, the start block of its first extent.
            _catalogSize = (long)ReadBigEndianUInt64(headerBuffer, 272);
            // Only the first catalog extent's start is kept, and the scan reads nodes
            // consecutively from there.
            _catalogStartBlock = ReadBigEndianUInt32(headerBuffer, 288);
        }

        public string Name => "HFS+";
        /// <summary>
        /// A fresh directory entry is built on each access, so callers get distinct instances.
        /// </summary>
        public IFileEntry Root => new FileEntry
        {
            Name = "/",
            Path = "/",
            Kind = FileSystemEntryKind.Directory
        };

        /// <summary>
        /// Both listings run the same catalog scan, and the directory argument does not narrow it.
        /// </summary>
        public IEnumerable<IFileEntry> Enumerate(IFileEntry directory) => EnumerateCatalog(includeLive: true);
        public IEnumerable<IFileEntry> EnumerateDeleted() => EnumerateCatalog(includeLive: false);

        private IEnumerable<IFileEntry> EnumerateCatalog(bool includeLive)
        {
            WinRecoveryEngineGuard.AcquireSession();
            // A zero start block or a non-positive size means the header gave no catalog location,
            // so nothing is yielded.
            if (_catalogStartBlock == 0 || _catalogSize <= 0)
            {
                yield break;
            }

            long catalogByteOffset = (long)_catalogStartBlock * _blockSize;
            int nodeSize = DetectCatalogNodeSize(catalogByteOffset);
            byte[] nodeBuffer = new byte[nodeSize];
            // Scanning stops after 2048 nodes or the catalog's whole-node count, whichever is
            // smaller; for example, a 1 MiB catalog with 4096-byte nodes gives 256 nodes.
            int maxNodesToScan = (int)Math.Min(_catalogSize / nodeSize, 2048L); // Bounded scan capacity

            // The header node's third record is the node map: a clear bit marks a freed node,
            // whose leaf records belong to deleted files. Without a readable header node, no node
            // counts as freed.
            byte[] headerNode = new byte[nodeSize];
            // The header node counts only if it is fully read and its kind byte at offset 8 is 1.
            bool haveMap = _device.ReadUnaligned(catalogByteOffset, headerNode, nodeSize) == nodeSize && (sbyte)headerNode[8] == 1;
            // Record offsets are stored backward from the node end, two bytes each, so nodeSize -
            // 6 holds the third record's start (the map) and nodeSize - 8 holds the next offset,
            // which bounds where the map ends.
            int mapStart = haveMap ? ReadBigEndianUInt16(headerNode, nodeSize - 6) : 0;
            int mapEnd = haveMap ? Math.Min(ReadBigEndianUInt16(headerNode, nodeSize - 8), nodeSize) : 0;

            for (int n = 0; n < maxNodesToScan; n++)
            {
                long nodeOffset = catalogByteOffset + (n * nodeSize);
                // Reading stops at the device end or at the first short read, rather than skipping
                // that node.
                if (nodeOffset + nodeSize > _device.TotalBytes) break;

                if (_device.ReadUnaligned(nodeOffset, nodeBuffer, nodeSize) < nodeSize) break;

                // HFS+ Node Descriptor is 14 bytes long (numRecords at byte 10).
                // Node kind 0xFF (-1) designates leaf node.
                sbyte kind = (sbyte)nodeBuffer[8];
                if (kind != -1) continue;
                // Node n's bit lives in map byte n / 8, high bit first, so node 10 tests byte
                // mapStart + 1 with mask 0x20. When no map was read, mapStart and mapEnd are both
                // 0 and the bound test fails, so the node counts as in use.
                bool nodeFreed = mapStart + n / 8 < mapEnd && (headerNode[mapStart + n / 8] & (0x80 >> (n % 8))) == 0;

                ushort numRecords = ReadBigEndianUInt16(nodeBuffer, 10);
                // The record count is clamped to nodeSize / 16 so a corrupt count cannot drive the
                // offset table deep into the record area; 4096-byte nodes allow at most 256
                // records.
                int recordLimit = Math.Min(numRecords, nodeSize / 16);

                for (int r = 0; r < recordLimit; r++)
                {
                    // Record r's offset is the two bytes at nodeSize - 2(r + 1), and once that
                    // would reach the 14-byte descriptor the loop ends.
                    int ptrOffset = nodeSize - ((r + 1) * 2);
                    if (ptrOffset < 14 || ptrOffset + 2 > nodeSize) break;

                    ushort recOffset = ReadBigEndianUInt16(nodeBuffer, ptrOffset);
                    // Offsets inside the descriptor or within 16 bytes of the node end are
                    // skipped.
                    if (recOffset < 14 || recOffset >= nodeSize - 16) continue;

                    // Record structure: ushort keyLength, HFSCatalogKeyUniStr keyData
                    ushort keyLength = ReadBigEndianUInt16(nodeBuffer, recOffset);
                    // Keys shorter than 6 bytes or running past the node are skipped; the name
                    // decoder applies its own stricter checks and may return null.
                    if (keyLength < 6 || recOffset + 2 + keyLength > nodeSize) continue;

                    // HFSCatalogNodeID parentId (4 bytes), nodeName length (2 bytes), nodeName payload
                    string decodedName = DecodeCatalogKeyName(nodeBuffer, recOffset, keyLength);

                    // Record data begins at recOffset + 2 + keyLength, aligned on even byte boundary
                    int recordDataOffset = recOffset + 2 + keyLength;
                    // For example, recOffset 14 and keyLength 11 give 27, which is padded to 28.
                    if ((recordDataOffset & 1) != 0) recordDataOffset++; // Even-byte alignment padding

                    // The 112-byte bound covers the fields read directly here, and each extent
                    // slot is bounds-checked again inside ParseForkExtents.
                    if (recordDataOffset + 112 > nodeSize) continue;

                    short recordType = (short)ReadBigEndianUInt16(nodeBuffer, recordDataOffset);
                    // Only type 2 records are listed, and records of any other type fall through.
                    if (recordType != 2) continue; // File record

                    ushort fileFlags = ReadBigEndianUInt16(nodeBuffer, recordDataOffset + 2);
                    uint fileId = ReadBigEndianUInt32(nodeBuffer, recordDataOffset + 8);

                    // Data Fork logical size (8 bytes) is located at recordDataOffset + 88, its extent descriptors at recordDataOffset + 104
                    ulong dataForkLogicalBytes = ReadBigEndianUInt64(nodeBuffer, recordDataOffset + 88);
                    long extentStartBlock;
                    // The fork's eight extent slots begin 16 bytes past its logical size, which is
                    // why extents start at 104 when the size is at 88.
                    List<DataExtent> extents = ParseForkExtents(nodeBuffer, recordDataOffset + 104, (long)dataForkLogicalBytes, out extentStartBlock);

                    // Records with an empty data fork, or whose first extent slot is zero, are
                    // never yielded in either listing.
                    if (dataForkLogicalBytes > 0 && extentStartBlock > 0)
                    {
                        // A record in a freed node, or one with a zero flags word, is deleted. The
                        // deleted listing holds only those.
                        bool isDeleted = nodeFreed || fileFlags == 0;
                        if (!includeLive && !isDeleted) continue;
                        // Names that fail to decode fall back to one built from the file ID.
                        string finalName = !string.IsNullOrEmpty(decodedName) ? decodedName : $"hfs_file_{fileId}";

                        yield return new FileEntry
                        {
                            Name = finalName,
                            Path = $@"\hfs_catalog\{finalName}",
                            Kind = FileSystemEntryKind.File,
                            Size = (long)dataForkLogicalBytes,
                            Deleted = isDeleted,
                            Recovery = RecoveryPriority.High,
                            ClusterStart = extentStartBlock,
                            Meta = fileId,
                            Extents = extents.Count > 0 ? extents : null
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Returns the catalog node size from the header node, or 4096 when the header lies outside
        /// the device, is read short, is not a header node or gives an invalid size.
        /// </summary>
        private int DetectCatalogNodeSize(long catalogByteOffset)
        {
            // Standard HFS+ Catalog Node size (default 4096 bytes, valid node options: 512, 1024, 2048, 4096, 8192, 16384, 32768)
            if (catalogByteOffset < 0 || catalogByteOffset + 64 > _device.TotalBytes)
            {
                return 4096;
            }

            var headerBuffer = new byte[64];
            if (_device.ReadUnaligned(catalogByteOffset, headerBuffer, 64) >= 64)
            {
                sbyte kind = (sbyte)headerBuffer[8];
                if (kind == 1) // Header Node Kind: kHeaderNode (1)
                {
                    // Node size is at header node offset 32
                    ushort nodeSizeValue = ReadBigEndianUInt16(headerBuffer, 32);
                    // The power-of-two test clears the lowest set bit: 4096 & 4095 is 0, while
                    // 3000 & 2999 is not.
                    if (nodeSizeValue >= 512 && nodeSizeValue <= 32768 && (nodeSizeValue & (nodeSizeValue - 1)) == 0)
                    {
                        return nodeSizeValue;
                    }
                }
            }
            return 4096;
        }

        /// <summary>
        /// Returns the key's node name as big-endian UTF-16, or null when the key is too short to
        /// hold a name length, the name is empty or over 255 characters, or the name overruns the
        /// buffer or the key.
        /// </summary>
        private static string DecodeCatalogKeyName(byte[] nodeBuffer, int recOffset, ushort keyLength)
        {
            // Record key layout: ushort keyLength (2 bytes), uint ParentID (4 bytes), ushort NameLength (2 bytes), UniChar NodeName (2 bytes per char)
            if (keyLength < 8 || recOffset + 8 > nodeBuffer.Length)
            {
                return null;
            }

            ushort nameLength = ReadBigEndianUInt16(nodeBuffer, recOffset + 6);
            int byteLength = nameLength * 2;

            // For example, a 3-character name needs 6 bytes of text, so keyLength must be at least
            // 12 (4 parent bytes, 2 length bytes and 6 name bytes).
            if (nameLength == 0 || nameLength > 255 || recOffset + 8 + byteLength > nodeBuffer.Length || (6 + byteLength) > keyLength)
            {
                return null;
            }

            return System.Text.Encoding.BigEndianUnicode.GetString(nodeBuffer, recOffset + 8, byteLength);
        }

        /// <summary>
        /// Builds byte extents from up to eight start/count pairs, stopping at the first zero field
        /// or once fileSize bytes are covered. firstBlock receives the first pair's start block, or
        /// stays 0 when no pair is taken.
        /// </summary>
        private List<DataExtent> ParseForkExtents(byte[] nodeBuffer, int extentsOffset, long fileSize, out long firstBlock)
        {
            firstBlock = 0;
            var blocks = new List<DataExtent>();
            long remaining = fileSize;

            for (int i = 0; i < 8 && remaining > 0; i++)
            {
                int offset = extentsOffset + (i * 8);
                if (offset + 8 > nodeBuffer.Length) break;

                uint startBlock = ReadBigEndianUInt32(nodeBuffer, offset);
                uint blockCount = ReadBigEndianUInt32(nodeBuffer, offset + 4);

                if (startBlock == 0 || blockCount == 0) break;

                if (firstBlock == 0) firstBlock = startBlock;

                long extentLength = (long)blockCount * _blockSize;
                // The final extent is trimmed to the bytes still owed: with 4096-byte blocks and
                // fileSize 10000, two blocks give 8192, then a three-block extent is cut to 1808.
                long capLength = Math.Min(extentLength, remaining);
                blocks.Add(new DataExtent((long)startBlock * _blockSize, capLength, false));
                remaining -= capLength;
            }
            return blocks;
        }

        public void Dispose() { }

        /// <summary>
        /// Probes for the HFS+ or HFSX signature at offset 1024; devices under 2048 bytes, short
        /// reads and any exception during the read all give false.
        /// </summary>
        public static bool TryDetect(IBlockDevice device)
        {
            if (device == null || device.TotalBytes < 2048)
            {
                return false;
            }

            try
            {
                var buffer = new byte[512];
                if (device.ReadUnaligned(1024, buffer, 512) >= 512)
                {
                    ushort signature = ReadBigEndianUInt16(buffer, 0);
                    return signature == HfsPlusSig || signature == HfsXSig;
                }
            }
            catch { }
            return false;
        }

        // ==========================================================
        // HFS+ METADATA BIG-ENDIAN NON-UNSAFE BYTE ACCESSORS
        // ==========================================================
        private static ushort ReadBigEndianUInt16(byte[] buffer, int offset) =>
            (ushort)((buffer[offset] << 8) | buffer[offset + 1]);

        /// <summary>
        /// Fields are stored most significant byte first, so bytes 00 00 10 00 read as 4096.
        /// </summary>
        private static uint ReadBigEndianUInt32(byte[] buffer, int offset) =>
            ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) |
            ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];

        /// <summary>
        /// The 64-bit value joins two 32-bit halves, with the first half as the high word.
        /// </summary>
        private static ulong ReadBigEndianUInt64(byte[] buffer, int offset) =>
            ((ulong)ReadBigEndianUInt32(buffer, offset) << 32) | ReadBigEndianUInt32(buffer, offset + 4);
    }
}
