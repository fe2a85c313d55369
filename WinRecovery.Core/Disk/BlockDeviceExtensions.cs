using System;
using System.Threading.Tasks;

namespace WinRecovery.Disk
{
    /// <summary>
    /// Unaligned read helpers for an <see cref="Core.IBlockDevice"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Raw disk devices only accept reads whose offset and length are whole multiples of the
    /// sector size. <see cref="ReadUnaligned"/> accepts any offset and count: an aligned request
    /// is passed straight to <see cref="Core.IBlockDevice.Read"/>; otherwise the partial head
    /// sector, the aligned middle (in chunks of at most 4 MiB) and the partial tail sector are
    /// read through a scratch buffer and copied into the caller's buffer.
    /// </para>
    /// <para>
    /// <see cref="ReadUnalignedWithTimeout"/> gives up on a read that does not finish in time
    /// or fails, and records the range in an optional <see cref="BadSectorMap"/> so later
    /// reads at that offset return immediately.
    /// </para>
    /// </remarks>
    public static class BlockDeviceExtensions
    {
        private const int MaxChunkBytes = 4 * 1024 * 1024; // 4 MiB: scratch buffer and largest single read.

        /// <summary>
        /// Two pooled 4 MiB buffers. When both are in use, a fresh array is allocated and then
        /// dropped instead of returned.
        /// </summary>
        private static readonly FixedBlockPool ScratchPool = new FixedBlockPool(MaxChunkBytes, 2);

        /// <summary>
        /// Reads <paramref name="count"/> bytes at <paramref name="offset"/> regardless of sector
        /// alignment. Reading stops at <see cref="Core.IBlockDevice.TotalBytes"/>; returns the
        /// number of bytes placed in <paramref name="buffer"/>, or 0 when
        /// <paramref name="offset"/> lies beyond the device.
        /// </summary>
        /// <exception cref="ArgumentNullException"><paramref name="device"/> or <paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="count"/> is not positive or exceeds the buffer,
        /// or <paramref name="offset"/> is negative.</exception>
        public static int ReadUnaligned(this Core.IBlockDevice device, long offset, byte[] buffer, int count)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (count <= 0 || count > buffer.Length) throw new ArgumentOutOfRangeException("count");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            if (offset >= device.TotalBytes) return 0;

            long ss = device.SectorSize;
            long physicalStart = offset;
            // Clipped to the device end. The length is at most count, so it fits in an int.
            long requestEnd = Math.Min(offset + count, device.TotalBytes);
            int explicitLength = (int)(requestEnd - physicalStart);

            // Aligned request: read directly into the caller's buffer.
            if (physicalStart % ss == 0 && explicitLength % ss == 0)
            {
                return device.Read(physicalStart, buffer, explicitLength);
            }

            // Unaligned request: head sector, aligned middle, tail sector via scratch buffer.
            byte[] temp = RentScratch(out bool rentedFromPool);
            try
            {
                int written = 0;
                long readPosition;

                if (physicalStart % ss != 0)
                {
                    // Reads the whole sector holding offset. For example, with 512-byte sectors,
                    // offset 1000 gives head sector 512, and copying starts at byte 488 for up to
                    // 24 bytes.
                    long headStart = (physicalStart / ss) * ss;
                    int loadCount = (int)Math.Min(ss, device.TotalBytes - headStart);
                    device.Read(headStart, temp, loadCount);
                    int headOffset = (int)(physicalStart - headStart);
                    int headReal = (int)Math.Min(ss - headOffset, requestEnd - physicalStart);
                    Buffer.BlockCopy(temp, headOffset, buffer, 0, headReal);
                    written += headReal;
                }

                readPosition = physicalStart + written;

                // Whole sectors up to the last boundary at or below the end. For offset 1000 and
                // count 2000, that is 2560 - 1024 = 1536 bytes. A request inside one sector gives
                // zero or less, and the loop is skipped.
                long aligned = (requestEnd / ss) * ss - readPosition;
                while (aligned > 0)
                {
                    long chunkLength = Math.Min(aligned, MaxChunkBytes);
                    // Keeps each chunk a sector multiple. 4 MiB already is one for 512- and
                    // 4096-byte sectors.
                    chunkLength -= chunkLength % ss;
                    device.Read(readPosition, temp, (int)chunkLength);
                    Buffer.BlockCopy(temp, 0, buffer, written, (int)chunkLength);
                    written += (int)chunkLength;
                    readPosition += chunkLength;
                    aligned -= chunkLength;
                }

                // In the example, 3000 - 2560 = 440 bytes are copied from the sector at 2560.
                int rest = (int)(requestEnd - (physicalStart + written));

                if (rest > 0)
                {
                    long tailStart = (physicalStart + written) / ss * ss;
                    int tailLoadCount = (int)Math.Min(ss, device.TotalBytes - tailStart);
                    device.Read(tailStart, temp, tailLoadCount);
                    int realStart = (int)(physicalStart + written - tailStart);
                    Buffer.BlockCopy(temp, realStart, buffer, written, rest);
                    written += rest;
                }

                return written;
            }
            finally
            {
                // Only pooled buffers go back to the pool.
                if (rentedFromPool && temp != null) ScratchPool.Return(temp);
            }
        }

        private static byte[] RentScratch(out bool rentedFromPool)
        {
            byte[] pooled = ScratchPool.RentOrNull();
            if (pooled != null) { rentedFromPool = true; return pooled; }
            rentedFromPool = false;
            return new byte[MaxChunkBytes];
        }

        /// <summary>
        /// Only the start offset is checked against the map. A timeout or a thrown exception
        /// records [offset, offset + count) and returns 0. The read fills a buffer of its own,
        /// copied to the caller's only when it finishes in time, so an abandoned read that
        /// completes later cannot write into the caller's buffer.
        /// </summary>
        public static int ReadUnalignedWithTimeout(this Core.IBlockDevice device, long offset, byte[] buffer, int count, int timeoutMs = 2000, BadSectorMap map = null)
        {
            if (map != null && map.IsBad(offset)) return 0;

            try
            {
                byte[] own = new byte[count];
                Task<int> task = Task.Run(() => ReadUnaligned(device, offset, own, count));
                if (task.Wait(timeoutMs))
                {
                    Buffer.BlockCopy(own, 0, buffer, 0, task.Result);
                    return task.Result;
                }
                map?.AddBadRange(offset, count);
                return 0;
            }
            catch (Exception)
            {
                map?.AddBadRange(offset, count);
                return 0;
            }
        }
    }
}
