/*
 * Plain value holders shared across the engine. FileTimes carries three optional timestamps, and
 * DataExtent describes one run of a file's data: a device byte offset, a length, and a sparse
 * flag. VolumeGeometry reads that flag as zeros to supply without touching the device. Both types
 * are set only through their constructors.
 */
using System;
using System.Collections.Concurrent;

namespace WinRecovery.Core
{
    public struct FileTimes
    {
        public DateTimeOffset? Created { get; private set; }
        public DateTimeOffset? Modified { get; private set; }
        public DateTimeOffset? Accessed { get; private set; }

        public FileTimes(DateTimeOffset? created, DateTimeOffset? modified, DateTimeOffset? accessed)
        {
            Created = created;
            Modified = modified;
            Accessed = accessed;
        }
    }

    public struct DataExtent
    {
        public DataExtent(long byteOffset, long length, bool isSparse)
        {
            ByteOffset = byteOffset;
            Length = length;
            IsSparse = isSparse;
        }

        public long ByteOffset { get; private set; }
        public long Length { get; private set; }
        public bool IsSparse { get; private set; }
    }
}
