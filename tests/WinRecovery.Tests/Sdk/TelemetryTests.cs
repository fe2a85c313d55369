/*
 * Starts the static telemetry client against a local server, sends an error report and an install
 * notice, then checks the JSON bodies the server received. A second start with other values comes
 * before any send, yet the assertions expect only the first start's values. The
 * unhandled-exception handler is called directly by reflection with a terminating error, so its
 * report is checked without a real crash.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Telemetry;
using Xunit;

namespace WinRecovery.Tests.Sdk
{
    /// <summary>The telemetry client is static and starts once per process: this is its only test.</summary>
    public class TelemetryTests
    {
        /// <summary>
        /// Parses the body anew on each call and returns the property's value as text; GetProperty
        /// throws if the key is missing, which fails the test.
        /// </summary>
        private static string Key(string json, string key) => JsonDocument.Parse(json).RootElement.GetProperty(key).ToString();

        [Fact]
        public async Task Started_client_sends_error_report_and_install_notice()
        {
            using (var server = new LocalServer())
            {
                PelralixTelemetryClient.Baslat("TELE", "2.0", "20", server.Url + "/", "Tele Uygulama");
                PelralixTelemetryClient.Baslat("BASKA", "9.9", null, "http://127.0.0.1:1");

                await PelralixTelemetryClient.HataBildirAsync(new InvalidOperationException("patladi", new IOException("ic")), "Modul", "{\"k\":1}");
                Assert.True(await PelralixTelemetryClient.KurulumBildirAsync("ilk"));

                // Single fails unless exactly one error report carries the first exception's
                // message.
                string hata = server.Requests.Single(r => r.Path == "/api/v1/telemetri/hata-bildir" && r.Body.Contains("patladi")).Body;
                Assert.Equal(("TELE", "Tele Uygulama", "2.0", "20"), (Key(hata, "uygulamaKodu"), Key(hata, "uygulamaAdi"), Key(hata, "surumNumarasi"), Key(hata, "surumKodu")));
                Assert.Equal(("System.InvalidOperationException", "Modul", "{\"k\":1}"), (Key(hata, "hataTuru"), Key(hata, "modulAdi"), Key(hata, "ekBilgiJson")));
                // Only the prefix is pinned: the inner error text must start with the short type
                // name, a colon and the message.
                Assert.StartsWith("IOException: ic", Key(hata, "icHata"));
                Assert.Equal(PelralixHwidProvider.GetHwid(), Key(hata, "hwid"));

                // The process ends when the app-domain handler returns, so a terminating error's
                // report has reached the server by then.
                typeof(PelralixTelemetryClient).GetMethod("OnAppDomainUnhandledException", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new InvalidOperationException("sonlandi"), true) });
                Assert.Contains(server.Requests, r => r.Body.Contains("sonlandi") && r.Body.Contains("AppDomain-Unhandled"));

                var kurulum = server.Requests.Single(r => r.Path == "/api/v1/telemetri/kurulum-bildir");
                Assert.Equal("POST", kurulum.Method);
                // The device name must match the machine running the test, while the device type
                // is expected as a fixed value.
                Assert.Equal(("TELE", "ilk", Environment.MachineName, "Masaüstü"), (Key(kurulum.Body, "uygulamaKodu"), Key(kurulum.Body, "kurulumTuru"), Key(kurulum.Body, "cihazAdi"), Key(kurulum.Body, "cihazTuru")));
            }
        }
    }
}
