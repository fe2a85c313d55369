/*
 * Checks the store helpers of the client SDK, the hardware id and the encrypted token file. The
 * store helpers turn stored links and app ids into store addresses, pass links to a callback that
 * can be replaced, and build update notices. Each test calls the static SDK members directly, and
 * the one that replaces the opener puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;
using PELRALIX.Client.Sdk.Store;
using Xunit;

namespace WinRecovery.Tests.Sdk
{
    public class StoreAndStorageTests
    {
        /// <summary>
        /// Each row gives a store code, a stored link, an id and the expected link. A link in the
        /// store's own scheme is kept after trimming, otherwise the store's web address is joined
        /// with the trimmed id or the bare stored value. No link with a blank id gives null, and
        /// the AppGallery row shows that another store's scheme is not kept.
        /// </summary>
        [Theory]
        [InlineData("g", " market://details?id=a ", "p", "market://details?id=a")]
        [InlineData("g", "com.x", null, PelralixStoreRedirector.GooglePlayWebAdresi + "com.x")]
        [InlineData("g", "play.google.com/x", " com.y ", PelralixStoreRedirector.GooglePlayWebAdresi + "com.y")]
        [InlineData("g", null, " ", null)]
        [InlineData("a", "itms-apps://app/id1", null, "itms-apps://app/id1")]
        [InlineData("a", "123", null, PelralixStoreRedirector.AppStoreWebAdresi + "123")]
        [InlineData("h", "itms-apps://x", "C9", PelralixStoreRedirector.AppGalleryWebAdresi + "C9")]
        public void Store_links_resolve(string store, string kayitliUrl, string id, string expected)
        {
            string link = store == "g" ? PelralixStoreRedirector.GooglePlayBaglantisiCoz(kayitliUrl, id)
                : store == "a" ? PelralixStoreRedirector.AppStoreBaglantisiCoz(kayitliUrl, id)
                : PelralixStoreRedirector.AppGalleryBaglantisiCoz(kayitliUrl, id);
            Assert.Equal(expected, link);
        }

        [Fact]
        public void MagazayiAc_goes_through_the_external_opener()
        {
            var opened = new List<string>();
            // The callback records each URL and reports failure, so the asserts show that
            // MagazayiAc returns whatever the opener returns.
            PelralixStoreRedirector.HariciBaglantiAcilastirici = url => { opened.Add(url); return false; };
            try
            {
                Assert.False(PelralixStoreRedirector.MagazayiAc(" market://details?id=a "));
                Assert.False(PelralixStoreRedirector.MagazayiAc(" "));
                // Only the trimmed first link reached the opener, because the blank one was turned
                // away before the call.
                Assert.Equal(new[] { "market://details?id=a" }, opened);
            }
            finally
            {
                // The opener is static, so it is reset to null even when an assert fails, and
                // later tests never call this stub.
                PelralixStoreRedirector.HariciBaglantiAcilastirici = null;
            }
        }

        [Fact]
        public void Store_update_notice_for_a_new_version()
        {
            var notice = PelralixMagazaGuncellemeBildirimi.Olustur(" WinRecovery ", "1.0", "1.1 ", null, "com.wr", zorunluMu: true);
            Assert.True(notice.GuncellemeVar);
            // The title is built from the trimmed app name and the new version is trimmed too.
            // With the fourth argument null, the Google Play address comes from the fifth.
            Assert.Equal(("WinRecovery güncellemesi hazır", "1.0", "1.1", true), (notice.Baslik, notice.MevcutSurum, notice.YeniSurum, notice.ZorunluMu));
            Assert.Equal(PelralixStoreRedirector.GooglePlayWebAdresi + "com.wr", notice.MagazaUrl);
            Assert.Equal("Sürüm 1.1 yayınlandı. Devam etmek için lütfen mağazadan güncelleyin.", notice.Mesaj);
        }

        [Theory]
        [InlineData("1.0-rc", "1.0-RC")]
        [InlineData("1.0", " ")]
        public void Store_update_notice_without_a_new_version(string mevcut, string yeni)
        {
            // The rows show that versions are compared without regard to letter case and that a
            // blank new version counts as none. In that case YeniSurum falls back to the current
            // version, the message is empty and the link is null.
            var notice = PelralixMagazaGuncellemeBildirimi.Olustur("WinRecovery", mevcut, yeni, "com.wr");
            Assert.False(notice.GuncellemeVar);
            Assert.Equal((mevcut, "", null), (notice.YeniSurum, notice.Mesaj, notice.MagazaUrl));
        }

        [Fact]
        public void Hwid_is_stable_lowercase_hex()
        {
            string hwid = PelralixHwidProvider.GetHwid();
            Assert.Matches("^[0-9a-f]{64}$", hwid);
            Assert.Equal(hwid, PelralixHwidProvider.GetHwid());
        }

        [Fact]
        public void Token_storage_round_trips_and_refuses_an_altered_file()
        {
            string app = SdkData.NewApp();
            var due = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            PelralixTokenStorage.SaveEncrypted(app, new PelralixLicenseInfo { LisansAnahtari = "KEY-1", HakliMaksSurumSirasi = 7, GuncellemeHakkiBitis = due, OfflineGecerlilikBitisUtc = due, SonKontrolUtc = due, Kid = "k" });

            var back = PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(app);
            Assert.Equal(("KEY-1", 7, "k"), (back.LisansAnahtari, back.HakliMaksSurumSirasi, back.Kid));
            // Dates are compared after ToUniversalTime, because the loaded value need not keep the
            // Utc kind it was saved with.
            Assert.Equal((due, due), (back.GuncellemeHakkiBitis.Value.ToUniversalTime(), back.OfflineGecerlilikBitisUtc.ToUniversalTime()));

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), app, "token.dat");
            byte[] data = File.ReadAllBytes(path);
            // Flipping the lowest bit of the last byte must make the load return null instead of
            // altered data.
            data[data.Length - 1] ^= 1;
            File.WriteAllBytes(path, data);
            Assert.Null(PelralixTokenStorage.LoadDecrypted<PelralixLicenseInfo>(app));

            PelralixTokenStorage.Clear(app);
            Assert.False(File.Exists(path));
            // Malformed JSON gives null instead of throwing.
            Assert.Null(PelralixTokenStorage.DeserializeObject<PelralixSponsorData>("{bozuk"));
        }
    }
}
