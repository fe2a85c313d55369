/*
 * Displays an exception in a dialog with its type, module, message, device details and a copyable
 * text report, and sends it to telemetry. ShowError is the entry point: it moves onto the UI
 * thread, picks an owner and shows the window modally. When autoSend is set, the report is sent
 * once the window loads; _isSent stops repeat sends, and the retry button runs the same send again
 * after a failure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PELRALIX.Client.Sdk.Telemetry;
using PELRALIX.Client.Sdk.Hardware;

namespace WinRecovery
{
    public partial class ErrorReportWindow : Window
    {
        private readonly Exception _exception;
        private readonly string _modulAdi;
        /// <summary>
        /// Set only after a successful send; once true, GonderTelemetriAsync returns at once.
        /// </summary>
        private bool _isSent;

        public ErrorReportWindow(Exception exception, string modulAdi = "WinRecovery_UI", string? baslik = null, bool autoSend = true)
        {
            InitializeComponent();

            // A null exception is replaced by a placeholder so the fields below always have
            // something to show.
            _exception = exception ?? new Exception("Bilinmeyen uygulama hatası.");
            _modulAdi = string.IsNullOrWhiteSpace(modulAdi) ? "WinRecovery_UI" : modulAdi;

            if (!string.IsNullOrWhiteSpace(baslik))
            {
                TxtBaslik.Text = baslik;
            }

            // FullName can be null, in which case the short type Name is shown.
            TxtHataTuru.Text = _exception.GetType().FullName ?? _exception.GetType().Name;
            TxtModulAdi.Text = "Modül: " + _modulAdi;
            TxtHataMesaji.Text = _exception.Message;
            
            string hwid = "-";
            // If the hardware ID cannot be read, the report shows "-" instead.
            try { hwid = PelralixHwidProvider.GetHwid(); } catch { }
            TxtCihazBilgisi.Text = "HWID: " + hwid + " | Uygulama: WINRECOVERY v" + App.MevcutSurum;

            // Only the first inner exception is included; any deeper inner exceptions are left out
            // of the report.
            string inner = _exception.InnerException != null
                ? "\r\n\r\n--- InnerException ---\r\n" + _exception.InnerException.GetType().FullName + ": " + _exception.InnerException.Message + "\r\n" + _exception.InnerException.StackTrace
                : string.Empty;

            // The timestamp is the UTC time this window was built, not the time the exception was
            // thrown.
            TxtDetaylar.Text =
                "Uygulama : WINRECOVERY v" + App.MevcutSurum + "\r\n" +
                "Modül    : " + _modulAdi + "\r\n" +
                "Zaman    : " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC\r\n" +
                "Tür      : " + TxtHataTuru.Text + "\r\n" +
                "Mesaj    : " + _exception.Message + "\r\n\r\n" +
                "--- Yığın İzi (StackTrace) ---\r\n" +
                (_exception.StackTrace ?? "(Yığın izi bulunmuyor)") + inner;

            // The send waits for Loaded so the status text and retry button are on screen while
            // the request runs.
            Loaded += async (_, _) =>
            {
                if (autoSend)
                {
                    await GonderTelemetriAsync();
                }
            };
        }

        public static void ShowError(Window? owner, Exception ex, string modulAdi = "WinRecovery_UI", string? baslik = null)
        {
            // A null exception shows nothing.
            if (ex == null) return;

            // Called from a non-UI thread, it re-enters itself through Dispatcher.Invoke, so the
            // caller waits until the dialog is closed.
            if (Application.Current != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ShowError(owner, ex, modulAdi, baslik);
                });
                return;
            }

            var win = new ErrorReportWindow(ex, modulAdi, baslik, true);
            if (owner != null && owner.IsLoaded)
            {
                win.Owner = owner;
            }
            else if (Application.Current != null && Application.Current.MainWindow != null && Application.Current.MainWindow.IsLoaded && Application.Current.MainWindow != win)
            {
                win.Owner = Application.Current.MainWindow;
            }

            win.ShowDialog();
        }

        private async Task GonderTelemetriAsync()
        {
            if (_isSent) return;

            // The retry button is disabled during the send and re-enabled only on failure, so a
            // delivered report cannot be sent again.
            BtnTekrarGonder.IsEnabled = false;
            TxtTelemetriDurum.Text = "🔄 PELRALIX Otomasyonuna İletiliyor...";

            try
            {
                await PelralixTelemetryClient.HataBildirAsync(_exception, _modulAdi);
                _isSent = true;
                TxtTelemetriDurum.Text = "✓ PELRALIX Otomasyonuna Gönderildi";
                TxtTelemetriDurum.Foreground = new SolidColorBrush(Color.FromRgb(110, 231, 183));
                BtnTekrarGonder.Content = "✓ Rapor İletildi";
            }
            catch
            {
                TxtTelemetriDurum.Text = "⚠️ Çevrimdışı (Sunucuya Ulaşılamadı)";
                TxtTelemetriDurum.Foreground = new SolidColorBrush(Color.FromRgb(252, 165, 165));
                BtnTekrarGonder.IsEnabled = true;
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging starts only while the left button is still down.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void BtnKopyala_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is ignored and the button label stays unchanged.
                Clipboard.SetText(TxtDetaylar.Text);
                BtnKopyala.Content = "✓ Panoya Kopyalandı";
            }
            catch { }
        }

        private async void BtnTekrarGonder_Click(object sender, RoutedEventArgs e)
        {
            await GonderTelemetriAsync();
        }

        private void BtnKapat_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
