/*
 * Tests the hex and image preview engines against a 64 KiB in-memory disk and against deleted
 * files from the FAT test images. MakeDisk builds the disk once, and each test instance opens it
 * as a raw device. Entries built by At point straight at a raw byte offset, so no file system is
 * involved. Hex tests check the dump layout, signature naming and the zero-filled and no-source
 * cases. Image tests check extension matching, and that the engine returns the exact bytes or
 * fails with a message.
 */
using System;
using System.Linq;
using WinRecovery.Disk;
using WinRecovery.FileSystems;
using WinRecovery.Preview;
using WinRecovery.Tests.Recovery;
using Xunit;

namespace WinRecovery.Tests.Preview
{
    [Collection("Engine")]
    public sealed class PreviewEngineTests : IDisposable
    {
        /// <summary>
        /// A 16-byte header followed by 1484 bytes derived from the index, 1500 bytes in all, so a
        /// 1024-byte preview stops well inside it.
        /// </summary>
        private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452").Concat(Enumerable.Range(0, 1484).Select(i => (byte)(i * 7))).ToArray();
        private static readonly byte[] Disk = MakeDisk();
        /// <summary>
        /// Disk is static and shared. Each test instance opens its own device over it, and Dispose
        /// closes that device.
        /// </summary>
        private readonly RawImageDevice _device = RecoveryEngineTests.OpenRaw(Disk);

        public PreviewEngineTests()
        {
            TestSupport.UnlockEngine();
        }

        public void Dispose() => _device.Dispose();

        /// <summary>64 KiB of zeros holding a carved PNG at 4096, a JPEG header at 8192, an MP4 header at 12288 and text at 20000.</summary>
        private static byte[] MakeDisk()
        {
            var data = new byte[65536];
            Png.CopyTo(data, 4096);
            Convert.FromHexString("FFD8FFE000104A464946").CopyTo(data, 8192);
            "\0\0\0\u0018ftypisom"u8.ToArray().CopyTo(data, 12288);
            "plain text\r\n"u8.ToArray().CopyTo(data, 20000);
            return data;
        }

        /// <summary>
        /// The entry carries only a name, a size and a raw offset, so RawByteOffset is its only
        /// data source.
        /// </summary>
        private static FileEntry At(long offset, long size) => new FileEntry { Name = "x.png", Size = size, RawByteOffset = offset };

        [Fact]
        public void HexPreviewDumpsFirstBytesAndNamesSignature()
        {
            PreviewResult r = HexPreviewEngine.GeneratePreview(At(4096, Png.Length), _device, 1024);

            Assert.True(r.Success);
            Assert.Equal(("PNG", 1024, false), (r.HeaderSignature, r.BytesRead, r.IsZeroFilled));
            string[] lines = r.HexDump.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            // 1024 bytes at 16 per line gives 64 lines, the last starting at offset 0x3F0.
            Assert.Equal(64, lines.Length);
            Assert.Equal("00000000  89 50 4E 47 0D 0A 1A 0A 00 00 00 0D 49 48 44 52  .PNG........IHDR", lines[0]);
            Assert.StartsWith("000003F0  ", lines[63]);
        }

        [Fact]
        public void HexPreviewOfDeletedTextPadsShortLastLine()
        {
            using RawImageDevice device = TestSupport.OpenImage("fat12.img.gz");
            PreviewResult r = HexPreviewEngine.GeneratePreview(RecoveryEngineTests.DeletedEntries(device).Single(e => e.Name == "lost-notes.txt"), device, 1024);

            // 73 bytes make four full lines of 16 and a fifth of 9. The fifth line's hex column is
            // padded with spaces so the text column stays aligned.
            Assert.Equal(("Bilinmiyor", 73), (r.HeaderSignature, r.BytesRead));
            Assert.Equal(string.Join(Environment.NewLine,
                "00000000  57 69 6E 52 65 63 6F 76 65 72 79 20 74 65 73 74  WinRecovery test",
                "00000010  20 6E 6F 74 65 73 0A 6C 69 6E 65 20 74 77 6F 20   notes.line two ",
                "00000020  6F 66 20 74 68 65 20 64 65 6C 65 74 65 64 20 66  of the deleted f",
                "00000030  69 6C 65 0A 6C 69 6E 65 20 74 68 72 65 65 2C 20  ile.line three, ",
                "00000040  74 68 65 20 6C 61 73 74 0A                       the last.",
                ""), r.HexDump);
        }

