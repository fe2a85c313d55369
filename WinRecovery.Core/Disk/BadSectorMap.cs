using System;
using System.Collections.Generic;
using System.Threading;

namespace WinRecovery.Disk
{
    /// <summary>A contiguous byte range of the device that failed to read.</summary>
    public struct BadSectorRange
    {
        public long Offset { get; }

        public long Length { get; }

        public BadSectorRange(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        /// <summary>
        /// Half-open. Offset 4096 with Length 512 contains 4096 through 4607.
        /// </summary>
        public bool Contains(long targetOffset)
        {
            return targetOffset >= Offset && targetOffset < Offset + Length;
        }
    }

    /// <summary>
    /// Remembers byte ranges of a block device whose reads failed or timed out, so that
    /// later reads can skip them instead of hitting the same damaged area again.
    /// <para>
    /// Thread safe: every member takes the same lock.
    /// </para>
    /// </summary>
    public sealed class BadSectorMap
    {
        private readonly List<BadSectorRange> _ranges = new List<BadSectorRange>();
        private readonly object _syncRoot = new object();

        /// <summary>Number of recorded bad ranges.</summary>
        public int RangeCount { get { lock (_syncRoot) return _ranges.Count; } }

        public long TotalBadBytes
        {
            get
            {
                lock (_syncRoot)
                {
                    long byteCount = 0L;
                    // Overlapping ranges are each counted in full.
                    foreach (BadSectorRange range in _ranges) byteCount += range.Length;
                    return byteCount;
                }
            }
        }

        /// <summary>
        /// Skipped only when fully inside one existing range. Overlapping or adjoining ranges are
        /// stored separately and never merged.
        /// </summary>
        public void AddBadRange(long offset, long length)
        {
            if (length <= 0) return;
            lock (_syncRoot)
            {
                for (int i = 0; i < _ranges.Count; i++)
                {
                    BadSectorRange existing = _ranges[i];
                    if (offset >= existing.Offset && offset + length <= existing.Offset + existing.Length)
                        return;
                }
                _ranges.Add(new BadSectorRange(offset, length));
            }
        }

        public bool IsBad(long offset)
        {
            lock (_syncRoot)
            {
                for (int i = 0; i < _ranges.Count; i++)
                    if (_ranges[i].Contains(offset)) return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the end of the bad range that contains <paramref name="offset"/>,
        /// or <paramref name="offset"/> itself when it lies in no bad range.
        /// </summary>
        public long GetNextHealthyOffset(long offset)
        {
            lock (_syncRoot)
            {
                for (int i = 0; i < _ranges.Count; i++)
                    if (_ranges[i].Contains(offset)) return _ranges[i].Offset + _ranges[i].Length;
                return offset;
            }
        }

        public void Clear()
        {
            lock (_syncRoot) { _ranges.Clear(); }
        }
    }
}
