/*
 * Opens each gzip test image as a raw device, detects its file system in the app's order, and
 * checks that deleted files are listed and their bytes read back unchanged. Separate tests check
 * the live file in the root, resident data on NTFS and the text preview of deleted files. The
 * constructor unlocks the engine first, since file system constructors throw on a locked vault.
 */
using System;
using System.Linq;
using System.Text;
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
        /// The three lines come to 73 bytes.
        /// </summary>
        internal const string NotesText = "WinRecovery test notes\nline two of the deleted file\nline three, the last\n";

        public FileSystemScanTests()
        {
            TestSupport.UnlockEngine();
        }

        /// <summary>The detection order of the app's scan: NTFS, FAT, exFAT, ext, HFS+.</summary>
        internal static IFileSystem Detect(IBlockDevice device)
        {
            // The first TryDetect that accepts the device decides the type, so order matters where
            // several could match. Null is returned when none does.
            if (NtfsFileSystem.TryDetect(device)) return new NtfsFileSystem(device);
            if (FatFileSystem.TryDetect(device)) return new FatFileSystem(device);
            if (ExFatFileSystem.TryDetect(device)) return new ExFatFileSystem(device);
            if (ExtFileSystem.TryDetect(device)) return new ExtFileSystem(device);
            if (HfsPlusFileSystem.TryDetect(device)) return new HfsPlusFileSystem(device);
            return null;
        }

        internal static IFileEntry FindDeleted(IFileSystem fs, string name)
        {
            // Assert.Single fails when the name is missing from the deleted entries or occurs more
            // than once.
            return Assert.Single(fs.EnumerateDeleted(), e => e.Name == name);
        }

        private static byte[] BigBin()
        {
            // 10000 bytes whose pattern repeats every 251 bytes, so a block read from the wrong
            // place differs from the expected bytes.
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
                Assert.Equal(fsName, fs.Name);
                foreach (var (name, data) in new[] { (notesName, Encoding.ASCII.GetBytes(NotesText)), (bigName, BigBin()) })
                {
                    IFileEntry entry = FindDeleted(fs, name);
                    Assert.True(entry.Deleted);
                    Assert.Equal(data.Length, entry.Size);
                    byte[] read = new byte[data.Length];
                    // ReadEntryPrefix must return exactly data.Length bytes, equal to the original
                    // content.
                    Assert.Equal(data.Length, VolumeGeometry.ReadEntryPrefix(device, entry, read, read.Length));
                    Assert.Equal(data, read);
                    var extents = ((IExtendedFileEntry)entry).Extents;
                    // When extents are known, the first one must start where ClusterStart maps to
                    // on the device, which ties the two location fields together.
                    if (extents != null) Assert.Equal(extents[0].ByteOffset, VolumeGeometry.ClusterToByteOffset(device, entry.ClusterStart));
                }
            }
        }

        [Theory]
        [InlineData("ntfs.img.gz")]
        [InlineData("fat12.img.gz")]
        [InlineData("fat16.img.gz")]
        [InlineData("fat32.img.gz")]
        public void EnumerateRoot_ListsLiveFile(string image)
        {
            using (RawImageDevice device = TestSupport.OpenImage(image))
            using (IFileSystem fs = Detect(device))
            {
                // The name is compared ignoring case, so a stored upper-case name still matches.
                IFileEntry live = Assert.Single(fs.Enumerate(fs.Root), e => string.Equals(e.Name, "live.txt", StringComparison.OrdinalIgnoreCase));
                Assert.False(live.Deleted);
                Assert.Equal(24, live.Size);
            }
        }

        [Fact]
        public void NtfsSmallDeletedFile_StaysResident()
        {
            using (RawImageDevice device = TestSupport.OpenImage("ntfs.img.gz"))
            using (IFileSystem fs = Detect(device))
            {
                var entry = (IExtendedFileEntry)FindDeleted(fs, "lost-notes.txt");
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
                Assert.Equal(4, text.LineCount);

                // A deleted file whose data reads as zeros must fail the preview and set
                // IsZeroFilled.
                TextPreviewResult zeros = TextPreviewEngine.GenerateTextPreview(FindDeleted(fs, "_EROS.TXT"), device);
                Assert.False(zeros.Success);
                Assert.True(zeros.IsZeroFilled);
            }
        }
    }
}
