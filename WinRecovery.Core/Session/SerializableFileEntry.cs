/*
 * Flat, settable copy of a scan entry for saving in a session file, filled by FromEntry from any
 * IFileEntry, including the data location needed to preview and recover the entry after loading.
 */
using System.Collections.Generic;

namespace WinRecovery.Core.Session
{
    /// <summary>
    /// Oturum dosyasına yazılan kayıt. Veri konumu (extent, resident veri, ham ofset) da saklanır,
    /// böylece yüklenen kayıt önizlenir ve kurtarılır.
    /// </summary>
    public sealed class SerializableFileEntry : IExtendedFileEntry
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public FileSystemEntryKind Kind { get; set; }
        public long Size { get; set; }
        public bool Deleted { get; set; }
        public RecoveryPriority Recovery { get; set; }
        public long ClusterStart { get; set; }
        public long Meta { get; set; }
        public FileTimes Dates { get; set; }
        public IReadOnlyList<DataExtent> Extents { get; set; }
        public byte[] ResidentData { get; set; }
        public long? RawByteOffset { get; set; }

        /// <summary>Her üyeyi kopyalar; IExtendedFileEntry olmayan kaydın veri konumu alanları boş kalır.</summary>
        public static SerializableFileEntry FromEntry(IFileEntry entry)
        {
            var copy = new SerializableFileEntry
            {
                Name = entry.Name,
                Path = entry.Path,
                Kind = entry.Kind,
                Size = entry.Size,
                Deleted = entry.Deleted,
                Recovery = entry.Recovery,
                ClusterStart = entry.ClusterStart,
                Meta = entry.Meta,
                Dates = entry.Dates
            };

            // The as-cast gives null for a plain IFileEntry, so Extents, ResidentData and
            // RawByteOffset stay null.
            var ext = entry as IExtendedFileEntry;
            if (ext != null)
            {
                // Copying into a new list decouples the saved entry from the source's collection.
                // A null list stays null instead of reaching the List constructor. ResidentData,
                // being an array, still refers to the same bytes.
                copy.Extents = ext.Extents == null ? null : new List<DataExtent>(ext.Extents);
                copy.ResidentData = ext.ResidentData;
                copy.RawByteOffset = ext.RawByteOffset;
            }
            return copy;
        }
    }
}
