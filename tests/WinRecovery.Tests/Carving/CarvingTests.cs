/*
 * Tests the carving pipeline against a synthetic image that the constructor builds. The
 * constructor writes known files at fixed offsets, saves the image to a temp file, opens it as a
 * raw device and reads everything from Base to the end into one chunk. Run must report each placed
 * file once at its absolute offset, and ResolveSizeFromDevice must derive each size from file
 * structure even when the chunk is cut short. Further tests cover recovery grading, weak
 * signatures, cancellation and the native carver. Expected is the shared table the first two tests
 * check against, and Dispose closes the device and deletes the temp file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using WinRecovery.Carving;
using WinRecovery.Core;
using WinRecovery.Disk;
using Xunit;

namespace WinRecovery.Tests.Carving
{
    public sealed class CarvingTests : IDisposable
    {
        // 1x1 grey baseline JPEG; its COM segment holds FF D9, which the marker walk must skip.
        private static readonly byte[] Jpeg = Convert.FromHexString("FFD8FFFE0004FFD9FFDB004300" + string.Concat(Enumerable.Repeat("01", 64))
            + "FFC0000B080001000101011100FFC400140001" + new string('0', 32) + "FFC400141001" + new string('0', 32) + "FFDA0008010100003F003FFFD9");
        private static readonly byte[] Png = Convert.FromHexString("89504E470D0A1A0A0000000D49484452000000010000000108000000003A7E9B550000000A49444154789C636800000082008177CD72B60000000049454E44AE426082");
        private static readonly byte[] Gif = Convert.FromHexString("47494638396101000100800000000000FFFFFF21F90401000000002C00000000010001000002024401003B");
        private static readonly byte[] Bmp = Convert.FromHexString("424D3A0000000000000036000000280000000100000001000000010018000000000004000000130B0000130B00000000000000000000FFFFFF00");
        private static readonly byte[] Wav = Convert.FromHexString("524946462600000057415645666D74201000000001000100401F0000401F00000100080064617461020000008080");
        // Two sections: the incremental update after the first %%EOF belongs to the file.
        private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[]/Count 0>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n"
            + "3 0 obj<<>>endobj\ntrailer<</Root 1 0 R/Prev 9>>\n%%EOF\n");
        private static readonly byte[] Eml = Encoding.ASCII.GetBytes("Return-Path: <a@b.c>\r\nSubject: BM MZ\r\n\r\nhi\r\n");
        /// <summary>
        /// The outer archive stores the inner one uncompressed, so the inner archive's bytes appear
        /// verbatim inside it and IndexOf in Expected can find them.
        /// </summary>
        private static readonly byte[] InnerZip = Zip("a.txt", Encoding.ASCII.GetBytes("hello"));
        private static readonly byte[] OuterZip = Zip("inner.zip", InnerZip);

        // The chunk read by the scan starts at Base. The PDF header lies across its first 1 MiB segment
        // boundary; the truncated PNG at the image end lies in the overlap after the second one.
        private const long Base = 0x800;
        /// <summary>
        /// 0x800 + 0x100000 - 3 = 0x1007FD, three bytes before the boundary that lies 0x100000 past
        /// Base.
        /// </summary>
        private const long PdfAt = Base + 0x100000 - 3;
        private const long ZipAt = 0x140000;
        /// <summary>
        /// 0x800 + 0x200000 + 10 = 0x20080A. The image ends 20 bytes after this offset.
        /// </summary>
        private const long TruncatedPngAt = Base + 0x200000 + 10;

        /// <summary>
        /// Listed in ascending offset order, because Run's hits are compared as a sequence. A size
        /// of -1 marks files whose end cannot be resolved: the mail text at 0x1C0000 and the
        /// truncated PNG.
        /// </summary>
        private static readonly (ushort SigId, long Offset, long Size)[] Expected =
        {
            (1, 0x1000, Jpeg.Length), (2, 0x20000, Png.Length), (5, 0x30000, Gif.Length), (6, 0x40000, Bmp.Length),
            (26, 0x50000, Wav.Length), (3, PdfAt, Pdf.Length), (9, ZipAt, OuterZip.Length),
            (9, ZipAt + OuterZip.AsSpan().IndexOf(InnerZip), InnerZip.Length), (20, 0x1C0000, -1), (2, TruncatedPngAt, -1)
        };

        private readonly string _path = Path.GetTempFileName();
        private readonly RawImageDevice _device;
        private readonly byte[] _chunk;

        public CarvingTests()
        {
            // The image is sized to end exactly where the 20-byte PNG fragment ends.
            var image = new byte[TruncatedPngAt + 20];
            Jpeg.CopyTo(image, 0x1000);
            Png.CopyTo(image, 0x20000);
            Gif.CopyTo(image, 0x30000);
            Bmp.CopyTo(image, 0x40000);
            Wav.CopyTo(image, 0x50000);
            Pdf.CopyTo(image, PdfAt);
            OuterZip.CopyTo(image, ZipAt);
            Eml.CopyTo(image, 0x1C0000);
            // Only a 20-byte prefix of Png is written, giving a file that starts correctly but
            // never ends.
            Png.AsSpan(0, 20).CopyTo(image.AsSpan((int)TruncatedPngAt));
            File.WriteAllBytes(_path, image);
            _device = new RawImageDevice(_path);
            // The chunk runs from Base to the end of the image, so a position in it is the
            // absolute offset minus Base. The first 0x800 bytes are not in it.
            _chunk = new byte[_device.TotalBytes - Base];
            _device.ReadUnaligned(Base, _chunk, _chunk.Length);
        }

        public void Dispose()
        {
            _device.Dispose();
            File.Delete(_path);
        }

        private static CarvingPipeline Pipeline()
        {
            return new CarvingPipeline(() => new ManagedCarver(), 1024 * 1024, 64, 0);
        }

        private static SignatureLibrary.Signature Sig(ushort id)
        {
            return SignatureLibrary.BuiltIn.First(s => s.Id == id);
        }

        private static byte[] Zip(string name, byte[] content)
        {
            // Passing true leaves the stream open, so ToArray can still read it after disposing
            // the archive writes its central directory.
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
                // A fixed timestamp keeps the archive bytes identical on every run.
                entry.LastWriteTime = new DateTimeOffset(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using (Stream s = entry.Open()) s.Write(content);
            }

            return stream.ToArray();
        }

        [Fact]
        public void Run_FindsEachFileOnceAtItsAbsoluteOffset()
        {
            // Base tells Run where the chunk starts on the device, so the hits come back with the
            // absolute offsets used in Expected.
            var hits = Pipeline().Run(_chunk, Base, CancellationToken.None);

            // Nothing else: "BM" and "MZ" in the mail text and the 00 00 01 00 inside PNG's IHDR are no files.
            Assert.Equal(Expected.Select(e => (e.SigId, e.Offset)), hits.Select(h => (h.SigId, h.Offset)));
        }

        [Fact]
        public void ResolveSizeFromDevice_ReadsTheSizeFromEachFilesStructure()
        {
            // The whole chunk, and one that ends inside the PDF header so the rest comes from the device.
            foreach (byte[] chunk in new[] { _chunk, _chunk.AsSpan(0, (int)(PdfAt + 2 - Base)).ToArray() })
            {
                foreach (var e in Expected)
                {
                    // Entries with size -1 in Expected must also come back as -1.
                    long size = ManagedCarver.ResolveSizeFromDevice(_device, _device.TotalBytes, new CarveHit(e.SigId, e.Offset), Sig(e.SigId), chunk, Base);
                    Assert.True(e.Size == size, $"Id {e.SigId} at {e.Offset:X}: {size}");
                }
            }
        }

        [Theory]
        [InlineData(0x20000L, 67L, 32, RecoveryPriority.High)]            // whole PNG
        [InlineData(TruncatedPngAt, -1L, 20, RecoveryPriority.Medium)]    // truncated: header but no IEND
        [InlineData(TruncatedPngAt, -1L, 4, RecoveryPriority.Low)]        // header not seen whole
        [InlineData(0x1000L, 67L, 32, RecoveryPriority.Impossible)]       // the bytes there are no PNG
        public void EvaluateCarvedRecovery_GradesByStructureAndHeader(long offset, long size, int sniffLength, RecoveryPriority expected)
        {
            // The sniff bytes are taken from the chunk at offset - Base. With a length of 4 the
            // header is not seen whole, which grades Low.
            byte[] sniff = _chunk.AsSpan((int)(offset - Base), sniffLength).ToArray();

            Assert.Equal(expected, StructuralValidators.EvaluateCarvedRecovery(Sig(2), size, sniff, sniffLength));
            // A null signature must grade Impossible whatever the bytes.
            Assert.Equal(RecoveryPriority.Impossible, StructuralValidators.EvaluateCarvedRecovery(null, size, sniff, sniffLength));
        }

        [Theory]
        [InlineData("0000010001001010000001002000680400001600", "", 29)]   // icon, one 16x16 32-bit image
        [InlineData("0000010000001010000001002000680400001600", "", 0)]    // no images
        [InlineData("4D5A", "4000000050450000", 28)]                        // e_lfanew -> PE\0\0
        [InlineData("4D5A", "40000000", 0)]                                 // no PE header there
        [InlineData("424D3A00000000000000", "", 0)]                         // no DIB header size
        public void Run_ReportsWeakSignaturesOnlyWithTheirStructure(string head, string atPeOffsetField, int expectedSigId)
        {
            var data = new byte[0x80];
            Convert.FromHexString(head).CopyTo(data, 0);
            // The second string goes at 0x3C, so in the executable cases it supplies the field the
            // structure check follows. The 0x80-byte buffer leaves room for what that field points
            // to.
            Convert.FromHexString(atPeOffsetField).CopyTo(data, 0x3C);

            var hits = Pipeline().Run(data, 0, CancellationToken.None);

            // A case without its structure must yield no hit at all, so weak magic bytes alone
            // never count.
            Assert.Equal(expectedSigId == 0 ? new int[0] : new[] { expectedSigId }, hits.Select(h => (int)h.SigId));
        }

        [Fact]
        public void Run_StopsOnACancelledToken()
        {
            Assert.Throws<OperationCanceledException>(() => Pipeline().Run(_chunk, Base, new CancellationToken(true)));
        }

        [Fact]
        public void NativeCarver_IsAbsentHereAndSeesZeroBlocks()
        {
            // TryCreate must fail in the test run, and IsZeroBlock must notice a single non-zero
            // byte in the last position of a 4096-byte block.
            Assert.False(NativeCarver.TryCreate(out NativeCarver _));
            var block = new byte[4096];
            Assert.True(NativeCarver.IsZeroBlock(block));
            block[4095] = 1;
            Assert.False(NativeCarver.IsZeroBlock(block));
        }
    }
}
