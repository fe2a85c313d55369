using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WinRecovery.Carving
{
    /// <summary>
    /// İsteğe bağlı yerel carving kütüphanesine (wrcarve) bağlanan carver. Kütüphane bu kaynak setinde
    /// yoktur; bulunmadığında TryCreate false döner ve tarama ManagedCarver kullanır.
    /// </summary>
    public sealed class NativeCarver : ICarver
    {
        private const string LibraryName = "wrcarve";
        private const string ScanExport = "wrcarve_scan";

        /// <summary>
        /// int wrcarve_scan(const uint8_t* data, int32_t start, int32_t length, int64_t baseOffset,
        /// uint16_t* sigIds, int64_t* offsets, int32_t capacity): fills at most capacity hits and
        /// returns how many it found in all, or a negative value on failure.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ScanFunction(byte[] data, int start, int length, long baseOffset,
            [Out] ushort[] sigIds, [Out] long[] offsets, int capacity);

        // The library is probed once per process; the pipeline asks for a carver per worker and run.
        private static readonly Lazy<ScanFunction> Binding = new Lazy<ScanFunction>(Bind);

        private readonly ScanFunction _scan;

        private NativeCarver(ScanFunction scan)
        {
            _scan = scan;
        }

        public static bool TryCreate(out NativeCarver carver)
        {
            ScanFunction scan = Binding.Value;
            carver = scan != null ? new NativeCarver(scan) : null;
            return carver != null;
        }

        /// <summary>Bloğun tamamı sıfır mı (boş alan, carving'e gönderilmeden atlanabilir).</summary>
        public static bool IsZeroBlock(byte[] data)
        {
            return data.AsSpan().IndexOfAnyExcept((byte)0) < 0;
        }

        public IReadOnlyList<CarveHit> Scan(byte[] data, int start, int length, long baseOffset)
        {
            int capacity = 256;
            while (true)
            {
                var sigIds = new ushort[capacity];
                var offsets = new long[capacity];
                int found = _scan(data, start, length, baseOffset, sigIds, offsets, capacity);
                if (found < 0) throw new InvalidOperationException("yerel carving kütüphanesi hata döndürdü");
                if (found > capacity)
                {
                    // More hits than room: call again with room for all of them.
                    capacity = found;
                    continue;
                }

                var hits = new List<CarveHit>(found);
                for (int i = 0; i < found; i++)
                {
                    hits.Add(new CarveHit(sigIds[i], offsets[i]));
                }

                return hits;
            }
        }

        public void Dispose()
        {
            // The library stays loaded for the process; a carver holds nothing of its own.
        }

        private static ScanFunction Bind()
        {
            if (!NativeLibrary.TryLoad(LibraryName, typeof(NativeCarver).Assembly, null, out IntPtr library))
            {
                return null;
            }

            if (!NativeLibrary.TryGetExport(library, ScanExport, out IntPtr export))
            {
                NativeLibrary.Free(library);
                return null;
            }

            return Marshal.GetDelegateForFunctionPointer<ScanFunction>(export);
        }
    }
}
