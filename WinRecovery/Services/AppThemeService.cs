/*
 * Holds two themes and applies one by writing brushes into the application resources under the
 * system colour keys, then setting each open window's background and foreground directly. Find
 * resolves keys case-insensitively and falls back to the first theme, so load, save and apply turn
 * null or unknown keys into "Light". CurrentTheme records the last applied key even when no
 * Application exists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WinRecovery.Resources;

namespace WinRecovery.Services
{
    /// <summary>
    /// Açık ve koyu tema. Tema, uygulama kaynaklarındaki sistem renk anahtarlarını değiştirir; açık
    /// pencereler ve sonradan açılanlar bu anahtarları dinamik kaynak olarak kullanır.
    /// </summary>
    public static class AppThemeService
    {
        public sealed class ThemeItem
        {
            public ThemeItem(string key, string label, Color background, Color control, Color foreground)
            {
                Key = key;
                Label = label;
                Background = background;
                Control = control;
                Foreground = foreground;
            }

            public string Key { get; }
            public string Label { get; }
            internal Color Background { get; }
            internal Color Control { get; }
            internal Color Foreground { get; }
        }

        /// <summary>
        /// Order matters: List[0] is both the starting CurrentTheme and the fallback in Find.
        /// </summary>
        public static ThemeItem[] List { get; } =
        {
            new ThemeItem("Light", "Açık", Colors.White, Color.FromRgb(0xF0, 0xF0, 0xF0), Colors.Black),
            new ThemeItem("Dark", "Koyu", Color.FromRgb(0x1E, 0x1E, 0x1E), Color.FromRgb(0x2D, 0x2D, 0x30), Color.FromRgb(0xF1, 0xF1, 0xF1))
        };

        public static string CurrentTheme { get; private set; } = List[0].Key;

        /// <summary>Kaydedilmiş temayı döndürür; kayıt yoksa veya bilinmiyorsa varsayılan tema.</summary>
        public static string LoadSavedTheme()
        {
            return Find(AppConfigStore.GetTema()).Key;
        }

        public static void SaveTheme(string key)
        {
            // The normalised key is stored, so "dark" is saved as "Dark" and an unknown key as
            // "Light".
            AppConfigStore.SetTema(Find(key).Key);
        }

        public static void Apply(string key)
        {
            ThemeItem theme = Find(key);
            CurrentTheme = theme.Key;

            Application app = Application.Current;
            // Without a running WPF application, for example in tests, only CurrentTheme changes.
            if (app == null) return;

            // One brush per colour is shared by every resource key and window. The menu keys reuse
            // the control brush and the menu text key reuses the foreground brush.
            var background = new SolidColorBrush(theme.Background);
            var control = new SolidColorBrush(theme.Control);
            var foreground = new SolidColorBrush(theme.Foreground);
            app.Resources[SystemColors.WindowBrushKey] = background;
            app.Resources[SystemColors.ControlBrushKey] = control;
            app.Resources[SystemColors.MenuBarBrushKey] = control;
            app.Resources[SystemColors.MenuBrushKey] = control;
            app.Resources[SystemColors.WindowTextBrushKey] = foreground;
            app.Resources[SystemColors.ControlTextBrushKey] = foreground;
            app.Resources[SystemColors.MenuTextBrushKey] = foreground;

            // Open windows also get the brushes set directly, besides the resource keys.
            foreach (Window window in app.Windows)
            {
                window.Background = background;
                window.Foreground = foreground;
            }
        }

        private static ThemeItem Find(string key)
        {
            // string.Equals with a null key is false, so null reaches the fallback. "DARK" matches
            // "Dark".
            return List.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) ?? List[0];
        }
    }
}
