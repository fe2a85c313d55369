/*
 * Tests disk imaging and unaligned reads using real FAT images and two fake devices, one that
 * throws on every read and one that blocks until released. They check byte-for-byte copying,
 * progress reports, cancellation mid-copy, zero padding of unreadable sectors, reads at unaligned
 * and tail offsets, and how timed reads record bad ranges in a BadSectorMap. The constructor
 * unlocks the engine before each test, since the engine guard throws while the vault is locked.
 * The shared "Engine" collection keeps these tests from running in parallel with the other engine
 * tests.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WinRecovery.Core;
using WinRecovery.Disk;
using Xunit;

namespace WinRecovery.Tests.Engine
{
    [Collection("Engine")]
    public sealed class DiskImagingTests
    {
        public DiskImagingTests()
        {
            TestSupport.UnlockEngine();
        }

        private sealed class Reports : IProgress<int>
        {
            public int Count;
            /// <summary>
            /// -1 lets a test tell that no report arrived.
            /// </summary>
            public int Last = -1;
            /// <summary>
            /// The hook runs after each report. The cancellation test uses it to cancel at the
            /// first report.
            /// </summary>
            public Action OnReport;

            public void Report(int value)
            {
                Count++;
                Last = value;
                OnReport?.Invoke();
            }
        }

        /// <summary>A device whose every read fails as a damaged disk does.</summary>
        private sealed class FailingDevice : IBlockDevice
        {
            public int Reads;
            public string DisplayName => "failing";
            public long SectorSize => 512;
            /// <summary>
            /// 8192 bytes in 512-byte sectors makes 16 sectors, the BadSectorCount expected in the
            /// padding test.
            /// </summary>
            public long TotalBytes => 8192;
            public bool IsReadOnly => true;
            public int Read(long blockOffset, byte[] buffer, int count) { Reads++; throw new IOException("sector not found"); }
            public void Dispose() { }
        }

        /// <summary>A device whose reads hang until the test opens its gate, as a failing disk does.</summary>
        private sealed class SlowDevice : IBlockDevice
        {
            public string DisplayName => "slow";
            public long SectorSize => 512;
            public long TotalBytes => 8192;
            public bool IsReadOnly => true;
            public readonly ManualResetEventSlim Gate = new ManualResetEventSlim(), Done = new ManualResetEventSlim();
            /// <summary>
            /// The read writes 0xFF only after the gate opens. If it wrote into the caller's
            /// buffer, the final check of the abandoned-read test would see 0xFF instead of zeros.
            /// </summary>
            public int Read(long blockOffset, byte[] buffer, int count) { Gate.Wait(); buffer.AsSpan(0, count).Fill(0xFF); Done.Set(); return count; }
            public void Dispose() { }
        }

        [Fact]
        public async Task CreateImage_CopiesDeviceAndReportsProgress()
        {
            string output = Path.GetTempFileName();
            using (RawImageDevice device = TestSupport.OpenImage("fat16.img.gz"))
            {
                var progress = new Reports();
                ImageCreationResult result = await ForensicDiskImager.CreateImageAsync(device, output, new BadSectorMap(), progress, CancellationToken.None);

                Assert.True(result.Success, result.ErrorMessage);
                Assert.Equal(device.TotalBytes, result.TotalBytesWritten);
                Assert.Equal(0, result.BadSectorCount);
                // DisplayName is the path of the image file, so the output is compared with the
                // source file byte for byte.
                Assert.Equal(File.ReadAllBytes(device.DisplayName), File.ReadAllBytes(output));
                // The test expects exactly two reports, the last one being 100.
                Assert.Equal(2, progress.Count);
                Assert.Equal(100, progress.Last);
                // A readable image passes the health check with an empty reason.
                Assert.True(ForensicDiskImager.QuickHealthCheck(device, out string reason));
                Assert.Equal(string.Empty, reason);
                File.Delete(output);
            }
        }

        [Fact]
        public async Task CreateImage_StopsWhenCancelled()
        {
            string output = Path.GetTempFileName();
            using (RawImageDevice device = TestSupport.OpenImage("fat16.img.gz"))
            using (var cts = new CancellationTokenSource())
            {
                // Cancels from inside the first progress report, so the copy stops after its first
                // chunk.
                var progress = new Reports { OnReport = cts.Cancel };
                ImageCreationResult result = await ForensicDiskImager.CreateImageAsync(device, output, null, progress, cts.Token);

                Assert.False(result.Success);
                Assert.Equal(1, progress.Count);
                // One 2 MiB chunk is expected on disk, and the file length must match it: the
                // partial output is left in place rather than removed.
                Assert.Equal(2 * 1024 * 1024, result.TotalBytesWritten);
                Assert.Equal(result.TotalBytesWritten, new FileInfo(output).Length);
                File.Delete(output);
            }
        }

        [Fact]
        public async Task CreateImage_PadsUnreadableSectorsWithZeros()
        {
            string output = Path.GetTempFileName();
            // A null bad-sector map and a null progress are both accepted.
            ImageCreationResult result = await ForensicDiskImager.CreateImageAsync(new FailingDevice(), output, null, null, CancellationToken.None);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(16, result.BadSectorCount);
            // Every unreadable sector becomes zeros, and the output keeps the device's full
            // 8192-byte length.
            Assert.Equal(new byte[8192], File.ReadAllBytes(output));
            File.Delete(output);
        }

        [Theory]
        [InlineData(1000, 2000)]
        [InlineData(5, 10)]
        [InlineData(-100, 200)]
        public void ReadUnaligned_ReturnsTheBytesAtAnyOffset(long offset, int count)
        {
            using (RawImageDevice device = TestSupport.OpenImage("fat12.img.gz"))
            {
                byte[] image = File.ReadAllBytes(device.DisplayName);
                // A negative offset counts from the end. For -100 with count 200, the read starts
                // 100 bytes before the end and expects min(200, 100) = 100 bytes back.
                if (offset < 0) offset += image.Length;
                // The other cases start at 1000 and 5, neither on a 512-byte boundary.
                int expected = (int)Math.Min(count, image.Length - offset);
                byte[] buffer = new byte[count];

                Assert.Equal(expected, device.ReadUnaligned(offset, buffer, count));
                Assert.Equal(image.AsSpan((int)offset, expected).ToArray(), buffer.AsSpan(0, expected).ToArray());
            }
        }

        [Fact]
        public void ReadUnalignedWithTimeout_RecordsBadRangeWhenDeviceThrows()
        {
            var device = new FailingDevice();
            var map = new BadSectorMap();
            byte[] buffer = new byte[1024];

            // The failed read returns 0 and marks [1000, 2024) as bad: 2023 is inside, 2024 is
            // not, 1024 bytes in total.
            Assert.Equal(0, device.ReadUnalignedWithTimeout(1000, buffer, 1024, 2000, map));
            Assert.True(map.IsBad(1000) && map.IsBad(2023) && !map.IsBad(2024));
            Assert.Equal(1024, map.TotalBadBytes);

            // A read starting inside the bad range returns at once, without touching the device.
            int reads = device.Reads;
            // 1500 lies inside the recorded range, so the unchanged Reads count shows the device
            // was not called.
            Assert.Equal(0, device.ReadUnalignedWithTimeout(1500, buffer, 512, 2000, map));
            Assert.Equal(reads, device.Reads);
        }

        [Fact]
        public void ReadUnalignedWithTimeout_AbandonedReadLeavesCallerBufferAlone()
        {
            var map = new BadSectorMap();
            byte[] buffer = new byte[512];

            var device = new SlowDevice();
            // The 20 timeout runs out while the device is blocked, so the call returns 0 and marks
            // offset 0 bad.
            Assert.Equal(0, device.ReadUnalignedWithTimeout(0, buffer, 512, 20, map));
            Assert.True(map.IsBad(0));
            device.Gate.Set();
            // Waiting for the abandoned read to finish ensures the buffer check is not passing
            // only because the read had not run yet.
            Assert.True(device.Done.Wait(5000));
            Assert.Equal(new byte[512], buffer);
        }
    }
}
