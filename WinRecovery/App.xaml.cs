/*
 * Starts the application either as a normal windowed session or in one of two silent command-line
 * modes that do background work and then exit. Normal startup runs, in order, the identity check,
 * language and theme setup, engine activation, telemetry start, a deferred status, licence,
 * sponsor and update sequence, and finally the unhandled-exception handler. CurrentLicense,
 * StartupActivationTask, MevcutSurum and IsPortable are static so other windows can read them;
 * CurrentLicense starts as a non-valid free result so it has a value before any server answer.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Threading;
using WinRecovery.Resources;
using WinRecovery.Security;
using WinRecovery.Services;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Telemetry;
using PELRALIX.Client.Sdk.UI;
using PELRALIX.Client.Sdk.Security;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Sponsor;
using PELRALIX.Client.Sdk.Status;
using PELRALIX.Client.Sdk.Update;
using PELRALIX.Client.Sdk.Hardware;

namespace WinRecovery
{
    public partial class App : Application
    {
        public const string UygulamaKodu = "WINRECOVERY";
        /// <summary>
        /// Computed once at type initialisation by ResolveAssemblyVersion and passed to the
        /// licence, status, update and telemetry calls.
        /// </summary>
        public static readonly string MevcutSurum = ResolveAssemblyVersion();

        /// <summary>
        /// Alias of MevcutSurum; telemetry receives it as a separate argument.
        /// </summary>
        public static string MevcutSurumKodu => MevcutSurum;

        /// <summary>
        /// Shared licence state read by AboutWindow and replaced as a whole by the startup check
        /// and by activation rather than changed field by field.
        /// </summary>
        public static PelralixLicenseCheckResult CurrentLicense { get; set; } = new PelralixLicenseCheckResult 
        {
            IsValid = false,
            Status = PelralixLicenseStatus.Yok,
            LisansTuru = "Ucretsiz"
        };

        /// <summary>
        /// Starts as an already-completed false task so callers can await it before
        /// BaslatPelralixEntegrasyonu assigns the real activation task.
        /// </summary>
        public static System.Threading.Tasks.Task<bool> StartupActivationTask { get; private set; } = System.Threading.Tasks.Task.FromResult(false);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // 1. Zorunlu Kimlik ve Güvenlik Doğrulaması
            try
            {
                // Runs before everything else; on PelralixUnauthorizedHostException the app
                // reports the error code and shuts down without setting up language, theme or
                // telemetry. Other exception types are not caught here.
                PelralixAppIdentityGuard.DogrulaZorunlu(UygulamaKodu);
            }
            catch (PelralixUnauthorizedHostException ex)
            {
                MessageBox.Show(
                    "Uygulama kimlik sertifikasi dogrulanamadi: " + ex.Message + "\n\nHata Kodu: " + ex.ErrorCode,
                    "WinRecovery Pro - Guvenlik Hatasi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);

                Shutdown();
                return;
            }

            // 1.1 Sessiz sponsor senkronizasyon modu
            if (e.Args != null && e.Args.Any(a => string.Equals(a, "--sync-sponsor", StringComparison.OrdinalIgnoreCase)))
            {
                // OnExplicitShutdown keeps the process alive with no window open until the
                // background method calls Shutdown itself.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Not awaited: OnStartup returns at once and the task ends the app from its
                // finally block.
                _ = SyncSponsorSilentlyAndExitAsync();
                return;
            }

            // 1.2 Sessiz kaldırma bildirimi modu
            if (e.Args != null && e.Args.Any(a => string.Equals(a, "--notify-uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _ = NotifyUninstallSilentlyAndExitAsync();
                return;
            }

            // 2. Yerelleştirme (Çok Dilli Yetenek - Localization)
            LanguageService.Instance.Initialize();

            // 2.1 Tema – en son seçimi geri yükle.
            AppThemeService.Apply(AppThemeService.LoadSavedTheme());

            // 2.2 Motor aktivasyonu: önce çevrimdışı önbellek, olmazsa oturum al
            if (!EngineActivationManager.TryActivateFromOfflineCache(EngineActivationManager.GetCurrentHwid(), null))
            {
                try
                {
                    WinRecoveryEngineGuard.AcquireSession();
                }
                catch (WinRecoveryEngineSecurityException)
                {
                }
            }

            // 3. PELRALIX Telemetri Servisini Başlatma
            PelralixTelemetryClient.Baslat(UygulamaKodu, MevcutSurum, MevcutSurumKodu, "https://vendor.example", "WinRecovery Pro", "Masaüstü", "Masaüstü");

            // Kurulum bildirimi - arka planda, sessiz olarak
            System.Threading.Tasks.Task.Run(async () =>
            {
                try { await PelralixTelemetryClient.KurulumBildirAsync(); } catch { }
            });

            // 4. PELRALIX Otomasyon Entegrasyonu (Status / Lisans / Sponsor / Update)
            BaslatPelralixEntegrasyonu();

            // 5. Beklenmedik İstisna (Unhandled Exception) Yakalama Servisi
            DispatcherUnhandledException += (_, args) =>
            {
                args.Handled = true;
                ErrorReportWindow.ShowError(MainWindow, args.Exception, "WinRecovery_UI", "Beklenmeyen Uygulama Hatası");
            };
        }

        private async System.Threading.Tasks.Task SyncSponsorSilentlyAndExitAsync()
        {
            try
            {
                // Waits for a network for at most five pauses of 3000 ms, about 15 s in all, then
                // continues whether or not one appeared.
                for (var i = 0; i < 5 && !NetworkInterface.GetIsNetworkAvailable(); i++)
                    await System.Threading.Tasks.Task.Delay(3000);

                var proPlanActive = false;
                if (!IsPortable)
                {
                    var licClient = new PelralixLicenseClient();
                    var lic = await licClient.DogrulaAsync(UygulamaKodu, MevcutSurum);
                    // In portable mode no licence is queried, so proPlanActive stays false and the
                    // sponsor fetch below always runs.
                    proPlanActive = lic.IsPro;
                }

                if (!proPlanActive)
                {
                    var sponsorTask = new PelralixSponsorClient().GetirAktifSponsorAsync(UygulamaKodu, proLisansMi: false);
                    // Gives the sponsor fetch at most 12000 ms; its result is not used here, and
                    // WhenAny does not cancel a slower fetch, which keeps running while the method
                    // moves on.
                    await System.Threading.Tasks.Task.WhenAny(sponsorTask, System.Threading.Tasks.Task.Delay(12000));
                }

                // Runs after the sponsor step, whether or not that step finished in time.
                await EngineActivationManager.EnsureActivatedAsync();
            }
            catch
            {
                // Sessiz hata yutma (CLI modu için arka planda sessizce kapanır)
            }
            finally
            {
                // Reached on every path; Invoke makes Shutdown run on the UI thread whichever
                // thread enters the finally block.
                Dispatcher.Invoke(Shutdown);
            }
        }

        private async System.Threading.Tasks.Task NotifyUninstallSilentlyAndExitAsync()
        {
            try
            {
                // PELRALIX'ye "kaldırıyorum" sinyali gönder.
                if (!IsPortable && NetworkInterface.GetIsNetworkAvailable())
                {
                    // Sent only for an installed (non-portable) copy when a network is reported;
                    // otherwise the app just exits.
                    await PelralixLicenseClient.KaldirmaBildirAsync(UygulamaKodu, MevcutSurum, null, 3, null);
                }
            }
            catch { /* sessiz */ }
            finally
            {
                // The process always exits with code 0, whether or not the notice was sent.
                Dispatcher.Invoke(() => Shutdown(0));
            }
        }

        private void BaslatPelralixEntegrasyonu()
        {
            // Queued at ApplicationIdle so the main window can appear before any network call. The
            // lambda is async void, so exceptions after its first await are caught only by the
            // outer try below.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(async () =>
            {
                try
                {
                    // a) Sistem Bakımı / Kullanım Dışı Kapatma Kontrolü
                    var statusClient = new PelralixAppStatusClient();
                    var statusResult = await statusClient.KontrolEtAsync(UygulamaKodu, MevcutSurum, "Windows");
                    
                    // A shutdown order ends the app before licence, sponsor or update work starts.
                    // For the title, ZorunluGuncellemeMi wins; otherwise a Durum equal to
                    // surum_sonlandirildi, ignoring case, picks the retired-version title, and
                    // anything else gets the generic one.
                    if (statusResult.KapatilsinMi)
                    {
                        string baslik = statusResult.ZorunluGuncellemeMi ? "WinRecovery Pro — Zorunlu Güncelleme" : 
                                        (string.Equals(statusResult.Durum, "surum_sonlandirildi", StringComparison.OrdinalIgnoreCase) ? "WinRecovery Pro — Sürüm Kullanımdan Kaldırıldı" : "WinRecovery Pro — Kullanım Dışı");
                        string mesaj = !string.IsNullOrWhiteSpace(statusResult.Mesaj) ? statusResult.Mesaj : "Bu sürüm artık desteklenmemektedir.";
                        
                        // With a redirect URL the user may open it with the shell's default
                        // handler; a launch failure is ignored and the app shuts down either way.
                        if (!string.IsNullOrWhiteSpace(statusResult.YonlendirmeUrl))
                        {
                            var dialogRes = System.Windows.MessageBox.Show(
                                mesaj + "\n\nYeni sürüm / indirme sayfasını açmak ister misiniz?",
                                baslik,
                                MessageBoxButton.YesNo, MessageBoxImage.Warning);
                                
                            if (dialogRes == MessageBoxResult.Yes)
                            {
                                try { Process.Start(new ProcessStartInfo { FileName = statusResult.YonlendirmeUrl, UseShellExecute = true }); } catch { }
                            }
                        }
                        else
                        {
                            System.Windows.MessageBox.Show(mesaj, baslik, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        
                        Shutdown();
                        return;
                    }

                    // Non-blocking activation beklentisi (await edilmiyor!)
                    StartupActivationTask = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try { return await EngineActivationManager.EnsureActivatedAsync(); }
                        catch { return false; }
                    });

                    // b) Lisans Sorgusu veya Portable Plan Ataması
                    if (IsPortable)
                    {
                        // Portable mode does not query the server; it gets a fixed non-valid
                        // result whose type is Portable.
                        CurrentLicense = new PelralixLicenseCheckResult
                        {
                            IsValid = false,
                            Status = PelralixLicenseStatus.Yok,
                            LisansTuru = "Portable"
                        };
                        
                        // The badge is refreshed only when MainWindow is set and is of the app's
                        // MainWindow type.
                        if (this.MainWindow is MainWindow mainPortable)
                        {
                            mainPortable.UpdateHeaderLicenseBadge();
                        }
                    }
                    else
                    {
                        try
                        {
                            // On failure CurrentLicense keeps its prior value: the initial free
                            // result, or one set by an activation in the meantime.
                            CurrentLicense = await new PelralixLicenseClient().DogrulaAsync(UygulamaKodu, MevcutSurum);
                            
                            if (this.MainWindow is MainWindow main)
                            {
                                main.UpdateHeaderLicenseBadge();
                            }
                        }
                        catch { /* Çevrimdışı mod: mevcut lisans bilgisini kullanmaya devam et */ }
                    }

                    // c) Güncelleme kontrolü arka planda başlatılır, ardından PRO olmayan kullanıcılara sponsor ekranı
                    var updateCheckTask = System.Threading.Tasks.Task.Run(async () =>
                    {
                        try { return await new PelralixUpdateClient().GuncellemeKontrolEtAsync(UygulamaKodu, MevcutSurum); }
                        catch { return null; }
                    });

                    // A null licence counts as not Pro, so the sponsor step runs.
                    bool proActive = CurrentLicense != null && CurrentLicense.IsPro;
                    if (!proActive)
                    {
                        var sponsorAd = await new PelralixSponsorClient().GetirAktifSponsorAsync(UygulamaKodu);
                        // The splash is shown only for an active campaign that has at least one
                        // image source: a media URL, a local image path or base64 image data.
                        if (sponsorAd != null && sponsorAd.AktifKampanyaVarMi && 
                            (!string.IsNullOrWhiteSpace(sponsorAd.MedyaUrl) || !string.IsNullOrWhiteSpace(sponsorAd.YerelGorselYolu) || !string.IsNullOrWhiteSpace(sponsorAd.GorselBase64)))
                        {
                            var splash = new SponsorSplashWindow(sponsorAd);
                            if (this.MainWindow != null && this.MainWindow.IsLoaded) splash.Owner = this.MainWindow;
                            // ShowDialog holds this sequence, so the update prompt below can only
                            // appear after the splash closes.
                            splash.ShowDialog();
                        }
                    }

                    // d) Güncelleme İsteminin Gösterilmesi (Tüm kullanıcılar için, PRO dahil)
                    try
                    {
                        var updateResult = await updateCheckTask;
                        // A null result from a failed check and a result without an update both
                        // skip the prompt.
                        if (updateResult != null && updateResult.HasUpdate)
                        {
                            var updateWindow = new UpdatePromptWindow(updateResult);
                            if (this.MainWindow != null && this.MainWindow.IsLoaded) updateWindow.Owner = this.MainWindow;
                            updateWindow.ShowDialog();
                        }
                    }
                    catch { /* Güvenli hata yutma */ }
                }
                catch (Exception ex)
                {
                    // Any other failure in the sequence is reported to telemetry under the
                    // PelralixStartup module instead of reaching DispatcherUnhandledException.
                    PelralixTelemetryClient.HataBildirAsync(ex, "PelralixStartup");
                }
            }));
        }

        /// <summary>
        /// Prefers the informational version with build metadata after '+' removed, so "1.0.0+meta"
        /// becomes "1.0.0"; plus &gt; 0 leaves a string that starts with '+' untouched.
        /// </summary>
        private static string ResolveAssemblyVersion()
        {
            var asm = typeof(App).Assembly;
            var infoAttr = (System.Reflection.AssemblyInformationalVersionAttribute?)
                Attribute.GetCustomAttribute(asm, typeof(System.Reflection.AssemblyInformationalVersionAttribute));
            if (infoAttr != null && !string.IsNullOrWhiteSpace(infoAttr.InformationalVersion))
            {
                var info = infoAttr.InformationalVersion.Trim();
                var plus = info.IndexOf('+');
                if (plus > 0) info = info.Substring(0, plus);
                if (!string.IsNullOrWhiteSpace(info)) return info;
            }

            // Fallback when no usable informational version exists: a two-part assembly version
            // has Build -1, which Math.Max raises to 0, so version 1.0 gives "1.0.0".
            var v = asm.GetName().Version;
            if (v == null) return "1.0.0";
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }

        /// <summary>
        /// Checked on every access, so adding or removing portable.mode beside the executable
        /// changes behaviour without a restart.
        /// </summary>
        public static bool IsPortable => System.IO.File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.mode"));
    }
}
