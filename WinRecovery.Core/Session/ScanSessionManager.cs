using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace WinRecovery.Core.Session
{
    /// <summary>Tarama oturumlarını JSON biçimli .wrscan dosyasına yazar ve geri okur.</summary>
    public static class ScanSessionManager
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UsePrivateSetters } }
        };

        public static void SaveSession(string path, ScanSession session)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(session, Options));
        }

        /// <summary>Boş veya geçersiz JSON içeren dosya için null döner; okuma (G/Ç) hataları fırlatılır.</summary>
        public static ScanSession LoadSession(string path)
        {
            string json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonSerializer.Deserialize<ScanSession>(json, Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// FileTimes and DataExtent keep their values behind private setters, which the serializer
        /// skips by default; without this, loaded dates and extents would come back empty.
        /// </summary>
        private static void UsePrivateSetters(JsonTypeInfo typeInfo)
        {
            foreach (JsonPropertyInfo property in typeInfo.Properties)
            {
                MethodInfo setter = (property.AttributeProvider as PropertyInfo)?.GetSetMethod(true);
                if (property.Set == null && setter != null)
                {
                    property.Set = (target, value) => setter.Invoke(target, new[] { value });
                }
            }
        }
    }
}
