/*
 * Read-only sector-aligned access to a Windows disk or volume through one native handle. The
 * constructor asks NativeIO for the device geometry and rejects any sector size other than 512 or
 * 4096. Read validates its arguments, then seeks and reads under a lock so the two native calls
 * stay paired. PhysicalDriveDevice and VolumeDevice only open the handle for a drive number or
 * volume name and pass it in. Unaligned reads are expected to go through BlockDeviceExtensions
 * instead.
 */
using System;
using WinRecovery.Core;

namespace WinRecovery.Disk
{
    /// <summary>
    /// Windows disk I/O arka uç modülü. Temel ham (raw) kanal; hizalanmış, 512/4096 
    /// katsayısında blok okuma gerçekleştirir. Hizalanmamış okumalar için IBlockDevice uzantısındaki
    /// `ReadUnaligned` metodu kullanılır.
    /// </summary>
    public abstract class NativeBlockDeviceBase : IBlockDevice
    {
        /// <summary>
        /// Serialises Read, because every read moves the shared file pointer of _handle before
        /// reading from it.
        /// </summary>
        private readonly object _ioLock = new object();
        private readonly Microsoft.Win32.SafeHandles.SafeFileHandle _handle;
        private readonly DeviceKind _kind;

        /// <summary>
        /// The object takes ownership of handle: Dispose releases it, and so does a constructor
        /// failure.
        /// </summary>
        protected NativeBlockDeviceBase(Microsoft.Win32.SafeHandles.SafeFileHandle handle, string displayName, DeviceKind kind)
        {
            if (handle == null)
            {
                throw new ArgumentNullException("handle");
            }

            _handle = handle;
            DisplayName = displayName;
            _kind = kind;

            long sectorSize;
            long totalBytes;
            try
            {
                // The geometry query fills both sector size and length. Either this call or
                // ValidateSectorSize can throw, and the catch below covers both.
                NativeIO.QueryGeometry(handle, out sectorSize, out totalBytes);
                SectorSize = ValidateSectorSize(sectorSize);
            }
            catch
            {
                // The handle was opened for this device alone, so it is released before the
                // constructor throws.
                handle.Dispose();
                throw;
            }
            // Assigned outside the try because only the query above can fail; the value comes from
            // the length IOCTL when that succeeds.
            TotalBytes = totalBytes;
        }

        public string DisplayName { get; private set; }
        public long SectorSize { get; private set; }
        public long TotalBytes { get; private set; }
        public bool IsReadOnly { get { return true; } }
        public DeviceKind Kind { get { return _kind; } }

        /// <summary>
        /// Returns the number of bytes NativeIO.ReadExact delivered, which can be fewer than count
        /// if the device stops returning data.
        /// </summary>
        public int Read(long blockOffset, byte[] buffer, int count)
        {
            ValidateReadArguments(blockOffset, buffer, count);
            lock (_ioLock)
            {
                NativeIO.Seek(_handle, blockOffset);
                return NativeIO.ReadExact(_handle, buffer, count, blockOffset);
            }
        }

        public void Dispose()
        {
            _handle.Dispose();
        }

        protected void ValidateReadArguments(long blockOffset, byte[] buffer, int count)
        {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (count <= 0) throw new ArgumentOutOfRangeException("count");
            if (buffer.Length < count) throw new ArgumentException("kume kucuk", "buffer");
            // Written as count > TotalBytes - blockOffset so the sum cannot overflow. With
            // TotalBytes 1048576 and offset 1048064, a count of 512 passes and 1024 is rejected.
            if (blockOffset < 0 || count > TotalBytes - blockOffset)
            {
                throw new ArgumentOutOfRangeException("blockOffset", "sinir disi okuma");
            }

            // Both the start and the length must be whole sectors; with 4096-byte sectors, offset
            // 8192 and count 4096 pass, but count 512 throws.
            if (blockOffset % SectorSize != 0 || count % SectorSize != 0)
            {
                throw new ArgumentException("okuma sektor hizali olmali; hizali disi icin BlockDeviceExtensions kullanin");
            }
        }

        /// <summary>
        /// Only 512 and 4096 are accepted; any other reported size stops construction with
        /// NotSupportedException.
        /// </summary>
        private static long ValidateSectorSize(long candidate)
        {
            if (candidate != 512L && candidate != 4096L)
            {
                throw new NotSupportedException("beklenmeyen sektor boyutu: " + candidate);
            }

            return candidate;
        }
    }

    public sealed class PhysicalDriveDevice : NativeBlockDeviceBase
    {
        /// <summary>
        /// The path and DisplayName are built with invariant-culture digits, so drive 2 becomes
        /// \\.\PhysicalDrive2 on every locale.
        /// </summary>
        public PhysicalDriveDevice(int driveNumber)
            : base(NativeIO.OpenRead("\\\\.\\PhysicalDrive" + driveNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)), "\\\\.\\PhysicalDrive" + driveNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), DeviceKind.PhysicalDrive)
        {
        }
    }

    public sealed class VolumeDevice : NativeBlockDeviceBase
    {
        public VolumeDevice(string volumeName)
            : base(NativeIO.OpenRead(volumeName), volumeName, DeviceKind.Volume)
        {
        }
    }
}
