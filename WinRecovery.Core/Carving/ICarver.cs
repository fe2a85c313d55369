using System;
using System.Collections.Generic;

namespace WinRecovery.Carving
{
    /// <summary>
    /// Ham baytlarda dosya imzası arayan carving motoru. CarvingPipeline her işçi için bir tane oluşturur.
    /// </summary>
    public interface ICarver : IDisposable
    {
        /// <summary>
        /// Finds the signatures whose header lies wholly inside data[start, start + length). Each hit's
        /// Offset is baseOffset + the index in data of the file's first byte.
        /// </summary>
        IReadOnlyList<CarveHit> Scan(byte[] data, int start, int length, long baseOffset);
    }
}
