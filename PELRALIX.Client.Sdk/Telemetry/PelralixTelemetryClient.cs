using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Management;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
#if WINDOWS
using System.Windows;
#endif
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.Telemetry
{
    /// <summary>
    /// PELRALIX Telemetri İstemcisi.
    /// Tüm PELRALIX masaüstü yazılımları arasında ortak olarak kullanılan merkezi telemetri, kurulum bildirimi ve hata yakalayıcı istemcisidir.
    /// </summary>
    public static class PelralixTelemetryClient
    {
        private static string _uygulamaKodu = "UNKNOWN";
        private static string _uygulamaAdi;
        private static string _uygulamaTuru;
        private static string _cihazTuru;
        private static string _ozelIsletimSistemi;
        private static string _mevcutSurum = "1.0.0.0";
        private static string _surumKodu;
        private static string _baseUrl = "https://api.vendor.example";

        /// <summary>
        /// One shared client serves every error report and install notice. The 10-second timeout
        /// limits each send.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static bool _isInitialized = false;

        /// <summary>
        /// Telemetri istemcisini başlatır ve evrensel hata yakalayıcılarını bağlar.
        /// </summary>
        public static void Baslat(string uygulamaKodu, string mevcutSurum, string surumKodu = null, string baseUrl = "https://api.vendor.example",
            string uygulamaAdi = null, string uygulamaTuru = null, string cihazTuru = null, string isletimSistemi = null)
        {
            // Only the first call takes effect. Later calls keep the first settings and do not
            // attach the handlers again, so each error is reported once.
            if (_isInitialized) return;

            _uygulamaKodu = uygulamaKodu;
            _uygulamaAdi = uygulamaAdi ?? uygulamaKodu;
            _uygulamaTuru = uygulamaTuru ?? "Masaüstü";
            _cihazTuru = cihazTuru ?? "Masaüstü";
            _ozelIsletimSistemi = isletimSistemi;
            _mevcutSurum = mevcutSurum;
            _surumKodu = surumKodu;
            // Trailing slashes are removed because endpoint paths start with "/". A null baseUrl
            // throws here, after the fields above are already overwritten but before the flag is
            // set.
            _baseUrl = baseUrl.TrimEnd('/');

            _isInitialized = true;

#if WINDOWS
            // WPF UI Dispatcher üzerindeki hataları yakala
            if (Application.Current != null)
            {
                // This is attached only when a WPF Application already exists. Starting before it
                // is created leaves UI-thread errors uncaught on this path.
                Application.Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            }
#endif

            // Arka plan iş parçacıkları (thread) üzerindeki evrensel hataları yakala
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;

            // Task/async üzerinde yakalanmadan kalan hataları yakala
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

#if WINDOWS
        private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Every handler swallows its own failures so that reporting never raises a new error
            // inside an error handler. e.Handled is not set, so the original error continues as
            // before.
            try
            {
                HataGonderCore(e.Exception, "WPF-UI-Dispatcher", true);
            }
            catch { }
        }
#endif

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // A thrown object that is not an Exception is not reported.
                if (e.ExceptionObject is Exception ex)
                {
                    // IsTerminating travels as the extra JSON. The process exits once this
                    // handler returns, so a terminating error waits for its send, within the
                    // client's 10-second timeout. A UI error that no handler marks handled ends
                    // up here too.
                    Task send = HataGonderCore(ex, "AppDomain-Unhandled", e.IsTerminating);
                    if (e.IsTerminating) send.Wait();
                }
            }
            catch { }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                HataGonderCore(e.Exception, "TaskScheduler-Unobserved", false);
            }
            catch { }
        }

        /// <summary>
        /// Yakalanan bir hatayı sunucuya arka planda asenkron olarak raporlar.
        /// </summary>
        public static async Task HataBildirAsync(Exception ex, string modulAdi = null, string ekBilgiJson = null)
        {
            // Serialization and network failures are swallowed alike. The caller cannot tell
            // whether a report arrived, and the response is disposed unread.
            try
            {
                var payload = OlusturHataPaketi(ex, modulAdi, ekBilgiJson);
                var jsonBody = PelralixTokenStorage.SerializeObject(payload);
                using (var response = await PelralixEndpointClient.SendSignedAsync(_httpClient, _baseUrl, HttpMethod.Post, "/api/v1/telemetri/hata-bildir", jsonBody, default(CancellationToken)).ConfigureAwait(false))
                {
                }
            }
            catch
            {
                // Telemetri gönderiminde oluşacak hatalar uygulamayı çökertmesin
            }
        }

        private static Task HataGonderCore(Exception ex, string modulAdi, bool isTerminating)
        {
            // This runs on the thread pool so the failing thread does not wait on network I/O.
            // Only the app-domain handler waits for the returned task.
            return Task.Run(async () =>
            {
                await HataBildirAsync(ex, modulAdi, isTerminating ? "{\"isTerminating\":true}" : "{\"isTerminating\":false}");
            });
        }

        private static TelemetryErrorPayload OlusturHataPaketi(Exception ex, string modulAdi, string ekBilgiJson)
        {
            // This stays 0 if process information cannot be read.
            int bellekMB = 0;
            try
            {
                using (var proc = Process.GetCurrentProcess())
                {
                    // Whole megabytes, rounded down: 157,286,400 bytes / 1,048,576 = 150.
                    bellekMB = (int)(proc.WorkingSet64 / (1024 * 1024));
                }
            }
            catch { }

            // Without a custom OS text, the runtime version string plus bitness is sent, ending in
            // " (X64)" or " (X86)". IcHata covers only the first inner exception, using its short
            // type name.
            return new TelemetryErrorPayload
            {
                UygulamaKodu = _uygulamaKodu,
                UygulamaAdi = _uygulamaAdi,
                UygulamaTuru = _uygulamaTuru,
                CihazTuru = _cihazTuru,
                SurumNumarasi = _mevcutSurum,
                SurumKodu = _surumKodu,
                Hwid = PelralixHwidProvider.GetHwid(),
                MacAdresi = GetMacAdresi(),
                IsletimSistemi = _ozelIsletimSistemi ?? (Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "X64" : "X86") + ")"),
                HataTuru = ex.GetType().FullName ?? ex.GetType().Name,
                HataMesaji = ex.Message,
                YiginIzi = ex.StackTrace,
                IcHata = ex.InnerException != null ? ex.InnerException.GetType().Name + ": " + ex.InnerException.Message + "\n" + ex.InnerException.StackTrace : null,
                ModulAdi = modulAdi,
                BellekMB = bellekMB,
                EkBilgiJson = ekBilgiJson
            };
        }

        /// <summary>
        /// The DataMember names are the JSON keys sent to the server. Renaming a property keeps the
        /// wire format, but changing a Name does not.
        /// </summary>
        [DataContract]
        private sealed class TelemetryErrorPayload
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "surumNumarasi")] public string SurumNumarasi { get; set; }
            [DataMember(Name = "surumKodu")] public string SurumKodu { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            [DataMember(Name = "macAdresi")] public string MacAdresi { get; set; }
            [DataMember(Name = "isletimSistemi")] public string IsletimSistemi { get; set; }
            [DataMember(Name = "cihazTuru")] public string CihazTuru { get; set; }
            [DataMember(Name = "uygulamaAdi")] public string UygulamaAdi { get; set; }
            [DataMember(Name = "uygulamaTuru")] public string UygulamaTuru { get; set; }
            [DataMember(Name = "hataTuru")] public string HataTuru { get; set; }
            [DataMember(Name = "hataMesaji")] public string HataMesaji { get; set; }
            [DataMember(Name = "yiginIzi")] public string YiginIzi { get; set; }
            [DataMember(Name = "icHata")] public string IcHata { get; set; }
            [DataMember(Name = "modulAdi")] public string ModulAdi { get; set; }
            [DataMember(Name = "bellekMB")] public int BellekMB { get; set; }
            [DataMember(Name = "ekBilgiJson")] public string EkBilgiJson { get; set; }
        }

        /// <summary>
        /// Uygulama ilk kurulduğunda veya ilk açılışta sunucuya telemetri/download bildirimi gönderir.
        /// </summary>
        public static async Task<bool> KurulumBildirAsync(string kurulumTuru = null)
        {
            try
            {
                // Unlike the error report, this payload has no SurumKodu or MAC address. CihazAdi
                // is the machine name.
                var payload = new TelemetryInstallPayload
                {
                    UygulamaKodu = _uygulamaKodu,
                    UygulamaAdi = _uygulamaAdi,
                    UygulamaTuru = _uygulamaTuru,
                    CihazTuru = _cihazTuru,
                    SurumNumarasi = _mevcutSurum,
                    Hwid = PelralixHwidProvider.GetHwid(),
                    CihazAdi = Environment.MachineName,
                    IsletimSistemi = _ozelIsletimSistemi ?? (Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "X64" : "X86") + ")"),
                    KurulumTuru = kurulumTuru
                };

                var jsonBody = PelralixTokenStorage.SerializeObject(payload);
                using (var response = await PelralixEndpointClient.SendSignedAsync(_httpClient, _baseUrl, HttpMethod.Post, "/api/v1/telemetri/kurulum-bildir", jsonBody, default(CancellationToken)).ConfigureAwait(false))
                {
                    // This is true only for a success status. An exception also yields false, so
                    // false does not separate a rejection from a network failure.
                    return response.IsSuccessStatusCode;
                }
            }
            catch
            {
                return false;
            }
        }

        [DataContract]
        private sealed class TelemetryInstallPayload
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "surumNumarasi")] public string SurumNumarasi { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
            [DataMember(Name = "cihazAdi")] public string CihazAdi { get; set; }
            [DataMember(Name = "isletimSistemi")] public string IsletimSistemi { get; set; }
            [DataMember(Name = "cihazTuru")] public string CihazTuru { get; set; }
            [DataMember(Name = "uygulamaAdi")] public string UygulamaAdi { get; set; }
            [DataMember(Name = "uygulamaTuru")] public string UygulamaTuru { get; set; }
            [DataMember(Name = "kurulumTuru")] public string KurulumTuru { get; set; }
        }

        private static string GetMacAdresi()
        {
            try
            {
                // The first interface that is up and is neither loopback nor tunnel wins, in the
                // order the OS lists them. The result can therefore change as adapters change
                // state.
                var iface = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                         n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);

                if (iface != null)
                {
                    var addressBytes = iface.GetPhysicalAddress().GetAddressBytes();
                    return string.Join(":", addressBytes.Select(b => b.ToString("X2")));
                }
            }
            catch { }

            // A fixed placeholder is returned when no interface qualifies or the lookup throws.
            return "00:00:00:00:00:00";
        }
    }
}
