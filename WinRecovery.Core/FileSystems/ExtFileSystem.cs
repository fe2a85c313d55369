/*
 * Reads an ext2/3/4 superblock once in the constructor to fix the block, inode and descriptor
 * geometry, then lazily walks block group descriptors and their inode tables to yield deleted
 * regular files and directories. Each candidate inode's block map goes through ParseInodeExtents,
 * which turns either a depth-zero extent header or the twelve direct block pointers into
 * byte-offset extents clipped to the file size. Enumerate ignores its argument and returns the
 * same deleted-inode scan, so no live directory tree is exposed. TryDetect is a static probe that
 * checks only the superblock magic field.
 */
using System;
using System.Collections.Generic;
using WinRecovery.Core;
using WinRecovery.Disk;
using WinRecovery.Security;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// ext2/3/4 (ext4) recovery + ext4 Extents tree desteği.
    /// - Superblock + block group descriptor (32-byte & 64-byte)
    /// - Silinmiş inode (dtime ≠ 0 veya links_count = 0)
    /// - Ext4 Extents tree (start_hi/start_lo) ve doğrudan blok dizisi
    /// - Sparse (unwritten) extent destekli; silinmiş dosya kurtarma önceliği
    /// </summary>
    public sealed class ExtFileSystem : IFileSystem
    {
        private const ushort ExtMagic = 0xEF53;
        private const ushort Ext4ExtentMagic = 0xF30A;
        private const uint Ext4ExtentsFlag = 0x00080000;
        private const uint Incompat64BitFlag = 0x80;

        /// <summary>
        /// The device is borrowed from the caller; every offset below is an absolute byte position
        /// on it.
        /// </summary>
        private readonly IBlockDevice _device;
        private readonly uint _blockSize;
        private readonly uint _blocksPerGroup;
        private readonly uint _inodesPerGroup;
        private readonly ushort _inodeSize;
        private readonly ushort _descSize;
        private readonly bool _is64BitDesc;
        /// <summary>
        /// Derived by rounding up the total block count over blocks per group; it is 1 when the
        /// superblock reports zero blocks per group, avoiding a division by zero.
        /// </summary>
        private readonly uint _groupCount;

        public ExtFileSystem(IBlockDevice device)
        {
            // The guard session is acquired before anything else, so a null device is rejected
            // only after that call.
            WinRecoveryEngineGuard.AcquireSession(); _device = device ?? throw new ArgumentNullException(nameof(device));

            byte[] sb = new byte[1024];
            // The superblock always starts at byte 1024, whatever the block size.
            if (_device.ReadUnaligned(1024, sb, 1024) < 1024) throw new InvalidOperationException("ext Superblock okunamadı.");

            ushort magic = BitConverter.ToUInt16(sb, 56);
            if (magic != EngineConstantVault.ExtSuperblockMagic) throw new InvalidOperationException("Geçersiz ext sihirli baytı: " + magic.ToString("X4"));

            uint logBlockSize = BitConverter.ToUInt32(sb, 24);
            // The shift is clamped at 16 so a corrupt field cannot overflow; for example a log
            // value of 2 gives 1024 << 2 = 4096 bytes.
            _blockSize = 1024U << (int)Math.Min(logBlockSize, 16U);

            _blocksPerGroup = BitConverter.ToUInt32(sb, 32);
            _inodesPerGroup = BitConverter.ToUInt32(sb, 40);
            uint blocksTotal = BitConverter.ToUInt32(sb, 4);
            // Rounds up: 100000 blocks with 32768 per group gives (100000 + 32767) / 32768 = 4
            // groups.
            _groupCount = _blocksPerGroup > 0 ? (blocksTotal + _blocksPerGroup - 1) / _blocksPerGroup : 1;

            ushort revMajor = BitConverter.ToUInt16(sb, 76);
            // Revision 0 superblocks have no inode size field, so 128 is assumed.
            _inodeSize = revMajor >= 1 ? BitConverter.ToUInt16(sb, 88) : (ushort)128;
            // Any implausible inode size outside 128..4096 falls back to 128, which keeps inodeBuf
            // small enough to read but may misalign later inodes on a corrupt volume.
            if (_inodeSize < 128 || _inodeSize > 4096) _inodeSize = 128;

            uint incompat = BitConverter.ToUInt32(sb, 96);
            _is64BitDesc = (incompat & Incompat64BitFlag) != 0;
            if (_is64BitDesc)
            {
                ushort dsize = BitConverter.ToUInt16(sb, 254);
                // With the 64-bit feature set, descriptor size is read from the superblock and
                // accepted only within 64..1024, otherwise 64; without it descriptors are the
                // fixed 32 bytes.
                _descSize = (dsize >= 64 && dsize <= 1024) ? dsize : (ushort)64;
            }
            else _descSize = 32;
        }

        public string Name => "ext4";
        /// <summary>
        /// Returns a fresh directory entry on each access; it is not backed by any inode.
        /// </summary>
        public IFileEntry Root => new FileEntry { Name = "/", Path = "/", Kind = FileSystemEntryKind.Directory };

        public IEnumerable<IFileEntry> Enumerate(IFileEntry directory)
        {
            // The directory argument is not used: every call rescans all groups for deleted
            // inodes.
            return EnumerateDeleted();
        }

        public IEnumerable<IFileEntry> EnumerateDeleted()
        {
            WinRecoveryEngineGuard.AcquireSession();

            // Block Group Descriptor Table (BGDT) ofseti: blok boyutu 1024 ise 2048, değilse blok 1 (= blok boyutu).
            long gdtOffset = _blockSize == 1024 ? 2048 : _blockSize;
            // Both buffers are reused for every descriptor and inode, so nothing yielded may hold
            // a reference to them.
            byte[] descBuf = new byte[_descSize];
            byte[] inodeBuf = new byte[_inodeSize];

            // The scan is capped at 4096 groups to bound the work on huge or corrupt volumes;
            // later groups are never visited.
            uint maxGroupsToScan = Math.Min(_groupCount, 4096);
            for (uint g = 0; g < maxGroupsToScan; g++)
            {
                long descOffset = gdtOffset + g * (long)_descSize;
                if (descOffset + _descSize > _device.TotalBytes) break;
                // A descriptor past the device end or a short read ends the whole scan, not just
                // this group.
                if (_device.ReadUnaligned(descOffset, descBuf, _descSize) < _descSize) break;

                long inodeTableBlock = BitConverter.ToUInt32(descBuf, 8);
                if (_is64BitDesc && _descSize >= 64)
                {
                    // The high 32 bits of the inode table block live at descriptor offset 40 and
                    // exist only in 64-byte and larger descriptors.
                    long hi = BitConverter.ToUInt32(descBuf, 40);
                    inodeTableBlock |= (hi << 32);
                }
                if (inodeTableBlock <= 0) continue;

                long inodeTableByteOffset = inodeTableBlock * _blockSize;
                // A table outside the device skips only this group, unlike a failed descriptor
                // read.
                if (inodeTableByteOffset < 0 || inodeTableByteOffset >= _device.TotalBytes) continue;

                // At most 16384 inodes per group are examined, again bounding the scan.
                uint inodesInThisGroup = Math.Min(_inodesPerGroup, 16384);
                for (uint i = 0; i < inodesInThisGroup; i++)
                {
                    long inodeOffset = inodeTableByteOffset + i * (long)_inodeSize;
                    if (inodeOffset + _inodeSize > _device.TotalBytes) break;
                    if (_device.ReadUnaligned(inodeOffset, inodeBuf, _inodeSize) < _inodeSize) break;

                    ushort mode = BitConverter.ToUInt16(inodeBuf, 0);
                    // A zero mode marks an inode slot that was never used.
                    if (mode == 0) continue;

                    // The top four mode bits give the type; only regular files and directories are
                    // kept, so symlinks, devices and the like are skipped.
                    bool isFile = (mode & 0xF000) == 0x8000;
                    bool isDir = (mode & 0xF000) == 0x4000;
                    if (!isFile && !isDir) continue;

                    uint sizeLo = BitConverter.ToUInt32(inodeBuf, 4);
                    // The high size word at offset 108 is applied only to files; directory sizes
                    // use the low 32 bits alone.
                    uint sizeHi = isFile ? BitConverter.ToUInt32(inodeBuf, 108) : 0;
                    long fileSize = sizeLo | (((long)sizeHi) << 32);

                    uint deletionTime = BitConverter.ToUInt32(inodeBuf, 20);
                    ushort linksCount = BitConverter.ToUInt16(inodeBuf, 26);
                    uint flags = BitConverter.ToUInt32(inodeBuf, 32);

                    // Silinmiş sayılır: ofset 20 (dtime) ≠ 0 veya ofset 26 (links_count) = 0
                    if (!(deletionTime > 0 || linksCount == 0) || fileSize <= 0) continue;

                    // Block allocation (Ext4: Extents tree @ block[0] | gelenekse doğrudan array block[0..11])
                    List<DataExtent> blocks = ParseInodeExtents(inodeBuf, flags, fileSize, out long firstDataBlock);
                    // Inodes whose block map yields no usable first block are dropped, since there
                    // is nothing on disk to point at.
                    if (firstDataBlock <= 0) continue;

                    // Inode numbers start at 1, so group 2, slot 5 with 8192 inodes per group
                    // gives 2 * 8192 + 5 + 1 = 16390.
                    long inodeNumber = (long)g * _inodesPerGroup + i + 1L;
                    yield return new FileEntry
                    {
                        Name = "ext_file_" + inodeNumber.ToString() + (isFile ? ".bin" : string.Empty),
                        Path = @"\ext_deleted\" + inodeNumber.ToString(),
                        Kind = isFile ? FileSystemEntryKind.File : FileSystemEntryKind.Directory,
                        Size = fileSize, Deleted = true, Recovery = RecoveryPriority.High,
                        ClusterStart = firstDataBlock, Meta = inodeNumber,
                        Extents = blocks.Count > 0 ? blocks : null
                    };
                }
            }
        }

        /// <summary>
        /// Reads the 60-byte block map at inode offset 40; firstDataBlock is a block number while
        /// each returned extent holds a byte offset and length.
        /// </summary>
        private List<DataExtent> ParseInodeExtents(byte[] inodeBuf, uint flags, long fileSize, out long firstDataBlock)
        {
            firstDataBlock = 0;
            List<DataExtent> extents = new List<DataExtent>();
            ushort headerMagic = BitConverter.ToUInt16(inodeBuf, 40); // extent magic

            // An inode counts as extent-mapped by flag or by magic, but extents are parsed only
            // when the magic is actually present; a flag alone falls through to the direct-pointer
            // path.
            bool isExtentTree = ((flags & Ext4ExtentsFlag) != 0) || headerMagic == Ext4ExtentMagic;
            bool hasExtentHeader = headerMagic == Ext4ExtentMagic;

            if (isExtentTree && hasExtentHeader)
            {
                ushort numEntries = BitConverter.ToUInt16(inodeBuf, 42);
                ushort depthLevels = BitConverter.ToUInt16(inodeBuf, 46);
                // Only a leaf header (depth 0) is read; for deeper trees the entries are index
                // nodes and an empty list is returned, so the inode is later dropped.
                if (depthLevels == 0)
                {
                    int maxEntries = Math.Min((int)numEntries, 4); // Ext4 extent hdr'de max 4 extent defter sayısı (12 byte hdr çıkarılır, geriye 48)
                    long bytesRemaining = fileSize;
                    for (int i = 0; i < maxEntries && bytesRemaining > 0; i++)
                    {
                        int entryOffset = 52 + i * 12; // hdr: magic(2) + entries(2) + max(2) + depth(2) + gen(4) = 12; ardından 12 byte extent
                        // Extent layout: logical block (4), length (2) at +4, start_hi (2) at +6,
                        // start_lo (4) at +8; entries begin at 52, 64, 76, 88.
                        ushort blockCount = BitConverter.ToUInt16(inodeBuf, entryOffset + 4);
                        // Lengths above 32768 mark an unwritten extent: 32770 means two unwritten
                        // blocks.
                        bool isUnwritten = blockCount > 32768;
                        int realCount = isUnwritten ? blockCount - 32768 : blockCount;
                        if (realCount <= 0) continue;
                        ushort startHi = BitConverter.ToUInt16(inodeBuf, entryOffset + 6);
                        uint startLo = BitConverter.ToUInt32(inodeBuf, entryOffset + 8);
                        long physBlock = ((long)startHi << 32) | startLo;
                        if (physBlock <= 0) continue;

                        if (firstDataBlock == 0) firstDataBlock = physBlock;
                        // Clipped to the bytes still owed: 3 blocks of 4096 with 10000 bytes left
                        // gives min(12288, 10000) = 10000.
                        long bytesInExt = Math.Min(realCount * (long)_blockSize, bytesRemaining);
                        extents.Add(new DataExtent(physBlock * _blockSize, bytesInExt, isUnwritten));
                        bytesRemaining -= bytesInExt;
                    }
                }
                return extents;
            }

            // Ext2/3 Geleneksel doğrudan blok işaretçisi (12 direkt blok)
            long bytesOutstanding = fileSize;
            // Direct-pointer mode stops at the first zero pointer or when the file size is
            // covered; indirect blocks are not followed, so larger files come back truncated.
            for (int i = 0; i < 12 && bytesOutstanding > 0; i++)
            {
                uint blk = BitConverter.ToUInt32(inodeBuf, 40 + i * 4);
                if (blk == 0) break;
                if (firstDataBlock == 0) firstDataBlock = blk;
                long bytesInBlk = Math.Min(_blockSize, bytesOutstanding);
                long byteOffset = (long)blk * _blockSize;
                if (extents.Count > 0 && !extents[extents.Count - 1].IsSparse)
                {
                    var last = extents[extents.Count - 1];
                    // Physically adjacent blocks are merged: blocks 500 and 501 at 4096 bytes give
                    // offsets 2048000 and 2052096, so the first extent grows to 8192 bytes.
                    if (last.ByteOffset + last.Length == byteOffset)
                    {
                        extents[extents.Count - 1] = new DataExtent(last.ByteOffset, last.Length + bytesInBlk, false);
                        bytesOutstanding -= bytesInBlk; continue;
                    }
                }
                extents.Add(new DataExtent(byteOffset, bytesInBlk, false));
                bytesOutstanding -= bytesInBlk;
            }
            return extents;
        }

        public void Dispose() { /* Cihaz handle'ı çağıran tarafa ait */ }

        public static bool TryDetect(IBlockDevice device)
        {
            // Devices shorter than 2048 bytes cannot hold a full superblock at byte 1024.
            if (device == null || device.TotalBytes < 2048) return false;
            try
            {
                byte[] sb = new byte[1024];
                if (device.ReadUnaligned(1024, sb, 1024) >= 1024)
                    return BitConverter.ToUInt16(sb, 56) == ExtMagic;
            }
            catch { }
            // A short read or any exception from the device is reported as not detected rather
            // than propagated.
            return false;
        }
    }
}
