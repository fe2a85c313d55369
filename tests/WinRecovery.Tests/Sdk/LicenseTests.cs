/*
 * Exercises the licence client, token validator, identity guard and Ed25519 verifier against a
 * stubbed HTTP handler and locally signed tokens. Each test that stores a record uses a fresh app
 * code from SdkData.NewApp, so the encrypted record it saves or clears belongs to it alone. Tokens
 * from SignedByStranger are well formed but signed with a throwaway key, so each case fails at a
 * chosen header field or at the signature. Server refusals are JSON with basarili, hataKodu and
 * mesaj. The tests check how each code maps to a status, what the request carries, and whether the
 * stored record survives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;
using Xunit;

namespace WinRecovery.Tests.Sdk
{
    public class LicenseTests
    {
        /// <summary>
        /// Uses the default kid, so with this header only the signature decides the outcome.
        /// </summary>
        private const string LicHeader = "{\"alg\":\"EdDSA\",\"typ\":\"PELRALIX-LIC\",\"kid\":\"" + LisansPublicKeys.DefaultKid + "\"}";
        /// <summary>
        /// The machine ID of the machine running the tests, placed both in payloads and in stored
        /// records.
        /// </summary>
        private static readonly string Hwid = PelralixHwidProvider.GetHwid();

        /// <summary>
        /// Binds the issuer, the given app as audience, and this machine's hwid.
        /// </summary>
        private static string Payload(string app) => "{\"iss\":\"pelralix-lic\",\"aud\":\"" + app + "\",\"hwid\":\"" + Hwid + "\",\"nbf\":0,\"exp\":4102444800}";

        /// <summary>
        /// lastCheck and graceEnd are set per test to steer the offline checks.
        /// </summary>
        private static PelralixLicenseInfo Record(string hwid, DateTime lastCheck, DateTime graceEnd) =>
            new PelralixLicenseInfo { LisansAnahtari = "KEY-1", DeviceToken = "dev-1", LisansTuru = "Pro", Hwid = hwid, SonKontrolUtc = lastCheck, OfflineGecerlilikBitisUtc = graceEnd };

        /// <summary>
        /// The trailing slash on the base URL must not double up in the request path asserted
        /// below.
        /// </summary>
        private static PelralixLicenseClient Client(StubHandler handler) => new PelralixLicenseClient("http://lisans.test/", handler.Client());

        [Fact]
        public async Task No_key_runs_free_without_asking_the_server()
        {
            // Code 0 makes any request throw, so an empty Calls list proves the server was never
            // asked.
            var handler = new StubHandler(0);
            var result = await Client(handler).DogrulaAsync(SdkData.NewApp(), "1.0");
            Assert.Equal(PelralixLicenseStatus.Yok, result.Status);
            Assert.Equal("Ucretsiz", result.LisansTuru);
            Assert.False(result.IsPro);
            Assert.Empty(handler.Calls);
        }

        [Theory]
        [InlineData(403, "LIS_REVOKED", PelralixLicenseStatus.Iptal)]
        [InlineData(400, "LIS_DEVICE_REVOKED", PelralixLicenseStatus.Revoked)]
        [InlineData(200, "SurumHakkiAsildi", PelralixLicenseStatus.GuncellemeHakkiBitti)]
        [InlineData(403, "LIS_DEVICE_LIMIT", PelralixLicenseStatus.CihazLimitiDolu)]
        [InlineData(403, "SuresiDoldu", PelralixLicenseStatus.LisansBitti)]
        [InlineData(403, "LIS_BILINMIYOR", PelralixLicenseStatus.Unlicensed)]
        public async Task Server_refusal_maps_its_code_and_only_revocation_clears_the_record(int code, string hataKodu, PelralixLicenseStatus expected)
        {
            string app = SdkData.NewApp();
            // A record saved for this app supplies the key, device token and hwid the request must
            // carry.
            PelralixTokenStorage.SaveEncrypted(app, Record(Hwid, DateTime.UtcNow, DateTime.UtcNow));
            var handler = new StubHandler(code, "{\"basarili\":false,\"hataKodu\":\"" + hataKodu + "\",\"mesaj\":\"red\"}");

            var result = await Client(handler).DogrulaAsync(app, "1.0");

            Assert.Equal(expected, result.Status);
            Assert.False(result.IsValid);
            Assert.Equal("red", result.Message);
            // Only Revoked deletes the stored record; every other refusal, including 200 with
            // SurumHakkiAsildi, leaves it loadable.
            Assert.Equal(expected == PelralixLicenseStatus.Revoked, PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(app) == null);
            // Exactly one request is expected.
            var (request, body) = handler.Calls.Single();
            Assert.Equal("http://lisans.test/api/v1/lisans/dogrula", request.RequestUri.AbsoluteUri);
            Assert.Contains("\"lisansAnahtari\":\"KEY-1\"", body);
            Assert.Contains("\"deviceToken\":\"dev-1\"", body);
            Assert.Contains("\"hwid\":\"" + Hwid + "\"", body);
        }

        [Fact]
        public async Task Accepted_answer_whose_token_fails_ed25519_is_refused_and_not_stored()
        {
            string app = SdkData.NewApp();
            // The header and payload are correct for this app, so only the stranger's signature is
            // wrong while the server answers success.
            string token = SdkData.SignedByStranger(LicHeader, Payload(app));
            var handler = new StubHandler(200, "{\"basarili\":true,\"token\":\"" + token + "\",\"data\":{\"lisansTuru\":\"Pro\",\"kalanGun\":30}}");

            var result = await Client(handler).DogrulaAsync(app, "1.0", "KEY-1");

            Assert.False(result.IsValid);
            Assert.False(result.IsPro);
            Assert.Equal(PelralixLicenseStatus.Unlicensed, result.Status);
            // A refused token must not be written to storage.
            Assert.Null(PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(app));
        }

        [Fact]
        public async Task No_server_and_no_record_is_a_network_error()
        {
            // A fresh app has no stored record and the key is passed directly, so an unreachable
            // server leaves nothing to fall back on.
            var result = await Client(new StubHandler(0)).DogrulaAsync(SdkData.NewApp(), "1.0", "KEY-1");
            Assert.Equal(PelralixLicenseStatus.NetworkError, result.Status);
            Assert.False(result.IsValid);
        }

        [Theory]
        [InlineData(60, 3, true, PelralixLicenseStatus.ClockTampered)]
        [InlineData(-60, -1, true, PelralixLicenseStatus.OfflineGraceExpired)]
        [InlineData(-60, 3, false, PelralixLicenseStatus.NetworkError)]
        public async Task Offline_path_reads_the_stored_record(int lastCheckMinutes, int graceDays, bool sameMachine, PelralixLicenseStatus expected)
        {
            string app = SdkData.NewApp();
            DateTime now = DateTime.UtcNow;
            // The hwid is upper-cased for the same-machine cases, so the comparison must ignore
            // case.
            PelralixTokenStorage.SaveEncrypted(app, Record(sameMachine ? Hwid.ToUpperInvariant() : "baska-cihaz", now.AddMinutes(lastCheckMinutes), now.AddDays(graceDays)));

            var result = await Client(new StubHandler(0)).DogrulaAsync(app, "1.0");

            Assert.Equal(expected, result.Status);
            Assert.False(result.IsValid);
        }

        [Fact]
        public async Task Uninstall_notice_posts_its_json()
        {
            using (var server = new LocalServer())
            {
                // The app code " WIN\"REC " is expected to reach the body trimmed and without the
                // quote, as WINREC.
                Assert.True(await PelralixLicenseClient.KaldirmaBildirAsync(" WIN\"REC ", "2.0", "abc", 3, server.Url + "/"));
                // A blank app code returns false and sends nothing, which is why Requests holds a
                // single entry.
                Assert.False(await PelralixLicenseClient.KaldirmaBildirAsync(" ", "2.0", "abc", 3, server.Url));

                var request = server.Requests.Single();
                Assert.Equal(("POST", "/api/v1/lisans/kaldirildi"), (request.Method, request.Path));
                Assert.Equal("{\"uygulamaKodu\":\"WINREC\",\"surumNumarasi\":\"2.0\",\"cihazHash\":\"abc\"}", request.Body);
            }
        }

        /// <summary>
        /// Cases: null, only two parts, a first part that is not base64url, alg HS256, typ JWT, an
        /// unknown kid, and finally a correct header whose signature no known key accepts.
        /// </summary>
        public static TheoryData<string> RefusedTokens() => new TheoryData<string>
        {
            null,
            "a.b",
            "@@.a.b",
            SdkData.SignedByStranger("{\"alg\":\"HS256\",\"typ\":\"PELRALIX-LIC\"}", Payload("APP")),
            SdkData.SignedByStranger("{\"alg\":\"EdDSA\",\"typ\":\"JWT\"}", Payload("APP")),
            SdkData.SignedByStranger("{\"alg\":\"EdDSA\",\"typ\":\"PELRALIX-LIC\",\"kid\":\"baska-kid\"}", Payload("APP")),
            SdkData.SignedByStranger(LicHeader, Payload("APP")),
        };

        [Theory]
        [MemberData(nameof(RefusedTokens))]
        public void Token_validator_refuses(string token)
        {
            // Every refusal gives Unlicensed and a null payload.
            Assert.Equal(PelralixLicenseStatus.Unlicensed, PelralixLicenseTokenValidator.Dogrula(token, "APP", Hwid, out var payload));
            Assert.Null(payload);
        }

        /// <summary>
        /// Codes traced: blank text is EMPTY and three dot-separated parts are FORMAT_INVALID.
        /// Wrong typ is HEADER_INVALID and an unknown kid is UNKNOWN_KID. A valid prefix and header
        /// with a stranger's signature is SIGNATURE_TAMPERED.
        /// </summary>
        public static TheoryData<string, string> RefusedCertificates() => new TheoryData<string, string>
        {
            { " ", "SYEKEY_EMPTY" },
            { "SYEKEY1.a.b", "SYEKEY_FORMAT_INVALID" },
            { SdkData.SignedByStranger("{\"alg\":\"EdDSA\",\"typ\":\"PELRALIX-LIC\"}", "{}"), "SYEKEY_HEADER_INVALID" },
            { SdkData.SignedByStranger("{\"alg\":\"EdDSA\",\"typ\":\"SYEKEY1\",\"kid\":\"baska-kid\"}", "{}"), "SYEKEY_UNKNOWN_KID" },
            { "SYEKEY1." + SdkData.SignedByStranger("{\"alg\":\"EdDSA\",\"typ\":\"SYEKEY1\",\"kid\":\"" + LisansPublicKeys.DefaultKid + "\"}", "{\"appCode\":\"WINRECOVERY\"}"), "SYEKEY_SIGNATURE_TAMPERED" },
        };

        [Theory]
        [MemberData(nameof(RefusedCertificates))]
        public void Identity_guard_refuses_certificate(string certificate, string errorCode)
        {
            var ex = Assert.Throws<PelralixUnauthorizedHostException>(() => PelralixAppIdentityGuard.YukleVeDogrula(certificate));
            Assert.Equal(errorCode, ex.ErrorCode);
        }

        [Fact]
        public void Start_check_without_embedded_certificate_throws_not_found()
        {
            // No certificate is embedded for the test run, so the mandatory check fails with
            // SYEKEY_NOT_FOUND.
            var ex = Assert.Throws<PelralixUnauthorizedHostException>(() => PelralixAppIdentityGuard.DogrulaZorunlu("WINRECOVERY"));
            Assert.Equal("SYEKEY_NOT_FOUND", ex.ErrorCode);
        }

        [Fact]
        public void Ed25519_verifies_rfc8032_test_2_and_refuses_changes()
        {
            byte[] key = Convert.FromHexString("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c");
            byte[] sig = Convert.FromHexString("92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00");
            // A fixed key, one-byte message and signature verify. Changing the message byte or
            // cutting the signature to 63 bytes must fail.
            Assert.True(PelralixEd25519Verifier.Verify(key, new byte[] { 0x72 }, sig));
            Assert.False(PelralixEd25519Verifier.Verify(key, new byte[] { 0x73 }, sig));
            Assert.False(PelralixEd25519Verifier.Verify(key, new byte[] { 0x72 }, sig.Take(63).ToArray()));
            // Base64url uses - and _ in place of + and / and accepts padding; encoding leaves
            // padding off, as the round trip shows.
            Assert.Equal(new byte[] { 0xFB, 0xFF }, PelralixEd25519Verifier.Base64UrlDecode("-_8="));
            Assert.Equal("-_8", PelralixEd25519Verifier.Base64UrlEncode(PelralixEd25519Verifier.Base64UrlDecode("-_8")));
            // The hash helper returns lowercase hex.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", PelralixEd25519Verifier.ComputeSha256HexLower(new byte[] { 0x61, 0x62, 0x63 }));
        }
    }
}
