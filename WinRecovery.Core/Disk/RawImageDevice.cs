/*
 * Serves a raw disk image file through the same read interface as a live device. The file is
 * opened read-only while others can still read it. Its length becomes TotalBytes, and the sector
 * size given to the constructor (512 by default) sets the alignment rule. Read checks arguments,
 * then seeks and reads in a loop under a lock.
 */
using System;
using System.IO;
using WinRecovery.Core;

namespace WinRecovery.Disk
{
    /// <summary>
    /// Denetlenen bir ham disk imajını (.img) okuduğumuz IBlockDevice sınıfıdır. 
    /// Dosya salt okunur ve FileOptions.None kipinde, sektör boyutunda tamponla açılır.
    /// </summary>
    public sealed class RawImageDevice : IBlockDevice
    {
        private readonly object _ioLock = new object();
        private readonly FileStream _stream;

        public RawImageDevice(string imagePath)
            : this(imagePath, 512)
        {
        }

        public RawImageDevice(string imagePath, long sectorSize)
        {
            if (sectorSize != 512L && sectorSize != 4096L)
            {
                throw new ArgumentOutOfRangeException("sectorSize");
            }

            // The FileStream buffer size equals the sector size.
            _stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, (int)sectorSize, FileOptions.None);
            DisplayName = imagePath;
            SectorSize = sectorSize;
            TotalBytes = _stream.Length;
        }

        public string DisplayName { get; private set; }
        public long SectorSize { get; private set; }
        public long TotalBytes { get; private set; }
        public bool IsReadOnly { get { return true; } }

        public int Read(long blockOffset, byte[] buffer, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (count <= 0 || count > buffer.Length) throw new ArgumentOutOfRangeException("count");
            // An offset equal to TotalBytes is accepted; the read loop then gets zero bytes and
            // returns 0.
            if (blockOffset < 0 || blockOffset > TotalBytes) throw new ArgumentOutOfRangeException("blockOffset");
            // A count that is not a whole number of sectors is allowed only when the read reaches
            // or passes the end of the image. With a 1000-byte image and 512-byte sectors, offset
            // 512 with count 488 is accepted and returns 488.
            if (blockOffset % SectorSize != 0 || (count % SectorSize != 0 && blockOffset + count < TotalBytes))
            {
                throw new ArgumentException("okuma sektor hizali olmali; hizali disi icin BlockDeviceExtensions kullanin");
            }

            lock (_ioLock)
            {
                _stream.Seek(blockOffset, SeekOrigin.Begin);
                int total = 0;
                // FileStream.Read may return fewer bytes than asked, so it is repeated until count
                // is reached or the stream stops returning data.
                while (total < count)
                {
                    int chunk = _stream.Read(buffer, total, count - total);
                    if (chunk == 0)
                    {
                        break;
                    }

                    total += chunk;
                }

                return total;
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
