/*
 * Thin Win32 layer used by NativeBlockDeviceBase. OpenRead gets a read-only handle that still lets
 * others read and write, QueryGeometry finds the sector size and length through two
 * DeviceIoControl calls, and Seek plus ReadExact perform a positioned synchronous read. Failures
 * of the native calls become Win32Exception with the last Win32 error code. The methods share no
 * state; callers must pair Seek and ReadExact themselves.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WinRecovery.Disk
{
    /// <summary>
    /// Win32 aygıt/birim (volume) okuma yardımcı sınıfı.
    /// </summary>
    internal static class NativeIO
    {
        public const uint GenericRead = 0x80000000;
        /// <summary>
        /// FILE_SHARE_READ combined with FILE_SHARE_WRITE, so opening does not block other
        /// processes that already have the device open.
        /// </summary>
        public const uint ShareReadWrite = 0x00000003;
        public const uint OpenExisting = 3;
        public const uint IoctlDiskGetDriveGeometryEx = 0x000700A0;
        public const uint IoctlDiskGetLengthInfo = 0x0007405C;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        public static Microsoft.Win32.SafeHandles.SafeFileHandle OpenRead(string devicePath)
        {
            // Opened with OPEN_EXISTING, so a missing device fails here rather than creating
            // anything; only generic read access is requested.
            Microsoft.Win32.SafeHandles.SafeFileHandle handle = CreateFileW(devicePath, GenericRead, ShareReadWrite, IntPtr.Zero, OpenExisting, 0x80 /* FILE_ATTRIBUTE_NORMAL */, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "cihaz acilamadi: " + devicePath);
            }

            return handle;
        }

        public static void Seek(Microsoft.Win32.SafeHandles.SafeFileHandle handle, long offset)
        {
            long pointer;
            // Move method 0 is FILE_BEGIN, so offset is absolute from the start of the device.
            if (!SetFilePointerEx(handle, offset, out pointer, 0))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "pozisyon gecisleri basarisiz: " + offset);
            }
        }

        /// <summary>
        /// Keeps calling ReadFile until count bytes arrive or a call returns zero. ReadFile always
        /// writes from index 0 of the array it is given, so later passes go into tmp and are copied
        /// to buffer at position total. Example: count 4096, the first call returns 2048, a
        /// 2048-byte tmp is allocated, the second call fills it, and it is copied into
        /// buffer[2048..4095]. sourceHint is used only in the error message.
        /// </summary>
        public static int ReadExact(Microsoft.Win32.SafeHandles.SafeFileHandle handle, byte[] buffer, int count, long sourceHint)
        {
            int total = 0;
            byte[] tmp = null;
            while (total < count)
            {
                int remaining = count - total;
                byte[] target;
                // The first pass reads straight into the caller's buffer, so the usual case of one
                // complete read needs no extra allocation or copy.
                if (total == 0)
                {
                    target = buffer;
                }
                else
                {
                    target = tmp;
                    if (tmp == null)
                    {
                        target = new byte[remaining];
                        tmp = target;
                    }
                }

                uint actuallyRead;
                if (!ReadFile(handle, target, (uint)remaining, out actuallyRead, IntPtr.Zero))
                {
                    int code = Marshal.GetLastWin32Error();
                    throw new Win32Exception(code, "okuma basarisiz (kaynak=false, offset=" + sourceHint + ")");
                }

                // Zero bytes means no more data at this position, so the loop ends and a short
                // total is returned instead of looping forever.
                if (actuallyRead == 0)
                {
                    break;
                }

                int length = (int)actuallyRead;
                if (total > 0)
                {
                    Buffer.BlockCopy(target, 0, buffer, total, length);
                }

                total += length;
            }

            return total;
        }

        public static void QueryGeometry(Microsoft.Win32.SafeHandles.SafeFileHandle handle, out long bytesPerSector, out long totalBytes)
        {
            byte[] payload = new byte[64];
            uint written;
            // At least 32 bytes are required: the 24-byte DISK_GEOMETRY plus the 8-byte DiskSize
            // that follows it.
            if (!DeviceIoControl(handle, IoctlDiskGetDriveGeometryEx, IntPtr.Zero, 0, payload, (uint)payload.Length, out written, IntPtr.Zero) || written < 32)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "DISK_GEOMETRY_EX sorgulama basarisiz");
            }

            // DISK_GEOMETRY_EX = DISK_GEOMETRY (24-byte) + DiskSize (int64) + Data...
            bytesPerSector = BitConverter.ToInt32(payload, 20);
            // BytesPerSector is the last 4-byte field of DISK_GEOMETRY at offset 20, and DiskSize
            // starts right after it at 24.
            totalBytes = BitConverter.ToInt64(payload, 24);

            byte[] lengthInfo = new byte[8];
            uint lengthWritten;
            // This second query is optional. When it succeeds with a positive length, that length
            // replaces DiskSize; otherwise the geometry value stays.
            if (DeviceIoControl(handle, IoctlDiskGetLengthInfo, IntPtr.Zero, 0, lengthInfo, (uint)lengthInfo.Length, out lengthWritten, IntPtr.Zero) && lengthWritten >= 8)
            {
                long reportedLength = BitConverter.ToInt64(lengthInfo, 0);
                if (reportedLength > 0)
                {
                    totalBytes = reportedLength;
                }
            }
        }
    }
}
