/*
 * Gates the recovery engine behind a signed activation token: the engine constants exist only in
 * EngineConstantVault and are filled from the token's "eng" entries.
 * WinRecoveryEngineGuard.AcquireSession is the per-call check; when the vault is locked, it tries
 * the offline cache once per process and otherwise throws. EnsureActivatedAsync is the fuller
 * path: it checks the vault, then the cached token, then POSTs the app code and hardware ID to the
 * activation endpoint, and saves an accepted token encrypted for later offline use. Both paths go
 * through TryUnlock, so the vault opens only when the validator accepts the token for this app
 * code and hardware ID.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PELRALIX.Client.Sdk.Hardware;
using PELRALIX.Client.Sdk.License;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace WinRecovery.Security
{
    /// <summary>Motor etkinleştirilmeden kurtarma motoru çağrıldığında fırlatılır.</summary>
    public class WinRecoveryEngineSecurityException : Exception
    {
        public WinRecoveryEngineSecurityException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Dosya sistemi imza sabitleri kodda yazılı değildir; yalnızca üreticinin imzaladığı etkinleştirme
    /// belgesinin "eng" alanından (Ad=HEX girdileri) gelir.
    /// </summary>
    public static class EngineConstantVault
    {
        /// <summary>
        /// The field is volatile so a thread in AcquireSession sees an unlock made on another
        /// thread without taking a lock. Unlock writes the three ushort properties before it writes
        /// this flag, so a reader that sees true also sees the values.
        /// </summary>
        private static volatile bool _isUnlocked;

        public static bool IsUnlocked { get { return _isUnlocked; } }
        /// <summary>
        /// Each of the three values stays 0 until Unlock runs. It is also 0 after an Unlock whose
        /// entries lacked that name.
        /// </summary>
        public static ushort BootSectorSignature { get; private set; }
        public static ushort ExtSuperblockMagic { get; private set; }
        public static ushort HfsPlusVolumeMagic { get; private set; }

        /// <summary>Değerleri "eng" girdilerinden kurar; üçü de geldiyse kasa açılır, yoksa kilitli kalır.</summary>
        internal static void Unlock(IEnumerable<string> eng)
        {
            // The Ordinal comparer makes names case-sensitive, so "bootsectorsignature=..." does
            // not match. With duplicate names the last entry wins, because the indexer overwrites.
            var values = new Dictionary<string, ushort>(StringComparer.Ordinal);
            foreach (string item in eng ?? Array.Empty<string>())
            {
                // A null entry gets -1 and is skipped. The check eq > 0 also skips entries with
                // nothing before the '='.
                int eq = item == null ? -1 : item.IndexOf('=');
                // HexNumber takes bare hex digits, so "Name=1A2B" gives 0x1A2B. A "0x" prefix or a
                // value above FFFF fails TryParse, and that entry is silently dropped.
                if (eq > 0 && ushort.TryParse(item.Substring(eq + 1).Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort value))
                {
                    values[item.Substring(0, eq).Trim()] = value;
                }
            }

            values.TryGetValue(nameof(BootSectorSignature), out ushort boot);
            values.TryGetValue(nameof(ExtSuperblockMagic), out ushort ext);
            values.TryGetValue(nameof(HfsPlusVolumeMagic), out ushort hfs);
            // All three properties are overwritten on every call, and a missing name gives 0. A
            // later call with fewer entries therefore wipes earlier values and relocks the vault
            // at the next step.
            BootSectorSignature = boot;
            ExtSuperblockMagic = ext;
            HfsPlusVolumeMagic = hfs;
            // Presence decides, not value: an entry "HfsPlusVolumeMagic=0" still counts toward
            // unlocking.
            _isUnlocked = values.ContainsKey(nameof(BootSectorSignature)) && values.ContainsKey(nameof(ExtSuperblockMagic)) && values.ContainsKey(nameof(HfsPlusVolumeMagic));
        }
    }

    public static class WinRecoveryEngineGuard
    {
        /// <summary>
        /// Holds 0 or 1. Interlocked.Exchange sets it to 1 before the attempt, so only the first
        /// locked call across all threads reads the cache. Every later locked call throws at once.
        /// </summary>
        private static int _offlineCacheTried;

        /// <summary>
        /// Her küme dönüşümünde çağrılır: kasa açıksa hemen döner; değilse çevrimdışı önbelleği
        /// bir kez dener, o da olmazsa WinRecoveryEngineSecurityException fırlatır.
        /// </summary>
        public static void AcquireSession()
        {
            if (EngineConstantVault.IsUnlocked) return;

            if (Interlocked.Exchange(ref _offlineCacheTried, 1) == 0 &&
                EngineActivationManager.TryActivateFromOfflineCache(EngineActivationManager.GetCurrentHwid()))
            {
                return;
            }

            throw new WinRecoveryEngineSecurityException("WinRecovery Pro motoru etkinleştirilmemiş. İlk kullanımda tek seferlik çevrimiçi doğrulama gerekir.");
        }
    }

    public static class EngineActivationManager
    {
        /// <summary>
        /// The app code is sent in the request body and is checked again by the validator in
        /// TryUnlock.
        /// </summary>
        private const string UygulamaKodu = "WINRECOVERY";
        private const string DefaultActivationUrl = "https://license.example/api/v1/engine/activate";
        /// <summary>
        /// EnsureActivatedAsync always saves under this key. TryActivateFromOfflineCache reads it
        /// unless the caller passes another key.
        /// </summary>
        private const string DefaultCacheKey = "WINRECOVERY_ENGINE";
        /// <summary>
        /// One client is shared by all calls that pass none, and the 15-second timeout applies only
        /// to it.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        [DataContract]
        private sealed class ActivationRequest
        {
            [DataMember(Name = "uygulamaKodu")] public string UygulamaKodu { get; set; }
            [DataMember(Name = "hwid")] public string Hwid { get; set; }
        }

        [DataContract]
        private sealed class ActivationResponse
        {
            /// <summary>
            /// Only this field of the server's answer is read.
            /// </summary>
            [DataMember(Name = "token")] public string token { get; set; }
        }

        public static string GetCurrentHwid()
        {
            return PelralixHwidProvider.GetHwid();
        }

        /// <summary>Saklanmış etkinleştirme belgesini doğrular; geçerliyse kasayı açar.</summary>
        public static bool TryActivateFromOfflineCache(string hwid, string cacheKey = null)
        {
            // Any exception from loading or validating becomes false, so callers fall through to
            // the online path or to the guard's exception.
            try
            {
                return TryUnlock(PelralixTokenStorage.LoadDecrypted<string>(cacheKey ?? DefaultCacheKey), hwid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Kasa açıksa veya önbellek açarsa true. Değilse sunucudan belge ister; belge Ed25519 ile
        /// doğrulanırsa kasayı açar ve belgeyi saklar. Hiçbir durumda hata fırlatmaz.
        /// </summary>
        public static async Task<bool> EnsureActivatedAsync(string activationUrl = null, HttpClient httpClient = null, CancellationToken cancellationToken = default)
        {
            try
            {
                // The steps run cheapest first: the unlocked vault, then the stored token, and
                // only then a network round trip.
                if (EngineConstantVault.IsUnlocked) return true;

                string hwid = GetCurrentHwid();
                if (TryActivateFromOfflineCache(hwid)) return true;

                string body = PelralixTokenStorage.SerializeObject(new ActivationRequest { UygulamaKodu = UygulamaKodu, Hwid = hwid });
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await (httpClient ?? SharedClient).PostAsync(string.IsNullOrWhiteSpace(activationUrl) ? DefaultActivationUrl : activationUrl, content, cancellationToken).ConfigureAwait(false))
                {
                    // A non-2xx answer returns false without reading the body, and nothing is
                    // stored.
                    if (!response.IsSuccessStatusCode) return false;

                    string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An answer that deserializes to null gives a null token, which TryUnlock
                    // rejects.
                    string token = PelralixTokenStorage.DeserializeObject<ActivationResponse>(raw)?.token;
                    if (!TryUnlock(token, hwid)) return false;

                    // The token is stored only after TryUnlock accepted it, so the cache holds
                    // only tokens that opened the vault here.
                    PelralixTokenStorage.SaveEncrypted(DefaultCacheKey, token);
                    return true;
                }
            }
            catch
            {
                // Cancellation, timeouts and network errors all end here as false.
                return false;
            }
        }

        private static bool TryUnlock(string token, string hwid)
        {
            // A blank token is refused without calling the validator.
            if (string.IsNullOrWhiteSpace(token)) return false;

            PelralixLicenseStatus status = PelralixLicenseTokenValidator.Dogrula(token, UygulamaKodu, hwid, out PelralixLicenseTokenValidator.LicPayloadDto payload);
            // Both Valid and ValidWithWarning may unlock. A token that validates but carries no
            // "eng" list is refused.
            if ((status != PelralixLicenseStatus.Valid && status != PelralixLicenseStatus.ValidWithWarning) || payload == null || payload.eng == null)
            {
                return false;
            }

            EngineConstantVault.Unlock(payload.eng);
            // The method returns the vault state rather than true, because Unlock leaves the vault
            // locked when any of the three names is missing.
            return EngineConstantVault.IsUnlocked;
        }
    }
}
