/*
 * Checks the language service's text lookup per language and its fallback for unknown codes and
 * keys. It also checks restoring the saved language and theme from the config store, and detecting
 * portable mode from a marker file beside the test binaries.
 */
using System;
using System.IO;
using WinRecovery.Resources;
using Xunit;

namespace WinRecovery.Tests.Resources
{
    public class AppSettingsTests
    {
        [Theory]
        [InlineData("tr", "Tara")]
        [InlineData("en", "Scan")]
        [InlineData("de", "Scannen")]
        public void GetString_GivesTheAppliedLanguagesText(string code, string expected)
        {
            var service = new LanguageService();
            service.Apply(code);
            Assert.Equal(expected, service.GetString("Scan.Start"));
        }

        [Fact]
        public void UnknownLanguageFallsBackToTurkish_AndUnknownKeyIsItself()
        {
            var service = new LanguageService();
            service.Apply("fr");
            // An unsupported code leaves tr as the current language; a missing key comes back
            // unchanged.
            Assert.Equal("tr", service.CurrentLanguage);
            Assert.Equal("Yok.Boyle", service.GetString("Yok.Boyle"));
        }

        [Fact]
        public void Initialize_RestoresTheLanguageSavedBySetDil()
        {
            // The values are persisted through the store, and a new LanguageService picks up the
            // language in Initialize. The theme is read straight back from the store.
            AppConfigStore.SetDil("de");
            AppConfigStore.SetTema("Dark");
            var service = new LanguageService();
            service.Initialize();
            Assert.Equal("de", service.CurrentLanguage);
            Assert.Equal("Hilfe", service.GetString("Help.Menu"));
            Assert.Equal("Dark", AppConfigStore.GetTema());
        }

        [Fact]
        public void IsPortableMode_FollowsTheMarkerBesideTheExecutable()
        {
            string marker = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portable.mode");
            // Expects no marker at the start. The finally block deletes the marker so later tests
            // see normal mode again.
            Assert.False(AppConfigStore.IsPortableMode());
            File.WriteAllText(marker, string.Empty);
            try
            {
                Assert.True(AppConfigStore.IsPortableMode());
            }
            finally
            {
                File.Delete(marker);
            }
        }
    }
}
