/*
 * Persists two user choices, language and theme, as JSON in a settings file under the local
 * application data folder. Each getter rereads the file. Each setter reads the file, changes one
 * property and rewrites the whole file under one lock, so the other value is kept. Read or write
 * failures are swallowed, which gives empty settings or an unsaved choice.
 */
using System;
using System.IO;
using System.Text.Json;

namespace WinRecovery.Resources
{
    /// <summary>
    /// Kullanıcının seçtiği dil ve temayı kullanıcının uygulama verisi klasöründeki tek bir küçük
    /// ayar dosyasında (settings.json) saklar.
    /// </summary>
    public static class AppConfigStore
    {
        /// <summary>
        /// System.Text.Json uses these property names as the JSON keys, so renaming them makes
        /// files saved earlier load as unset.
        /// </summary>
        private sealed class Ayarlar
        {
            public string Dil { get; set; }
            public string Tema { get; set; }
        }

        private static readonly object SyncRoot = new object();

        private static string AyarDosyasi
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinRecovery", "settings.json"); }
        }

        public static string GetDil()
        {
            return Oku().Dil;
        }

        public static void SetDil(string code)
        {
            Guncelle(a => a.Dil = code);
        }

        public static string GetTema()
        {
            return Oku().Tema;
        }

        public static void SetTema(string key)
        {
            Guncelle(a => a.Tema = key);
        }

        /// <summary>App.IsPortable ile aynı denetim: yürütülebilir dosyanın yanında portable.mode işaret dosyası.</summary>
        public static bool IsPortableMode()
        {
            return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.mode"));
        }

        private static Ayarlar Oku()
        {
            // Guncelle calls this while it already holds SyncRoot, and lock is reentrant on the
            // same thread, so this call does not block.
            lock (SyncRoot)
            {
                try
                {
                    if (File.Exists(AyarDosyasi))
                    {
                        // A file that contains only null deserializes to null and is replaced by
                        // empty settings.
                        return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(AyarDosyasi)) ?? new Ayarlar();
                    }
                }
                catch
                {
                    // Bozuk ayar dosyası varsayılanlarla açılır.
                }

                return new Ayarlar();
            }
        }

        private static void Guncelle(Action<Ayarlar> degistir)
        {
            lock (SyncRoot)
            {
                try
                {
                    Ayarlar ayarlar = Oku();
                    degistir(ayarlar);
                    // Creates the WinRecovery folder on the first save and does nothing when the
                    // folder already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(AyarDosyasi));
                    File.WriteAllText(AyarDosyasi, JsonSerializer.Serialize(ayarlar));
                }
                catch
                {
                    // Ayar yazılamazsa seçim yalnızca bu oturumda geçerli kalır.
                }
            }
        }
    }
}
