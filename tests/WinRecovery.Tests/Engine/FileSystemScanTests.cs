/*
 * Runs the app's file system detection on compressed test images and checks that each file system
 * finds known deleted files and reads their bytes back exactly. Shared helpers give the detection
 * order, a single-match lookup of a deleted entry, and the expected big-file content. Further
 * tests cover listing a live file, an exFAT image patched on disk with a two-cluster contiguous
 * directory, an NTFS scan over a device that returns short reads, NTFS resident data, and text
 * preview of deleted text and of a zero-filled file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WinRecovery.Core;
using WinRecovery.Disk;
using WinRecovery.FileSystems;
using WinRecovery.Preview;
using Xunit;

namespace WinRecovery.Tests.Engine
{
    /// <summary>Scans the images of Data/ (see make-images.sh for their files) as the app scans an image file.</summary>
    [Collection("Engine")]
    public sealed class FileSystemScanTests
    {
        /// <summary>
        /// Exact content of lost-notes.txt in the images; it also serves as the patched deep.txt
        /// content and the expected preview text.
        /// </summary>
        internal const string NotesText = "WinRecovery test notes\nline two of the deleted file\nline three, the last\n";

        public FileSystemScanTests()
        {
            TestSupport.UnlockEngine();
        }

        /// <summary>The detection order of the app's scan: NTFS, FAT, exFAT, ext, HFS+.</summary>
        internal static IFileSystem Detect(IBlockDevice device)
        {
            // The first TryDetect that matches wins, so the order decides which parser gets an
            // image more than one would accept. Null means no parser matched.
            if (NtfsFileSystem.TryDetect(device)) return new NtfsFileSystem(device);
            if (FatFileSystem.TryDetect(device)) return new FatFileSystem(device);
            if (ExFatFileSystem.TryDetect(device)) return new ExFatFileSystem(device);
            if (ExtFileSystem.TryDetect(device)) return new ExtFileSystem(device);
            if (HfsPlusFileSystem.TryDetect(device)) return new HfsPlusFileSystem(device);
            return null;
        }

        internal static IFileEntry FindDeleted(IFileSystem fs, string name)
        {
            // Assert.Single fails when the name matches no deleted entry or more than one.
            return Assert.Single(fs.EnumerateDeleted(), e => e.Name == name);
        }

        private static byte[] BigBin()
        {
            // 10000 bytes cycling 0..250, the expected content of the big file in every image.
            return Enumerable.Range(0, 10000).Select(i => (byte)(i % 251)).ToArray();
        }

        [Theory]
        [InlineData("ntfs.img.gz", "NTFS", "lost-notes.txt", "big.bin")]
        [InlineData("fat12.img.gz", "FAT12", "lost-notes.txt", "_IG.BIN")]
        [InlineData("fat16.img.gz", "FAT16", "lost-notes.txt", "_IG.BIN")]
        [InlineData("fat32.img.gz", "FAT32", "lost-notes.txt", "_IG.BIN")]
        [InlineData("exfat.img.gz", "exFAT", "lost-notes.txt", "big.bin")]
        [InlineData("ext4.img.gz", "ext4", "ext_file_13.bin", "ext_file_14.bin")]
        [InlineData("hfsplus.img.gz", "HFS+", "lost-notes.txt", "big.bin")]
        public void Scan_DetectsFileSystemAndReadsDeletedFilesBack(string image, string fsName, string notesName, string bigName)
        {
            using (RawImageDevice device = TestSupport.OpenImage(image))
            using (IFileSystem fs = Detect(device))
            {
                // Each image names its small and big files differently: on FAT the big file's data
                // sits under _IG.BIN, and ext4 uses its own names.
                Assert.Equal(fsName, fs.Name);
                foreach (var (name, data) in new[] { (notesName, Encoding.ASCII.GetBytes(NotesText)), (bigName, BigBin()) })
                {
                    IFileEntry entry = FindDeleted(fs, name);
                    Assert.True(entry.Deleted);
                    Assert.Equal(data.Length, entry.Size);
                    byte[] read = new byte[data.Length];
                    // ReadEntryPrefix must return the full length and exactly the original bytes.
                    Assert.Equal(data.Length, VolumeGeometry.ReadEntryPrefix(device, entry, read, read.Length));
                    Assert.Equal(data, read);
                    var extents = ((IExtendedFileEntry)entry).Extents;
                    // When extents exist, the first extent must start where ClusterToByteOffset
                    // puts ClusterStart, tying the two address calculations together. Entries with
                    // no extents list skip this check.
                    if (extents != null) Assert.Equal(extents[0].ByteOffset, VolumeGeometry.ClusterToByteOffset(device, entry.ClusterStart));
                }
            }
        }

        [Theory]
        [InlineData("ntfs.img.gz")]
        [InlineData("fat12.img.gz")]
        [InlineData("fat16.img.gz")]
        [InlineData("fat32.img.gz")]
        [InlineData("hfsplus.img.gz")]
        public void EnumerateRoot_ListsLiveFile(string image)
        {
            using (RawImageDevice device = TestSupport.OpenImage(image))
            using (IFileSystem fs = Detect(device))
            {
                // The name match ignores case. The live file is expected to be 24 bytes.
                IFileEntry live = Assert.Single(fs.Enumerate(fs.Root), e => string.Equals(e.Name, "live.txt", StringComparison.OrdinalIgnoreCase));
                Assert.False(live.Deleted);
                Assert.Equal(24, live.Size);
                // A live file must not also be reported as deleted.
                Assert.DoesNotContain(fs.EnumerateDeleted(), e => e.Name == live.Name);
            }
        }

        [Fact]
        public void ExFatContiguousDirectory_ListsEntriesPastItsFirstCluster()
        {
            // Root slots 12-14 get a directory "sub" stored with NoFatChain on the free clusters
            // 1000-1001 (FAT entries 0): deleted slots fill the first, and the second holds a
            // deleted set "deep.txt" over the data of lost-notes.txt (cluster 17).
            string path;
            // DisplayName gives the path of the unpacked image. That file is rewritten below and
            // reopened with a new RawImageDevice.
            using (RawImageDevice original = TestSupport.OpenImage("exfat.img.gz")) path = original.DisplayName;
            byte[] img = File.ReadAllBytes(path);
            const int RootDir = 0x6A00, SubDir = 0x81C00; // clusters 15 and 1000, 512 bytes each
            void PutSet(int at, byte type, byte attributes, int cluster, int length, string name)
            {
                // Byte 1 is the secondary count: 2, for the stream and name entries that follow.
                img[at] = type; img[at + 1] = 2; img[at + 4] = attributes;
                // The stream entry keeps the primary's high bit, so 0x85 gives 0xC0 and 0x05 gives
                // 0x40, keeping in-use and deleted sets consistent. Byte 35 holds the name length.
                img[at + 32] = (byte)(type & 0x80 | 0x40); img[at + 33] = 3; img[at + 35] = (byte)name.Length;
                // The length goes into both 64-bit size fields of the stream entry (at+40 and
                // at+56), and the first cluster goes at at+52.
                BitConverter.GetBytes((long)length).CopyTo(img, at + 40);
                BitConverter.GetBytes(cluster).CopyTo(img, at + 52);
                BitConverter.GetBytes((long)length).CopyTo(img, at + 56);
                // A single name entry holds up to 15 UTF-16 characters, enough for "sub" and
                // "deep.txt".
                img[at + 64] = (byte)(type & 0x80 | 0x41);
                Encoding.Unicode.GetBytes(name).CopyTo(img, at + 66);
            }
            // Slot 12 of the root gets an in-use directory of 1024 bytes, two 512-byte clusters:
            // 1000 and 1001.
            PutSet(RootDir + 12 * 32, 0x85, 0x10, 1000, 1024, "sub");
            // 16 slots of 32 bytes fill all 512 bytes of cluster 1000 with deleted entries, so
            // deep.txt is found only if the scan goes on into cluster 1001.
            for (int i = 0; i < 16; i++) img[SubDir + i * 32] = 0x41;
            // SubDir + 512 is cluster 1001. The deleted set points at cluster 17 with the length
            // of NotesText.
            PutSet(SubDir + 512, 0x05, 0x20, 17, NotesText.Length, "deep.txt");
            File.WriteAllBytes(path, img);

            using (var device = new RawImageDevice(path))
            using (IFileSystem fs = Detect(device))
            {
                IFileEntry deep = FindDeleted(fs, "deep.txt");
                // The path shows the entry was reached through the patched directory.
                Assert.Equal("\\sub\\deep.txt", deep.Path);
                byte[] read = new byte[NotesText.Length];
                Assert.Equal(read.Length, VolumeGeometry.ReadEntryPrefix(device, deep, read, read.Length));
                Assert.Equal(NotesText, Encoding.ASCII.GetString(read));
            }
        }

        /// <summary>A device that answers every read with at most one 512-byte sector.</summary>
        private sealed class ShortReadDevice : IBlockDevice
        {
            private readonly IBlockDevice _inner;
            internal ShortReadDevice(IBlockDevice inner) { _inner = inner; }
            public string DisplayName => _inner.DisplayName;
            public long SectorSize => 512;
            public long TotalBytes => _inner.TotalBytes;
            public bool IsReadOnly => true;
            /// <summary>
            /// Each read is capped at 512 bytes whatever count is asked, so any larger read comes
            /// back short.
            /// </summary>
            public int Read(long blockOffset, byte[] buffer, int count) => _inner.Read(blockOffset, buffer, Math.Min(count, 512));
            public void Dispose() { }
        }

        [Fact]
        public void NtfsFallbackScan_EndsWhenReadsAreShorterThanARecord()
        {
            using (RawImageDevice image = TestSupport.OpenImage("ntfs.img.gz"))
            using (var fs = new NtfsFileSystem(new ShortReadDevice(image)))
            {
                // Count forces the whole enumeration. Running it on a task lets a hang fail the
                // 10-second Wait instead of blocking the test run.
                Task<int> scan = Task.Run(() => fs.EnumerateDeleted().Count());
                Assert.True(scan.Wait(10000));
            }
        }

        [Fact]
        public void NtfsSmallDeletedFile_StaysResident()
        {
            using (RawImageDevice device = TestSupport.OpenImage("ntfs.img.gz"))
            using (IFileSystem fs = Detect(device))
            {
                var entry = (IExtendedFileEntry)FindDeleted(fs, "lost-notes.txt");
                // The deleted file's whole text is expected in ResidentData.
                Assert.Equal(NotesText, Encoding.ASCII.GetString(entry.ResidentData));
            }
        }

        [Fact]
        public void TextPreview_DecodesDeletedTextAndFlagsZeroFilledFile()
        {
            using (RawImageDevice device = TestSupport.OpenImage("fat16.img.gz"))
            using (IFileSystem fs = Detect(device))
            {
                TextPreviewResult text = TextPreviewEngine.GenerateTextPreview(FindDeleted(fs, "lost-notes.txt"), device);
                Assert.True(text.Success);
                Assert.Equal(NotesText, text.Content);
                Assert.Equal("UTF-8", text.EncodingName);
                // The text has three '\n', and 4 lines are expected: the three terminated lines
                // plus the empty piece after the last newline.
                Assert.Equal(4, text.LineCount);

                // The deleted _EROS.TXT is expected to read back as zeros: the preview fails and
                // flags the file as zero-filled.
                TextPreviewResult zeros = TextPreviewEngine.GenerateTextPreview(FindDeleted(fs, "_EROS.TXT"), device);
                Assert.False(zeros.Success);
                Assert.True(zeros.IsZeroFilled);
            }
        }
    }
}
