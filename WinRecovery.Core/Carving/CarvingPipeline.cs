using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WinRecovery.Carving
{
    /// <summary>
    /// Bir okuma parçasını (chunk) örtüşen segmentlere böler ve segmentleri paralel olarak tarar;
    /// her işçi kendi carver'ını kullanır.
    /// </summary>
    public sealed class CarvingPipeline
    {
        private readonly Func<ICarver> _carverFactory;
        private readonly int _segmentSize;
        private readonly int _overlap;
        private readonly int _maxParallelism;

        /// <param name="maxParallelism">0: işçi sayısını zamanlayıcı belirler.</param>
        public CarvingPipeline(Func<ICarver> carverFactory, int segmentSize, int overlap, int maxParallelism)
        {
            _carverFactory = carverFactory;
            _segmentSize = segmentSize;
            _overlap = overlap;
            _maxParallelism = maxParallelism;
        }

        /// <summary>
        /// Returns every hit in data once, with its absolute offset (baseOffset + index), sorted by
        /// offset. Throws OperationCanceledException once the token is cancelled.
        /// </summary>
        public IReadOnlyList<CarveHit> Run(byte[] data, long baseOffset, CancellationToken cancellationToken)
        {
            int segmentCount = (int)((data.Length + (long)_segmentSize - 1) / _segmentSize);
            var all = new List<CarveHit>();
            var options = new ParallelOptions
            {
                CancellationToken = cancellationToken,
                MaxDegreeOfParallelism = _maxParallelism > 0 ? _maxParallelism : -1
            };

            Parallel.For(0, segmentCount, options,
                () => new Worker(_carverFactory()),
                (index, state, worker) =>
                {
                    // Each segment reaches overlap bytes into the next one, so a header that starts
                    // just before a segment boundary is still seen whole.
                    int start = index * _segmentSize;
                    int length = (int)Math.Min((long)_segmentSize + _overlap, data.Length - start);
                    worker.Hits.AddRange(worker.Carver.Scan(data, start, length, baseOffset));
                    return worker;
                },
                worker =>
                {
                    worker.Carver.Dispose();
                    lock (all)
                    {
                        all.AddRange(worker.Hits);
                    }
                });

            all.Sort((a, b) => a.Offset != b.Offset ? a.Offset.CompareTo(b.Offset) : a.SigId.CompareTo(b.SigId));

            // A header inside an overlap is found by both segments; keep it once.
            var unique = new List<CarveHit>(all.Count);
            foreach (CarveHit hit in all)
            {
                if (unique.Count == 0 || unique[unique.Count - 1].Offset != hit.Offset || unique[unique.Count - 1].SigId != hit.SigId)
                {
                    unique.Add(hit);
                }
            }

            return unique;
        }

        private sealed class Worker
        {
            public Worker(ICarver carver)
            {
                Carver = carver;
            }

            public ICarver Carver { get; }
            public List<CarveHit> Hits { get; } = new List<CarveHit>();
        }
    }
}
