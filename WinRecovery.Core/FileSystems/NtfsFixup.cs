using System;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// Update Sequence Array (USA) fixup for NTFS MFT/index records.
    /// The last 2 bytes of each sector are stamped with a 2-byte signature; the original
    /// 2-byte values live in the array. A sector whose tail does not carry the signature
    /// reveals a torn or damaged record.
    /// </summary>
    public static class NtfsFixup
    {
        /// <summary>
        /// Validates and repairs an MFT file record. Returns true when the array sizes
        /// match the record and every sector tail carries the signature.
        /// Mutates <paramref name="record"/> in place (restores per-sector tails).
        /// </summary>
        public static bool ApplyFileRecord(byte[] record, int recordLength, long bytesPerSector)
        {
            if (record == null) throw new ArgumentNullException("record");
            // The sector size used here comes from the boot sector, not from the device.
            if (bytesPerSector <= 0 || recordLength <= 0 || recordLength > record.Length) return false;
            int sectorSize = (int)bytesPerSector;
            if (sectorSize <= 0 || (recordLength % sectorSize) != 0) return false;

            int arrayOffset = NtfsLe.U16(record, 0x04);
            int arraySize = NtfsLe.U16(record, 0x06);
            // The array must start after the 4-byte magic and fit inside the record.
            if (arrayOffset < 0x04 || arraySize < 1 || arrayOffset + arraySize*2 > recordLength) return false;
            // One slot holds the signature and one slot is kept per sector. For example, a
            // 1024-byte record with 512-byte sectors gives 3.
            if (arraySize != recordLength / sectorSize + 1) return false;

            int signature = NtfsLe.U16(record, arrayOffset);
            // Checks and restores alternate, so a mismatch in a later sector returns false after
            // earlier sectors have already been rewritten.
            for (int i = 1; i < arraySize; i++)
            {
                int slotOffset = arrayOffset + i*2;
                int tailOffset = i*sectorSize - 2;
                if (tailOffset < 0 || tailOffset + 2 > recordLength) return false;
                if (NtfsLe.U16(record, tailOffset) != signature) return false;
                NtfsLe.W16(record, tailOffset, NtfsLe.U16(record, slotOffset));
            }
            return true;
        }
    }

    /// <summary>Little-endian helpers shared by the NTFS structures.</summary>
    internal static class NtfsLe
    {
        public static ushort U16(byte[] b, int offset)
        {
            // Reads out of range return 0 instead of throwing, and parsers treat 0 as absent or as
            // the end.
            if (b == null || offset < 0 || offset + 2 > b.Length) return 0;
            return (ushort)(b[offset] | (b[offset + 1] << 8));
        }

        public static uint U32(byte[] b, int offset)
        {
            if (b == null || offset < 0 || offset + 4 > b.Length) return 0;
            return (uint)b[offset] | ((uint)b[offset + 1] << 8)
                | ((uint)b[offset + 2] << 16) | ((uint)b[offset + 3] << 24);
        }

        public static long I64(byte[] b, int offset)
        {
            if (b == null || offset < 0 || offset + 8 > b.Length) return 0;
            return (long)U32(b, offset) | ((long)U32(b, offset + 4) << 32);
        }

        public static void W16(byte[] b, int offset, ushort value)
        {
            // Writes out of range are ignored.
            if (b == null || offset < 0 || offset + 2 > b.Length) return;
            b[offset] = (byte)(value & 0xFF);
            b[offset + 1] = (byte)((value >> 8) & 0xFF);
        }
    }
}
