/*
 * Drives the SDK's status, update and sponsor clients against a stub HTTP handler that records
 * each request with its body and answers with a fixed or computed response. The tests pin the
 * exact request URLs and methods, the JSON fields read from answers, and the fail-open results
 * when a call errors, gets no answer or receives non-JSON. The sponsor test also follows the local
 * cache of campaign images across online, offline and changed answers.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Security;
using PELRALIX.Client.Sdk.Sponsor;
using PELRALIX.Client.Sdk.Status;
using PELRALIX.Client.Sdk.Update;
using Xunit;

namespace WinRecovery.Tests.Sdk
{
    public class ServiceClientTests
    {
        private static void AssertSignedGet(StubHandler handler, string expectedUri)
        {
            // Single requires exactly one request to have been sent.
            var (request, body) = handler.Calls.Single();
            Assert.Equal(HttpMethod.Get, request.Method);
            Assert.Equal(expectedUri, request.RequestUri.AbsoluteUri);
            Assert.Null(body);
            // The client header must carry the SDK version constant.
            Assert.Equal(PelralixAppIdentityGuard.SdkVersion, request.Headers.GetValues("X-PELRALIX-Client").Single());
        }

        [Fact]
        public async Task Status_reads_the_server_answer()
        {
            var handler = new StubHandler(200, "{\"aktifMi\":false,\"durum\":\"surum_sonlandirildi\",\"kapatilsinMi\":true,\"zorunluGuncellemeMi\":true,\"mesaj\":\"Eski\",\"yonlendirmeUrl\":\"https://indir.test\"}");
            // "1.0 b" must reach the query escaped as 1.0%20b, with the platform as a second
            // parameter.
            var result = await new PelralixAppStatusClient("http://api.test/", handler.Client()).KontrolEtAsync("WINRECOVERY", "1.0 b", "Windows");

            Assert.False(result.AktifMi);
            Assert.Equal(("surum_sonlandirildi", true, true, "Eski", "https://indir.test"), (result.Durum, result.KapatilsinMi, result.ZorunluGuncellemeMi, result.Mesaj, result.YonlendirmeUrl));
            AssertSignedGet(handler, "http://api.test/api/v1/uygulamalar/WINRECOVERY/durum-kontrol?mevcutSurum=1.0%20b&platform=Windows");
        }

        [Theory]
        [InlineData(500, "{\"aktifMi\":false,\"kapatilsinMi\":true}", "offline")]
        [InlineData(0, null, "offline")]
        [InlineData(200, "<html>", "aktif")]
        public async Task Status_fails_open(int code, string body, string durum)
        {
            var result = await new PelralixAppStatusClient("http://api.test", new StubHandler(code, body).Client()).KontrolEtAsync("WINRECOVERY", "1.0");
            // Each case leaves the app active and not forced closed. A 500 whose body says
            // otherwise is ignored. Durum is "offline" for the 500 and 0 cases and "aktif" for a
            // 200 with a non-JSON body.
            Assert.True(result.AktifMi);
            Assert.False(result.KapatilsinMi);
            Assert.Equal(durum, result.Durum);
        }

        [Fact]
        public async Task Update_check_reports_a_newer_version()
        {
            var handler = new StubHandler(200, "{\"guncellemeVarMi\":true,\"yeniSurum\":\"2.0.0\",\"mesaj\":\"Yenilikler\",\"indirmeUrl\":\"https://indir.test/wr\",\"zorunluMu\":true}");
            var result = await new PelralixUpdateClient("http://api.test/", handler.Client()).GuncellemeKontrolEtAsync("WINRECOVERY", "1.0.0");

            Assert.True(result.HasUpdate);
            Assert.Equal(("2.0.0", "Yenilikler", "https://indir.test/wr", true, "1.0.0"), (result.YeniSurum, result.Mesaj, result.IndirmeUrl, result.ZorunluMu, result.MevcutSurum));
            AssertSignedGet(handler, "http://api.test/api/v1/uygulamalar/WINRECOVERY/guncelleme-kontrol?mevcutSurum=1.0.0");
        }

        [Theory]
        [InlineData(500, "{\"guncellemeVarMi\":true,\"yeniSurum\":\"2.0.0\"}")]
        [InlineData(0, null)]
        [InlineData(200, "<html>")]
        public async Task Update_check_fails_open_to_no_update(int code, string body)
        {
            var result = await new PelralixUpdateClient("http://api.test", new StubHandler(code, body).Client()).GuncellemeKontrolEtAsync("WINRECOVERY", "1.0.0");
            // A 500 is treated as no update even when its body reports one, and MevcutSurum still
            // echoes the version passed in.
            Assert.False(result.HasUpdate);
            Assert.Equal("1.0.0", result.MevcutSurum);
        }

        [Fact]
        public async Task Sponsor_campaign_is_cached_served_offline_and_cleared()
        {
            string app = SdkData.NewApp();
            string campaign = "{\"aktifKampanyaVarMi\":true,\"kampanyaId\":\"K1\",\"gorselBase64\":\"data:image/jpeg;base64,AQID\",\"mobilDikeyMedyaUrl\":\"http://medya.test/dikey.jpg\"}";
            // Routing by host: the portrait media URL on medya.test answers with two bytes, and
            // every other request gets the campaign JSON.
            var online = new StubHandler(r => r.RequestUri.Host == "medya.test"
                ? new HttpResponseMessage { Content = new ByteArrayContent(new byte[] { 4, 5 }) }
                : new HttpResponseMessage { Content = new StringContent(campaign) });
            // The offline client uses StubHandler(0), so it can answer only from what the online
            // call cached.
            var offline = new PelralixSponsorClient("http://api.test", new StubHandler(0).Client());

            var fresh = await new PelralixSponsorClient("http://api.test/", online.Client()).GetirAktifSponsorAsync(app);
            Assert.Equal("K1", fresh.KampanyaId);
            // The landscape image file holds the bytes of the data URI, and the portrait file
            // holds the downloaded media.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(fresh.YerelGorselYolu));
            Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(fresh.YerelMobilDikeyGorselYolu));
            Assert.Equal("http://api.test/api/v1/uygulamalar/" + app + "/sponsor-kampanya", online.Calls[0].Request.RequestUri.AbsoluteUri);

            // The steps share the cache for app and must run in this order: this call is served
            // from the cache with the same local path.
            var cached = await offline.GetirAktifSponsorAsync(app);
            Assert.Equal(("K1", fresh.YerelGorselYolu), (cached.KampanyaId, cached.YerelGorselYolu));
            // proLisansMi: true gives null even though a campaign is cached.
            Assert.Null(await offline.GetirAktifSponsorAsync(app, proLisansMi: true));

            // A new campaign with portrait media only keeps no landscape image of the old one.
            var portraitOnly = new PelralixSponsorClient("http://api.test", new StubHandler(200, "{\"aktifKampanyaVarMi\":true,\"kampanyaId\":\"K3\",\"mobilDikeyGorselBase64\":\"Bgc=\"}").Client());
            var next = await portraitOnly.GetirAktifSponsorAsync(app);
            Assert.Null(next.YerelGorselYolu);
            // The old campaign's landscape file is deleted from disk.
            Assert.False(File.Exists(fresh.YerelGorselYolu));
            Assert.Equal(new byte[] { 6, 7 }, File.ReadAllBytes(next.YerelMobilDikeyGorselYolu));

            // An active flag without any media counts as no campaign and clears the cache.
            var noMedia = new PelralixSponsorClient("http://api.test", new StubHandler(200, "{\"aktifKampanyaVarMi\":true,\"kampanyaId\":\"K2\"}").Client());
            // An active flag without media returns null, and the empty offline answer at the end
            // shows the cache was cleared.
            Assert.Null(await noMedia.GetirAktifSponsorAsync(app));
            Assert.False(File.Exists(fresh.YerelGorselYolu));
            Assert.Null(await offline.GetirAktifSponsorAsync(app));
        }

        [Fact]
        public async Task Sponsor_click_is_reported()
        {
            var handler = new StubHandler(200);
            var client = new PelralixSponsorClient("http://api.test", handler.Client());
            await client.BildirTiklamaAsync("K1");
            // A whitespace ID sends nothing; the check below finds only one request.
            await client.BildirTiklamaAsync(" ");

            var (request, body) = handler.Calls.Single();
            Assert.Equal(HttpMethod.Post, request.Method);
            Assert.Equal("http://api.test/api/v1/uygulamalar/sponsor-kampanya/K1/tikla", request.RequestUri.AbsoluteUri);
            // The POST carries an empty body but still declares a JSON content type.
            Assert.Equal("", body);
            Assert.Equal("application/json", request.Content.Headers.ContentType.MediaType);
        }
    }
}
