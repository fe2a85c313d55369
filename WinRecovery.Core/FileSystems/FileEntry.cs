/*
 * Mutable record that file system readers fill and hand out through IFileEntry; its constructor
 * sets defaults, so unset fields read as unknown, size -1 and no cluster or key.
 */
using System.Collections.Generic;
using WinRecovery.Core;

namespace WinRecovery.FileSystems
{
    /// <summary>
    /// Dosya sistemi modülleri tarafından üretilen <see cref="IFileEntry"/> sürümü.
    /// </summary>
    public sealed class FileEntry : IExtendedFileEntry
    {
        public FileEntry()
        {
            Name = string.Empty;
            Path = string.Empty;
            Kind = FileSystemEntryKind.Unknown;
            Size = -1;
            Deleted = false;
            // Medium is the default priority until a reader sets one.
            Recovery = RecoveryPriority.Medium;
            ClusterStart = -1;
            // The FAT reader stores its lookup key here: the directory key for directories, the
            // record index for files.
            Meta = -1;
            Dates = new FileTimes(null, null, null);
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public FileSystemEntryKind Kind { get; set; }
        public long Size { get; set; }
        public bool Deleted { get; set; }
        public RecoveryPriority Recovery { get; set; }
        public long ClusterStart { get; set; }
        public long Meta { get; set; }
        public FileTimes Dates { get; set; }
        /// <summary>
        /// Stays null unless the producer sets it; the FAT reader sets it only for files with
        /// positive size and a valid first cluster.
        /// </summary>
        public IReadOnlyList<DataExtent> Extents { get; set; }
        public byte[] ResidentData { get; set; }
        public long? RawByteOffset { get; set; }
    }
}
