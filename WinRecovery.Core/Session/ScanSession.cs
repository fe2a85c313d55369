using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace WinRecovery.Core.Session
{
    /// <summary>Kaydedilen bir taramanın (.wrscan) içeriği: kaynak aygıt, dosya sistemi ve bulunan kayıtlar.</summary>
    public sealed class ScanSession
    {
        public string DeviceDisplayName { get; set; }
        public long DeviceTotalBytes { get; set; }
        public string FileSystemName { get; set; }
        /// <summary>Yeni oturumda oluşturulma anı; yüklenen oturumda dosyadaki değer.</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonIgnore]
        public string CreatedAtString => CreatedAt.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

        /// <summary>Hiçbir zaman null değildir; yüklenirken dosyadaki kayıtlar bu listeye eklenir.</summary>
        [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
        public List<SerializableFileEntry> Entries { get; } = new List<SerializableFileEntry>();
    }
}
