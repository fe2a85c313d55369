using System;
using System.Collections.Generic;

namespace WinRecovery.Core
{
    public enum FileSystemEntryKind
    {
        Unknown,
        File,
        Directory
    }

    /// <summary>Kurtarılabilirlik derecesi; adları sonuç tablosunda olduğu gibi görünür.</summary>
    public enum RecoveryPriority
    {
        High,
        Medium,
        Low,
        Likely,
        Maybe,
        Impossible
    }

    public enum DeviceKind
    {
        PhysicalDrive,
        Volume
    }

    /// <summary>Salt okunur blok aygıtı (disk, bölüm veya ham imaj). Okumalar sektör hizalıdır.</summary>
    public interface IBlockDevice : IDisposable
    {
        string DisplayName { get; }
        long SectorSize { get; }
        long TotalBytes { get; }
        bool IsReadOnly { get; }
        int Read(long blockOffset, byte[] buffer, int count);
    }

    /// <summary>Bir dosya sisteminin listelediği dosya veya dizin kaydı.</summary>
    public interface IFileEntry
    {
        string Name { get; }
        string Path { get; }
        FileSystemEntryKind Kind { get; }
        long Size { get; }
        bool Deleted { get; }
        RecoveryPriority Recovery { get; }
        long ClusterStart { get; }
        long Meta { get; }
        FileTimes Dates { get; }
    }

    /// <summary>Verinin yerini (extent listesi, resident veri veya ham bayt ofseti) da taşıyan kayıt.</summary>
    public interface IExtendedFileEntry : IFileEntry
    {
        IReadOnlyList<DataExtent> Extents { get; }
        byte[] ResidentData { get; }
        long? RawByteOffset { get; }
    }

    public interface IFileSystem : IDisposable
    {
        string Name { get; }
        IFileEntry Root { get; }
        IEnumerable<IFileEntry> Enumerate(IFileEntry directory);
        IEnumerable<IFileEntry> EnumerateDeleted();
    }
}
