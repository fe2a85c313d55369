/*
 * Keeps UI strings for Turkish, English and German in static tables and tracks one current
 * language on a shared instance. Initialize loads the saved code from AppConfigStore, Apply
 * chooses the table, and GetString looks keys up in that table. Apply does not save the choice
 * itself.
 */
using System;
using System.Collections.Generic;

namespace WinRecovery.Resources
{
    /// <summary>Arayüz metinlerinin Türkçe, İngilizce ve Almanca karşılıkları.</summary>
    public class LanguageService
    {
        private const string VarsayilanDil = "tr";

        /// <summary>
        /// Language codes match without regard to case here, but the inner tables use the default
        /// case-sensitive comparer, so string keys must match exactly.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tablolar = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["tr"] = new Dictionary<string, string>
            {
                ["File.Menu"] = "Dosya",
                ["Help.Menu"] = "Yardım",
                ["Language.Label"] = "Dil:",
                ["Scan.Start"] = "Tara",
                ["Scan.ToolTip"] = "Seçili sürücüde veya imajda silinmiş dosyaları tarar",
                ["Recover.Start"] = "Kurtar",
                ["Recover.ToolTip"] = "Seçili dosyaları hedef klasöre kurtarır",
                ["Status.Text"] = "Hazır. Bir sürücü veya disk imajı seçip taramayı başlatın."
            },
            ["en"] = new Dictionary<string, string>
            {
                ["File.Menu"] = "File",
                ["Help.Menu"] = "Help",
                ["Language.Label"] = "Language:",
                ["Scan.Start"] = "Scan",
                ["Scan.ToolTip"] = "Scans the selected drive or image for deleted files",
                ["Recover.Start"] = "Recover",
                ["Recover.ToolTip"] = "Recovers the selected files to a target folder",
                ["Status.Text"] = "Ready. Select a drive or disk image and start the scan."
            },
            ["de"] = new Dictionary<string, string>
            {
                ["File.Menu"] = "Datei",
                ["Help.Menu"] = "Hilfe",
                ["Language.Label"] = "Sprache:",
                ["Scan.Start"] = "Scannen",
                ["Scan.ToolTip"] = "Durchsucht das gewählte Laufwerk oder Abbild nach gelöschten Dateien",
                ["Recover.Start"] = "Wiederherstellen",
                ["Recover.ToolTip"] = "Stellt die gewählten Dateien in einem Zielordner wieder her",
                ["Status.Text"] = "Bereit. Wählen Sie ein Laufwerk oder Abbild und starten Sie den Scan."
            }
        };

        public static LanguageService Instance { get; } = new LanguageService();

        /// <summary>
        /// Holds only a lower-case table key or the default, so the lookup in GetString always
        /// finds a table.
        /// </summary>
        public string CurrentLanguage { get; private set; } = VarsayilanDil;

        /// <summary>AppConfigStore.SetDil ile kaydedilen dili geri yükler.</summary>
        public void Initialize()
        {
            // When no setting is saved, GetDil returns null and Apply falls back to Turkish.
            Apply(AppConfigStore.GetDil());
        }

        /// <summary>Bilinmeyen veya boş dil kodu varsayılan dile (Türkçe) düşer.</summary>
        public void Apply(string code)
        {
            // ContainsKey ignores case, so DE is accepted and stored as de, while an unknown code
            // such as fr gives tr.
            CurrentLanguage = code != null && Tablolar.ContainsKey(code) ? code.ToLowerInvariant() : VarsayilanDil;
        }

        /// <summary>Tabloda olmayan anahtar, anahtarın kendisi olarak döner.</summary>
        public string GetString(string key)
        {
            // A null key returns null, and a missing key such as Scan.Stop comes back unchanged as
            // Scan.Stop.
            return key != null && Tablolar[CurrentLanguage].TryGetValue(key, out string text) ? text : key;
        }
    }
}
