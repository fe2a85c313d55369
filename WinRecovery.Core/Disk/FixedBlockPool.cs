using System;
using System.Collections.Generic;

namespace WinRecovery.Disk
{
    /// <summary>
    /// Sabit boyutlu, bounded blok havuzu. Kurtarma motorunda GC baskısını
    /// (8 MB'lık LOH nesneleri) azaltmak için okuma/yazma tamponları havuzdan ödünç alınır;
    /// iade edilen bloklar yeniden kullanılır ve aynı anda en fazla MaxBlocks kadar blok dışarıda olabilir.
    /// Eşzamanlı kullanıma doğru tasarlanmıştır (lock tabanlı).
    /// </summary>
    public sealed class FixedBlockPool : IDisposable
    {
        private readonly object _gate = new object();
        private readonly List<byte[]> _available = new List<byte[]>();
        private readonly int _blockSize;
        private readonly int _maxBlocks;
        private int _outstanding;
        private bool _disposed;

        public FixedBlockPool() : this(8 * 1024 * 1024, 8) { }

        public FixedBlockPool(int blockSizeBytes, int maxBlocks)
        {
            if (blockSizeBytes <= 0) throw new ArgumentOutOfRangeException(nameof(blockSizeBytes));
            if (maxBlocks <= 0) throw new ArgumentOutOfRangeException(nameof(maxBlocks));
            _blockSize = blockSizeBytes;
            _maxBlocks = maxBlocks;
        }

        public int BlockSize => _blockSize;
        public int MaxBlocks => _maxBlocks;
        /// <summary>
        /// This is read without the lock, so the value may already have changed by the time the
        /// caller acts on it.
        /// </summary>
        public int OutstandingCount => _outstanding;

        /// <summary>
        /// Havuzdan bir blok ödünç alır. Havuz doluysa (MaxBlocks sınırına ulaşılmışsa) null döner;
        /// çağıran taraf ya çalışmayı erteler ya da bir iadeyi bekler. Asla sınırsız büyümez.
        /// </summary>
        public byte[] RentOrNull()
        {
            lock (_gate)
            {
                AssertNotDisposed();
                // The limit counts blocks handed out, not blocks allocated. Returning null instead
                // of allocating keeps at most MaxBlocks buffers live at once.
                if (_outstanding >= _maxBlocks) return null;
                _outstanding++;
                if (_available.Count > 0)
                {
                    // Taking from the end of the list avoids shifting elements. A reused block
                    // still holds whatever its previous renter wrote; only a freshly allocated
                    // block starts zeroed.
                    var last = _available[_available.Count - 1];
                    _available.RemoveAt(_available.Count - 1);
                    return last;
                }
                return new byte[_blockSize];
            }
        }

        public void Return(byte[] block)
        {
            if (block == null) throw new ArgumentNullException(nameof(block));
            // Only blocks of this pool's size are accepted, so every block rented out later is
            // exactly BlockSize bytes.
            if (block.Length != _blockSize) throw new ArgumentException("blok boyutu havuz ile uyumsuz", nameof(block));
            lock (_gate)
            {
                AssertNotDisposed();
                // Without this check, an extra Return would push the count below the number of
                // blocks really in use and let RentOrNull go past MaxBlocks.
                if (_outstanding <= 0) throw new InvalidOperationException("havuzda iade fazla miktari");
                _outstanding--;
                if (_available.Count < _maxBlocks) _available.Add(block);
                // Sınır aşılmışsa tampon çöpçüye bırakılır; havuz bounded kalır.
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                // Blocks that are still rented out are not tracked here. Returning one after
                // Dispose throws ObjectDisposedException.
                _available.Clear();
            }
        }

        private void AssertNotDisposed()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(FixedBlockPool));
        }
    }
}
