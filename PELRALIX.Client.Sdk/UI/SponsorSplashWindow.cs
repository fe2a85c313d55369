using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Sponsor;

namespace PELRALIX.Client.Sdk.UI
{
    /// <summary>
    /// Sponsor kampanyasının yatay görselini gösteren açılış penceresi.
    /// Görsele tıklama sunucuya bildirilir ve pencere kapanır.
    /// </summary>
    public class SponsorSplashWindow : Window
    {
        private readonly PelralixSponsorData _data;

        public SponsorSplashWindow(PelralixSponsorData data)
        {
            _data = data;
            Title = "Sponsor";
            Width = 800;
            Height = 520;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;

            var kok = new DockPanel { Background = Brushes.Black };
            try
            {
                var alt = new DockPanel { Background = Brushes.White, LastChildFill = false };
                DockPanel.SetDock(alt, Dock.Bottom);
                alt.Children.Add(new TextBlock { Text = "Sponsorlu içerik", Margin = new Thickness(10), VerticalAlignment = VerticalAlignment.Center });
                var kapat = new Button { Content = "Kapat", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(10) };
                kapat.Click += (s, e) => Close();
                DockPanel.SetDock(kapat, Dock.Right);
                alt.Children.Add(kapat);
                kok.Children.Add(alt);

                FrameworkElement gorsel = OlusturGorsel(data);
                if (gorsel != null)
                {
                    gorsel.Cursor = Cursors.Hand;
                    gorsel.MouseLeftButtonUp += GorselTiklandi;
                    kok.Children.Add(gorsel);
                }
            }
            catch
            {
                // Görsel gösterilemese de pencere açılır ve kapatılabilir.
            }

            Content = kok;
        }

        /// <summary>Yerel görsel, yoksa base64 görsel, yoksa medya adresi kullanılır.</summary>
        private static FrameworkElement OlusturGorsel(PelralixSponsorData data)
        {
            if (data == null)
            {
                return null;
            }

            var bitmap = new BitmapImage();
            if (!string.IsNullOrWhiteSpace(data.YerelGorselYolu) && File.Exists(data.YerelGorselYolu))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(data.YerelGorselYolu, UriKind.Absolute);
                bitmap.EndInit();
            }
            else if (!string.IsNullOrWhiteSpace(data.GorselBase64))
            {
                string base64 = data.GorselBase64;
                int virgul = base64.IndexOf(',');
                if (virgul >= 0) { base64 = base64.Substring(virgul + 1); }
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(base64.Trim()));
                bitmap.EndInit();
            }
            else if (!string.IsNullOrWhiteSpace(data.MedyaUrl))
            {
                if (data.VideoMu)
                {
                    // Video diske indirilmez; adresinden oynatılır.
                    return new MediaElement { Source = new Uri(data.MedyaUrl, UriKind.Absolute), LoadedBehavior = MediaState.Play, Stretch = Stretch.Uniform };
                }

                bitmap.BeginInit();
                bitmap.UriSource = new Uri(data.MedyaUrl, UriKind.Absolute);
                bitmap.EndInit();
            }
            else
            {
                return null;
            }

            return new Image { Source = bitmap, Stretch = Stretch.Uniform };
        }

        private void GorselTiklandi(object sender, MouseButtonEventArgs e)
        {
            if (_data != null)
            {
                // Bildirim arka planda gider; hatalarını istemci kendisi yutar.
                _ = new PelralixSponsorClient().BildirTiklamaAsync(_data.KampanyaId);
            }

            Close();
        }
    }
}
