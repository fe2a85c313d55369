/*
 * Shows the app version, this device's hardware ID and the current licence state, and lets the
 * user activate a licence key. On load the version badge and hardware ID are filled, then
 * GuncelleLisansGorunumu renders the shared App.CurrentLicense into the status text. The activate
 * handler replaces App.CurrentLicense with the server's answer, re-renders it and raises
 * LicenseUpdated so listeners can refresh. In portable mode the key entry panel is hidden and
 * activation returns at once.
 */
using System;
using System.Windows;
using System.Windows.Media;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Models;

namespace WinRecovery
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Raised after each activation attempt that gets a server answer, valid or not, once
        /// App.CurrentLicense has been replaced; it is not raised when the request throws.
        /// </summary>
        public event Action LicenseUpdated;

        public AboutWindow()
        {
            InitializeComponent();
            // Filling is deferred to Loaded so the named controls exist; the handler runs again on
            // any later Loaded event of this window.
            Loaded += (_, _) => Yukle();
        }

        private void Yukle()
        {
            TxtSurumRozet.Text = "V " + App.MevcutSurum;

            // If reading the hardware ID throws, GuncelleLisansGorunumu is skipped and the status
            // text shows the error instead.
            try
            {
                TxtHwid.Text = PelralixHwidProvider.GetHwid();
                GuncelleLisansGorunumu();
            }
            catch (Exception ex)
            {
                TxtLisansDurumu.Text = "Cihaz kimliği okunamadı: " + ex.Message;
            }
        }

        private void GuncelleLisansGorunumu()
        {
            // Portable modda lisans girişi tamamen kapalı
            if (App.IsPortable)
            {
                PnlLisansGiris.Visibility = Visibility.Collapsed;
                TxtLisansDurumu.Text = "ℹ️ Portable (Taşınabilir) Sürüm • Lisanssız ve ücretsiz olarak kullanıma sunulmuştur.";
                TxtLisansDurumu.Foreground = Brushes.SteelBlue;
                return;
            }

            PnlLisansGiris.Visibility = Visibility.Visible;
            // Branches are tested in order, so a valid result wins whatever its Status; a null
            // licence, or a limit or expiry status with a blank Message, falls through to the
            // free-version text.
            if (App.CurrentLicense != null && App.CurrentLicense.IsValid)
            {
                // A null update-rights end date is shown as unlimited; otherwise it is formatted
                // as day.month.year.
                string bitis = App.CurrentLicense.GuncellemeHakkiBitis.HasValue 
                    ? App.CurrentLicense.GuncellemeHakkiBitis.Value.ToString("dd.MM.yyyy") 
                    : "Süresiz";

                TxtLisansDurumu.Text = "✓ " + App.CurrentLicense.LisansTuru + " Lisans Aktif (Bitiş: " + bitis + ")";
                TxtLisansDurumu.Foreground = Brushes.Green;
            }
            else if (App.CurrentLicense != null && App.CurrentLicense.Status == PelralixLicenseStatus.Iptal)
            {
                // Message may be null here, in which case the fallback text is shown in the
                // brackets.
                TxtLisansDurumu.Text = "⛔ Lisans veya cihaz yetkisi iptal edilmiştir (" + (App.CurrentLicense.Message ?? "Ücretsiz mod") + ").";
                TxtLisansDurumu.Foreground = Brushes.Crimson;
            }
            else if (App.CurrentLicense != null && (App.CurrentLicense.Status == PelralixLicenseStatus.CihazLimitiDolu || App.CurrentLicense.Status == PelralixLicenseStatus.GuncellemeHakkiBitti || App.CurrentLicense.Status == PelralixLicenseStatus.LisansBitti)
                && !string.IsNullOrWhiteSpace(App.CurrentLicense.Message))
            {
                TxtLisansDurumu.Text = "⚠️ " + App.CurrentLicense.Message;
                TxtLisansDurumu.Foreground = Brushes.OrangeRed;
            }
            else
            {
                TxtLisansDurumu.Text = "ℹ️ Ücretsiz Sürüm • Ürünümüz ücretsiz olarak kullanıma sunulmuştur.";
                TxtLisansDurumu.Foreground = Brushes.DarkOrange;
            }
        }

        private void BtnHwidKopyala_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The hardware ID is read again from the provider rather than taken from TxtHwid.
                System.Windows.Clipboard.SetText(PelralixHwidProvider.GetHwid());
                TxtLisansDurumu.Text = "✓ Cihaz donanım kimliğiniz (HWID) panoya kopyalandı.";
            }
            catch (Exception ex)
            {
                TxtLisansDurumu.Text = "Kopyalama başarısız: " + ex.Message;
            }
        }

        private async void BtnLisansEtkinlestir_Click(object sender, RoutedEventArgs e)
        {
            // Portable modda lisans etkinleştirme tamamen kapalı
            if (App.IsPortable) return;

            // Null text is treated as empty, so a missing or blank key is rejected below before
            // any request.
            string anahtar = TxtLisansAnahtari.Text != null ? TxtLisansAnahtari.Text.Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(anahtar))
            {
                TxtLisansDurumu.Text = "⚠️ Lütfen geçerli bir lisans anahtarı giriniz.";
                TxtLisansDurumu.Foreground = Brushes.OrangeRed;
                return;
            }

            // Disabled for the whole request so it cannot be started twice; the finally block
            // re-enables it on every path from here on.
            BtnEtkinlestir.IsEnabled = false;
            TxtLisansDurumu.Text = "Lisans PELRALIX otomasyon sunucusunda doğrulanıyor...";

            try
            {
                var client = new PelralixLicenseClient();
                PelralixLicenseCheckResult sonuc = await client.DogrulaAsync(App.UygulamaKodu, App.MevcutSurum, anahtar);

                // The result is stored even when invalid, so the status text can show the server's
                // reason, such as a revoked or device-limit status.
                App.CurrentLicense = sonuc;
                GuncelleLisansGorunumu();
                if (LicenseUpdated != null) LicenseUpdated();

                if (sonuc.IsValid)
                {
                    // The key box is cleared only on success, so a rejected key stays in place for
                    // correction.
                    TxtLisansAnahtari.Clear();
                }
            }
            catch (Exception ex)
            {
                // On a network or server exception App.CurrentLicense keeps its previous value.
                TxtLisansDurumu.Text = "Sunucuya bağlanırken hata oluştu: " + ex.Message;
                TxtLisansDurumu.Foreground = Brushes.Red;
            }
            finally
            {
                BtnEtkinlestir.IsEnabled = true;
            }
        }

        private void BtnKapat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
