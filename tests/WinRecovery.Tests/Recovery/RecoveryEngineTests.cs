/*
 * Checks that the recovery engine writes an entry's bytes into a target folder, reports their
 * SHA-256 and counts the sectors it had to zero. Entries come from real NTFS and FAT16 images
 * through DeletedEntries, or are built by hand, and are read from a 3 MiB pseudo-random disk held
 * in a temp file. Because the disk is a fixed array, the expected output is just a slice of it.
 * Each test instance writes into its own GUID-named folder. FaultyDevice stands in for a disk
 * whose listed 512-byte sectors fail. The constructor unlocks the engine before any test calls
 * RecoverFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using WinRecovery.Core;
using WinRecovery.Disk;
using WinRecovery.FileSystems;
using WinRecovery.Recovery;
using Xunit;

namespace WinRecovery.Tests.Recovery
{
    /// <summary>
    /// Shares the "Engine" collection with ScanSessionTests, so xUnit does not run the two classes
    /// in parallel. Both classes unlock the engine in their constructors.
    /// </summary>
    [Collection("Engine")]
    public sealed class RecoveryEngineTests : IDisposable
    {
        /// <summary>3 MiB of a fixed pseudo-random pattern.</summary>
        internal static readonly byte[] Disk = MakeDisk();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test reads its own temp-file copy of
        /// Disk, and Dispose releases it afterwards.
        /// </summary>
        private readonly RawImageDevice _device = OpenRaw(Disk);
        /// <summary>
        /// A fresh GUID keeps each test's output apart. Some tests assert the folder's exact
        /// contents, and one asserts the folder was never created.
        /// </summary>
        private readonly string _target = Path.Combine(Path.GetTempPath(), "wr-rec-" + Guid.NewGuid().ToString("N"));

        public RecoveryEngineTests()
        {
            TestSupport.UnlockEngine();
        }

        public void Dispose() => _device.Dispose();

        private static byte[] MakeDisk()
        {
            var data = new byte[3 << 20];
            // A fixed seed gives the same bytes on every run, so Part slices work as expectations.
            // 3 << 20 is 3,145,728 bytes.
            new Random(5).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Copies the bytes to a new temp file and opens it as a raw image. ScanSessionTests and
        /// other callers use it through the class name.
        /// </summary>
        internal static RawImageDevice OpenRaw(byte[] data)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            return new RawImageDevice(path);
        }

        /// <summary>
        /// Copies length bytes of Disk starting at offset. The cast of offset to int holds because
        /// Disk is only 3 MiB.
        /// </summary>
        internal static byte[] Part(long offset, int length) => Disk.AsSpan((int)offset, length).ToArray();

        /// <summary>
        /// Lowercase hex, the same form the engine's reported hash is compared in.
        /// </summary>
        internal static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

        /// <summary>The deleted files of the test images (Data/make-images.sh).</summary>
        internal static readonly byte[] Notes = "WinRecovery test notes\nline two of the deleted file\nline three, the last\n"u8.ToArray();
        /// <summary>
        /// Counts 0 to 250 and wraps, so the pattern repeats every 251 bytes rather than every 256.
        /// </summary>
        internal static readonly byte[] Big = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();

        /// <summary>Deleted entries of an NTFS or FAT image, found as the app finds them.</summary>
        internal static List<IFileEntry> DeletedEntries(IBlockDevice device)
        {
            // Tries NTFS detection before FAT.
            IFileSystem fs = NtfsFileSystem.TryDetect(device) ? new NtfsFileSystem(device) : FatFileSystem.TryDetect(device) ? new FatFileSystem(device) : null;
            // ToList runs the whole enumeration inside the using, before the file system is
            // disposed.
            using (fs) return fs.EnumerateDeleted().ToList();
        }

        [Theory]
        [InlineData("ntfs.img.gz", "lost-notes.txt", false)] // resident data
        [InlineData("ntfs.img.gz", "big.bin", false)]        // one extent, longer than the file
        [InlineData("fat16.img.gz", "_IG.BIN", true)]        // the start cluster alone
        public void WritesDeletedFileOfImageWithItsSha256(string image, string name, bool startClusterOnly)
        {
            using RawImageDevice device = TestSupport.OpenImage(image);
            IFileEntry entry = DeletedEntries(device).Single(e => e.Name == name);
            // For the FAT16 case the entry is rebuilt with only name, size and start cluster, so
            // the engine has nothing else to locate the data.
            if (startClusterOnly) entry = new FileEntry { Name = name, Size = entry.Size, ClusterStart = entry.ClusterStart };
            // Only lost-notes.txt holds Notes; both other cases expect Big.
            byte[] expected = name == "lost-notes.txt" ? Notes : Big;

            // Passing false keeps no folder path, and the null map means no bad-sector map; sha
            // and zeroed are the engine's outputs.
            RecoveryEngine.RecoverFile(entry, device, _target, false, null, out string sha, out int zeroed);

            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_target, name)));
            // The tuple checks the hash and the zero count in one assert; a clean read must zero
            // nothing.
            Assert.Equal((Sha(expected), 0), (sha, zeroed));
        }

        public static IEnumerable<object[]> SyntheticSources()
        {
            // Out-of-order extents with a sparse run; Size stops inside the last extent.
            var extents = new List<DataExtent> { new DataExtent(20000, 3000, false), new DataExtent(0, 1000, true), new DataExtent(9000, 5000, false) };
            // Traced: 3000 bytes from 20000, then 1000 zero bytes for the sparse run, then the
            // rest from 9000. The rest is 8500 − 4000 = 4500 bytes, not the extent's full 5000.
            yield return new object[] { new FileEntry { Name = "e.bin", Size = 8500, Extents = extents }, Part(20000, 3000).Concat(new byte[1000]).Concat(Part(9000, 4500)).ToArray() };
            // A carved entry: unaligned raw offset, longer than one read chunk.
            yield return new object[] { new FileEntry { Name = "c.bin", Size = 1_600_123, RawByteOffset = 1_000_001 }, Part(1_000_001, 1_600_123) };
        }

        [Theory]
        [MemberData(nameof(SyntheticSources))]
        public void WritesSparseExtentsAndCarvedFile(FileEntry entry, byte[] expected)
        {
            // Both sources are slices of Disk, so the shared _device works for each case.
            RecoveryEngine.RecoverFile(entry, _device, _target, false, null, out string sha, out int zeroed);

            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_target, entry.Name)));
            Assert.Equal((Sha(expected), 0), (sha, zeroed));
        }

        [Fact]
        public void KeepsSanitisedFolderPathAndSuffixesClashingNames()
        {
            // The '?' and ':' must come out as '_', and the ".." segment must be dropped rather
            // than resolved. Together this turns the path into docs/x_y/a_.txt.
            var entry = new FileEntry { Name = "a?.txt", Path = @"\docs\x:y\..\a?.txt", Size = 3, ResidentData = new byte[] { 1, 2, 3 } };
            var carved = new FileEntry { Name = "carved_1.jpg", Path = @"\Carved\jpg", Size = 10, RawByteOffset = 5000 };
            // Recovering the entry twice with keep=true clashes, so the second copy gets " (1)".
            // With keep=false the file lands at the root instead. The carved entry keeps its
            // Carved\jpg folder.
            foreach (var (e, keep) in new[] { (entry, true), (entry, true), (entry, false), (carved, true) })
            {
                RecoveryEngine.RecoverFile(e, _device, _target, keep, null, out _, out _);
            }

            // Ordinal sorting and replacing backslashes make the assert independent of the
            // platform's separator.
            var files = Directory.GetFiles(_target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_target, f)).OrderBy(f => f, StringComparer.Ordinal);
            Assert.Equal(new[] { "Carved/jpg/carved_1.jpg", "a_.txt", "docs/x_y/a_ (1).txt", "docs/x_y/a_.txt" }, files.Select(f => f.Replace('\\', '/')));
        }

        [Theory]
        [InlineData(0, 2)]
        [InlineData(100, -1)]
        public void EntryWithoutDataSourceThrowsReadableMessage(long size, long clusterStart)
        {
            var entry = new FileEntry { Name = "kayip.doc", Size = size, ClusterStart = clusterStart };

            var ex = Assert.Throws<InvalidOperationException>(() => RecoveryEngine.RecoverFile(entry, _device, _target, true, null, out _, out _));
            Assert.Contains("kayip.doc", ex.Message);
            // The folder must not exist, so the engine must reject the entry before creating any
            // directory.
            Assert.False(Directory.Exists(_target));
        }

        [Fact]
        public void UnreadableSectorsAreZeroedCountedAndMapped()
        {
            // The file spans 1,000,100 to 2,200,100, so sectors 2500, 2501 and 4000 lie wholly
            // inside it.
            long start = 1_000_100;
            int size = 1_200_000;
            long[] bad = { 1953, 2500, 2501, 4000 }; // 1953 holds the file's unaligned first 348 bytes.
            byte[] expected = Part(start, size);
            foreach (long s in bad)
            {
                // For sector 1953, from is clamped to start, which clears only the 348 bytes
                // inside the file. Sector 2500 clears 512 bytes at offset 1,280,000 − 1,000,100 =
                // 279,900.
                long from = Math.Max(s * 512, start);
                Array.Clear(expected, (int)(from - start), (int)(s * 512 + 512 - from));
            }
            var map = new BadSectorMap();

            RecoveryEngine.RecoverFile(new FileEntry { Name = "f.bin", Size = size, RawByteOffset = start }, new FaultyDevice(bad), _target, false, map, out string sha, out int zeroed);

            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(_target, "f.bin")));
            Assert.Equal(Sha(expected), sha);
            // FaultyDevice fails any read touching a bad sector, so the count of 4 holds only if
            // the engine narrows its reads down to single sectors.
            Assert.Equal(4, zeroed);
            // Four ranges are expected even though sectors 2500 and 2501 are adjacent.
            Assert.Equal(4, map.RangeCount);
        }

        /// <summary>Disk through 512-byte sectors; a read touching a listed sector throws.</summary>
        private sealed class FaultyDevice : IBlockDevice
        {
            private readonly long[] _bad;
            public FaultyDevice(long[] bad) => _bad = bad;
            public string DisplayName => "faulty";
            public long SectorSize => 512;
            public long TotalBytes => Disk.Length;
            public bool IsReadOnly => true;
            public void Dispose() { }

            public int Read(long blockOffset, byte[] buffer, int count)
            {
                // A sector [s·512, s·512+512) overlaps the read [blockOffset, blockOffset+count)
                // when each one starts before the other ends. Any overlap fails the whole read,
                // not just that sector.
                if (_bad.Any(s => s * 512 < blockOffset + count && s * 512 + 512 > blockOffset)) throw new IOException("bad sector");
                // Reads past the end of Disk are clamped, and the short count is returned.
                int n = (int)Math.Min(count, Disk.Length - blockOffset);
                Buffer.BlockCopy(Disk, (int)blockOffset, buffer, 0, n);
                return n;
            }
        }
    }
}
