using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using WinRecovery.Core;
using WinRecovery.Disk;

namespace WinRecovery.Carving
{
    /// <summary>
    /// SignatureLibrary.BuiltIn imzalarını yönetilen kodla arayan carver; dosya boyutunu da
    /// (biçim taşıyorsa) dosyanın kendi yapısından okur.
    /// </summary>
    public sealed class ManagedCarver : ICarver
    {
        /// <summary>Signatures grouped by the first byte of their header, for a one-lookup-per-byte search.</summary>
        private static readonly SignatureLibrary.Signature[][] ByFirstByte = BuildIndex();

        private static readonly byte[] FfByte = { 0xFF };
        private static readonly byte[] ZipEndRecord = { 0x50, 0x4B, 0x05, 0x06 };
        private static readonly byte[] PdfEnd = { 0x25, 0x25, 0x45, 0x4F, 0x46 }; // %%EOF

        public IReadOnlyList<CarveHit> Scan(byte[] data, int start, int length, long baseOffset)
        {
            var hits = new List<CarveHit>();
            int end = start + length;
            for (int p = start; p < end; p++)
            {
                SignatureLibrary.Signature[] candidates = ByFirstByte[data[p]];
                if (candidates == null) continue;

                foreach (SignatureLibrary.Signature sig in candidates)
                {
                    if (end - p < sig.Header.Length) continue;
                    if (!data.AsSpan(p, sig.Header.Length).SequenceEqual(sig.Header)) continue;

                    long offset = baseOffset + p - sig.HeaderOffset;
                    if (offset < 0) continue;
                    if (!PassesSanityCheck(sig.Id, data, p - sig.HeaderOffset)) continue;

                    hits.Add(new CarveHit(sig.Id, offset));
                }
            }

            return hits;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Dosyanın kendi yapısından okunan boyut (JPEG EOI, PNG IEND, GIF trailer, BMP/RIFF boyut
        /// alanı, ZIP merkezi dizin sonu, PDF son %%EOF); biçim boyut taşımıyorsa, yapı bozuksa ya da
        /// dosya aygıt sonunu veya imzanın MaxSizeMB sınırını aşıyorsa -1.
        /// </summary>
        /// <remarks>
        /// Bytes come from <paramref name="chunk"/> (read at <paramref name="chunkBaseOffset"/>) where
        /// it holds them and from the device beyond it.
        /// </remarks>
        public static long ResolveSizeFromDevice(IBlockDevice device, long deviceTotalBytes, CarveHit hit, SignatureLibrary.Signature signature, byte[] chunk, long chunkBaseOffset)
        {
            long start = hit.Offset;
            var r = new ByteWindow(device, chunk, chunkBaseOffset, Math.Min(deviceTotalBytes, start + signature.MaxSizeMB * 1024L * 1024L));
            long end;
            switch (signature.Id)
            {
                case 1: end = JpegEnd(r, start); break;
                case 2: end = PngEnd(r, start); break;
                case 3: end = PdfEndOffset(r, start); break;
                case 4:
                case 5: end = GifEnd(r, start); break;
                case 6:
                    long bmpSize = r.Le(start + 2, 4);
                    end = bmpSize >= 26 ? start + bmpSize : -1;
                    break;
                case 9: end = ZipEnd(r, start); break;
                case 15:
                case 26:
                    // RIFF: the size field counts everything after its own 8 bytes.
                    long riffSize = r.Be(start, 4) == 0x52494646 ? r.Le(start + 4, 4) : -1;
                    end = riffSize >= 4 ? start + 8 + riffSize : -1;
                    break;
                default: end = -1; break;
            }

            return end > start && end <= r.Limit ? end - start : -1;
        }

        /// <summary>Walks the marker segments, then the entropy-coded data of each scan, up to EOI.</summary>
        private static long JpegEnd(ByteWindow r, long start)
        {
            long pos = start + 2;
            while (true)
            {
                if (r.ByteAt(pos) != 0xFF) return -1;
                int marker = r.ByteAt(pos + 1);
                while (marker == 0xFF)
                {
                    // Fill bytes before a marker.
                    pos++;
                    marker = r.ByteAt(pos + 1);
                }

                if (marker == 0xD9) return pos + 2;
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
                {
                    // TEM and RSTn stand alone, without a length.
                    pos += 2;
                    continue;
                }

                if (marker < 0xC0 || marker == 0xD8) return -1;
                long segmentLength = r.Be(pos + 2, 2);
                if (segmentLength < 2) return -1;
                pos += 2 + segmentLength;
                if (marker != 0xDA) continue;

                // After SOS, entropy-coded data runs to the next marker; FF 00 is a stuffed FF and
                // RSTn markers stay inside the data.
                while (true)
                {
                    long ff = r.Find(FfByte, pos);
                    if (ff < 0) return -1;
                    int next = r.ByteAt(ff + 1);
                    if (next < 0) return -1;
                    if (next == 0x00 || (next >= 0xD0 && next <= 0xD7))
                    {
                        pos = ff + 2;
                    }
                    else
                    {
                        pos = ff;
                        break;
                    }
                }
            }
        }

        /// <summary>Walks the chunks (length, type, data, CRC) up to IEND.</summary>
        private static long PngEnd(ByteWindow r, long start)
        {
            long pos = start + 8;
            while (true)
            {
                long length = r.Be(pos, 4);
                if (length < 0 || length > int.MaxValue) return -1;
                for (int i = 4; i < 8; i++)
                {
                    int c = r.ByteAt(pos + i);
                    if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) return -1;
                }

                bool isEnd = r.Be(pos + 4, 4) == 0x49454E44; // IEND
                pos += 12 + length;
                if (isEnd) return pos;
            }
        }

        /// <summary>Walks the blocks after the screen descriptor up to the trailer (3B).</summary>
        private static long GifEnd(ByteWindow r, long start)
        {
            int screenFlags = r.ByteAt(start + 10);
            if (screenFlags < 0) return -1;
            long pos = start + 13 + ColorTableSize(screenFlags);
            while (true)
            {
                int introducer = r.ByteAt(pos);
                if (introducer == 0x3B) return pos + 1;
                if (introducer == 0x21)
                {
                    // Extension: introducer and label, then data sub-blocks.
                    pos += 2;
                }
                else if (introducer == 0x2C)
                {
                    // Image: 10-byte descriptor, local colour table, LZW code size, then data sub-blocks.
                    int imageFlags = r.ByteAt(pos + 9);
                    if (imageFlags < 0) return -1;
                    pos += 10 + ColorTableSize(imageFlags) + 1;
                }
                else
                {
                    return -1;
                }

                int blockSize;
                do
                {
                    blockSize = r.ByteAt(pos);
                    if (blockSize < 0) return -1;
                    pos += 1 + blockSize;
                }
                while (blockSize != 0);
            }
        }

        private static int ColorTableSize(int flags)
        {
            return (flags & 0x80) != 0 ? 3 << ((flags & 7) + 1) : 0;
        }

        /// <summary>
        /// The end-of-central-directory record whose central directory ends right before it, measured
        /// from this archive's start. An archive stored inside this one has its own record first,
        /// but there the sum does not match.
        /// </summary>
        private static long ZipEnd(ByteWindow r, long start)
        {
            for (long record = r.Find(ZipEndRecord, start); record >= 0; record = r.Find(ZipEndRecord, record + 1))
            {
                long directorySize = r.Le(record + 12, 4);
                long directoryOffset = r.Le(record + 16, 4);
                long commentLength = r.Le(record + 20, 2);
                if (commentLength < 0) return -1;
                if (directoryOffset + directorySize == record - start) return record + 22 + commentLength;
            }

            return -1;
        }

        /// <summary>
        /// The last %%EOF (with its line end) of the file: after an incremental update's %%EOF the
        /// file goes on with an object ("12 0 obj") or an xref section; anything else is not part of it.
        /// </summary>
        private static long PdfEndOffset(ByteWindow r, long start)
        {
            long pos = start + 5;
            while (true)
            {
                long marker = r.Find(PdfEnd, pos);
                if (marker < 0) return -1;
                pos = marker + PdfEnd.Length;
                if (r.ByteAt(pos) == '\r') pos++;
                if (r.ByteAt(pos) == '\n') pos++;

                int next = r.ByteAt(pos);
                if (!((next >= '0' && next <= '9') || next == 'x')) return pos;
            }
        }

        /// <summary>
        /// Cheap checks for the weak signatures (two-byte BM and MZ, ICO's zero-heavy 00 00 01 00),
        /// which otherwise match all over ordinary data. Fields beyond the data are not checked.
        /// </summary>
        private static bool PassesSanityCheck(ushort sigId, byte[] data, int fileStart)
        {
            // A file that starts before the data (HeaderOffset > 0) has nothing here to check.
            ReadOnlySpan<byte> file = fileStart >= 0 ? data.AsSpan(fileStart) : ReadOnlySpan<byte>.Empty;
            switch (sigId)
            {
                case 6:
                    // BMP: reserved words zero, a known DIB header size.
                    if (file.Length < 18) return true;
                    uint dibSize = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(14));
                    return BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(6)) == 0
                        && (dibSize == 12 || dibSize == 40 || dibSize == 52 || dibSize == 56 || dibSize == 64 || dibSize == 108 || dibSize == 124);
                case 28:
                    // EXE: e_lfanew points past the DOS header to "PE\0\0".
                    if (file.Length < 0x40) return true;
                    uint peOffset = BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(0x3C));
                    if (peOffset < 0x40 || peOffset > 0x10000) return false;
                    return file.Length < peOffset + 4 || BinaryPrimitives.ReadUInt32LittleEndian(file.Slice((int)peOffset)) == 0x00004550;
                case 29:
                    // ICO: at least one image; the first directory entry has a zero reserved byte, 0 or 1
                    // planes, a known bit depth, a non-empty image and an image offset past the directory.
                    if (file.Length < 22) return true;
                    int count = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(4));
                    ushort planes = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(10));
                    ushort bitCount = BinaryPrimitives.ReadUInt16LittleEndian(file.Slice(12));
                    return count > 0 && file[9] == 0 && planes <= 1
                        && (bitCount == 0 || bitCount == 1 || bitCount == 4 || bitCount == 8 || bitCount == 16 || bitCount == 24 || bitCount == 32)
                        && BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(14)) > 0
                        && BinaryPrimitives.ReadUInt32LittleEndian(file.Slice(18)) >= 6 + 16 * count;
                default:
                    return true;
            }
        }

        private static SignatureLibrary.Signature[][] BuildIndex()
        {
            var index = new SignatureLibrary.Signature[256][];
            foreach (SignatureLibrary.Signature sig in SignatureLibrary.BuiltIn)
            {
                SignatureLibrary.Signature[] list = index[sig.Header[0]] ?? new SignatureLibrary.Signature[0];
                Array.Resize(ref list, list.Length + 1);
                list[list.Length - 1] = sig;
                index[sig.Header[0]] = list;
            }

            return index;
        }

        /// <summary>
        /// Reads the bytes of one carved file up to a limit: from the chunk where it holds them, else
        /// from the device in 64 KiB blocks.
        /// </summary>
        private sealed class ByteWindow
        {
            private const int BlockSize = 64 * 1024;

            private readonly IBlockDevice _device;
            private readonly byte[] _chunk;
            private readonly long _chunkBase;
            private byte[] _block;
            private byte[] _buffer;
            private long _bufferStart;
            private int _bufferLength;

            public ByteWindow(IBlockDevice device, byte[] chunk, long chunkBase, long limit)
            {
                _device = device;
                _chunk = chunk;
                _chunkBase = chunkBase;
                Limit = limit;
                _buffer = chunk;
                _bufferStart = chunkBase;
                _bufferLength = chunk.Length;
            }

            /// <summary>Absolute end of the bytes that may be read: device end or the size bound.</summary>
            public long Limit { get; }

            /// <summary>The byte at an absolute offset, or -1 beyond the limit or the device.</summary>
            public int ByteAt(long pos)
            {
                return Fill(pos, 1) ? _buffer[pos - _bufferStart] : -1;
            }

            /// <summary>An unsigned little-endian value of 1 to 4 bytes, or -1 when a byte is missing.</summary>
            public long Le(long pos, int size)
            {
                long value = 0;
                for (int i = size - 1; i >= 0; i--)
                {
                    int b = ByteAt(pos + i);
                    if (b < 0) return -1;
                    value = (value << 8) | (uint)b;
                }

                return value;
            }

            /// <summary>An unsigned big-endian value of 1 to 4 bytes, or -1 when a byte is missing.</summary>
            public long Be(long pos, int size)
            {
                long value = 0;
                for (int i = 0; i < size; i++)
                {
                    int b = ByteAt(pos + i);
                    if (b < 0) return -1;
                    value = (value << 8) | (uint)b;
                }

                return value;
            }

            /// <summary>Absolute offset of the first occurrence at or after from, or -1.</summary>
            public long Find(byte[] pattern, long from)
            {
                long pos = from;
                while (pos + pattern.Length <= Limit && Fill(pos, pattern.Length))
                {
                    int index = (int)(pos - _bufferStart);
                    int available = (int)Math.Min(_bufferLength - index, Limit - pos);
                    int found = _buffer.AsSpan(index, available).IndexOf(pattern);
                    if (found >= 0) return pos + found;
                    // The next window starts where a match cut by this one's end would begin.
                    pos += available - pattern.Length + 1;
                }

                return -1;
            }

            /// <summary>Makes the buffer hold [pos, pos + count); false when the bytes are not there.</summary>
            private bool Fill(long pos, int count)
            {
                if (pos < 0 || pos + count > Limit) return false;
                if (pos >= _bufferStart && pos + count <= _bufferStart + _bufferLength) return true;
                if (pos >= _chunkBase && pos + count <= _chunkBase + _chunk.Length)
                {
                    _buffer = _chunk;
                    _bufferStart = _chunkBase;
                    _bufferLength = _chunk.Length;
                    return true;
                }

                // Allocated on the first read past the chunk only.
                _block ??= new byte[BlockSize];
                _buffer = _block;
                _bufferStart = pos;
                _bufferLength = _device.ReadUnaligned(pos, _block, (int)Math.Min(BlockSize, Limit - pos));
                return _bufferLength >= count;
            }
        }
    }
}