        [Theory]
        [InlineData(8192, "JPEG")]
        [InlineData(12288, "MP4 (isom)")]
        public void HexPreviewMatchesHeaderAtSignatureOffset(long offset, string signature)
        {
            Assert.Equal(signature, HexPreviewEngine.GeneratePreview(At(offset, 100), _device, 1024).HeaderSignature);
        }

        [Fact]
        public void HexPreviewFlagsZeroFilledFileAndFailsWithoutDataSource()
        {
            using RawImageDevice fat16 = TestSupport.OpenImage("fat16.img.gz");
            PreviewResult zero = HexPreviewEngine.GeneratePreview(RecoveryEngineTests.DeletedEntries(fat16).Single(e => e.Name == "_EROS.TXT"), fat16, 1024);
            // This entry has no raw offset, no extents and no resident data, so the engine has
            // nothing to read and must fail with a message.
            PreviewResult none = HexPreviewEngine.GeneratePreview(new FileEntry { Name = "a.bin", Size = 10 }, _device, 1024);

            // The zero-filled file still succeeds and reads 1024 bytes, and only the flag marks
            // it.
            Assert.Equal((true, true, 1024), (zero.Success, zero.IsZeroFilled, zero.BytesRead));
            Assert.False(none.Success);
            Assert.NotEmpty(none.ErrorMessage);
        }

        [Theory]
        [InlineData("photo.JPG", true)]
        [InlineData(@"\Carved\x\scan.Tiff", true)]
        [InlineData("a.jpeg", true)]
        [InlineData("b.gif", true)]
        [InlineData("c.bmp", true)]
        [InlineData("d.tif", true)]
        [InlineData("e.ico", true)]
        [InlineData("f.png", true)]
        [InlineData("a.png.txt", false)]
        [InlineData("a.webp", false)]
        [InlineData(@"\Carved\png", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void ImageExtensionsAreRecognisedByNameOrPath(string nameOrPath, bool expected)
        {
            // Only the extension of the last path part counts: a folder named png or a .png before
            // .txt is not enough, and null or empty gives false.
            Assert.Equal(expected, ImagePreviewEngine.IsSupportedImageExtension(nameOrPath));
        }

        [Fact]
        public void ImagePreviewReturnsExactBytes()
        {
            ImagePreviewResult r = ImagePreviewEngine.GenerateImagePreview(At(4096, Png.Length), _device);

            Assert.True(r.Success);
            // The whole 1500-byte PNG must come back, not just the first 1024 bytes the hex
            // preview reads.
            Assert.Equal(Png, r.ImageData);
        }

        [Theory]
        [InlineData(40000, 3000)]   // zero-filled
        [InlineData(70000, 3000)]   // beyond the device
        [InlineData(12288, 100)]    // an MP4, not an image
        [InlineData(20000, 12)]     // text, no known header
        [InlineData(-1, 100)]       // no data source
        public void ImagePreviewFailsWithMessage(long offset, long size)
        {
            // A negative offset selects an entry with a size but no location at all.
            ImagePreviewResult r = ImagePreviewEngine.GenerateImagePreview(offset < 0 ? new FileEntry { Size = size } : At(offset, size), _device);

            Assert.False(r.Success);
            Assert.Null(r.ImageData);
            Assert.NotEmpty(r.ErrorMessage);
        }
    }
}
