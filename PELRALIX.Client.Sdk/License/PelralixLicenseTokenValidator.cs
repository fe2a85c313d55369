/*
 * Checks a license token made of three dot-separated base64url parts: header, payload and
 * signature. Dogrula decodes the header, requires alg EdDSA and typ PELRALIX-LIC, looks up a
 * public key by kid, and verifies the Ed25519 signature over the ASCII "header.payload" text. Only
 * after that does it decode the payload and check the issuer, the audience against the app code,
 * the hardware ID in node or hybrid mode, and the nbf and exp times with a 300-second skew and a
 * grace window. Any exception yields Unlicensed, and the out payload stays null unless the
 * signature passes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using PELRALIX.Client.Sdk.Models;
using PELRALIX.Client.Sdk.Security;

namespace PELRALIX.Client.Sdk.License
{
    public static class PelralixLicenseTokenValidator
    {
        [DataContract]
        private sealed class LicHeaderDto
        {
            [DataMember(Name = "alg")] public string alg { get; set; }
            [DataMember(Name = "typ")] public string typ { get; set; }
            [DataMember(Name = "kid")] public string kid { get; set; }
        }

        /// <summary>
        /// Public so that callers can read the decoded claims through the out parameter. The nbf
        /// and exp times are Unix seconds, and grace is in seconds.
        /// </summary>
        [DataContract]
        public sealed class LicPayloadDto
        {
            [DataMember(Name = "iss")] public string iss { get; set; }
            [DataMember(Name = "aud")] public string aud { get; set; }
            [DataMember(Name = "sub")] public string sub { get; set; }
            [DataMember(Name = "jti")] public string jti { get; set; }
            [DataMember(Name = "iat")] public long iat { get; set; }
            [DataMember(Name = "nbf")] public long nbf { get; set; }
            [DataMember(Name = "exp")] public long exp { get; set; }
            [DataMember(Name = "mode")] public string mode { get; set; }
            [DataMember(Name = "hwid")] public string hwid { get; set; }
            [DataMember(Name = "hwv")] public string hwv { get; set; }
            [DataMember(Name = "dev")] public string dev { get; set; }
            [DataMember(Name = "ver")] public long ver { get; set; }
            [DataMember(Name = "eng")] public List<string> eng { get; set; }
            [DataMember(Name = "grace")] public int grace { get; set; }
        }

        /// <summary>
        /// Ed25519/EdDSA imzalı lisans belgesini (PELRALIX-LIC) imza, uygulama, donanım ve süre açısından doğrular.
        /// </summary>
        public static PelralixLicenseStatus Dogrula(string token, string beklenenUygulamaKodu, string mevcutHwid, out LicPayloadDto payload)
        {
            payload = null;
            // A blank token and a wrong part count both give Unlicensed, the same status as a bad
            // signature, so callers cannot tell these cases apart by status.
            if (string.IsNullOrWhiteSpace(token)) return PelralixLicenseStatus.Unlicensed;

            string[] parts = token.Trim().Split('.');
            if (parts.Length != 3) return PelralixLicenseStatus.Unlicensed;

            try
            {
                string headerJsonText = Encoding.UTF8.GetString(PelralixEd25519Verifier.Base64UrlDecode(parts[0]));
                LicHeaderDto headerObj = PelralixTokenStorage.DeserializeObject<LicHeaderDto>(headerJsonText);
                if (headerObj == null || !string.Equals(headerObj.alg, "EdDSA", StringComparison.Ordinal) || !string.Equals(headerObj.typ, "PELRALIX-LIC", StringComparison.Ordinal))
                {
                    return PelralixLicenseStatus.Unlicensed;
                }

                // An unknown kid, or a null key, rejects the token before any signature work.
                if (!LisansPublicKeys.TryGetPublicKey(headerObj.kid, out byte[] publicKey) || publicKey == null) return PelralixLicenseStatus.Unlicensed;

                // İmza doğrulaması
                byte[] unsignedBuffer = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                byte[] ed25519Sig = PelralixEd25519Verifier.Base64UrlDecode(parts[2]);
                // The signature covers the base64url text exactly as received, not the decoded
                // JSON, so re-encoding either part invalidates it.
                if (!PelralixEd25519Verifier.Verify(publicKey, unsignedBuffer, ed25519Sig))
                {
                    return PelralixLicenseStatus.Unlicensed;
                }

                // İmza onaylandı — Payload açma
                string payloadJsonText = Encoding.UTF8.GetString(PelralixEd25519Verifier.Base64UrlDecode(parts[1]));
                payload = PelralixTokenStorage.DeserializeObject<LicPayloadDto>(payloadJsonText);

                // The issuer must match exactly, while the audience comparison ignores case.
                if (payload == null || !string.Equals(payload.iss, "pelralix-lic", StringComparison.Ordinal) || !string.Equals(payload.aud, beklenenUygulamaKodu, StringComparison.OrdinalIgnoreCase))
                {
                    return PelralixLicenseStatus.Unlicensed;
                }

                // Donanım (HWID) eşleşmesi (node/hybrid modları)
                string bMode = (payload.mode ?? "hybrid").ToLowerInvariant();
                // Any other mode skips hardware binding, and a node or hybrid token with a blank
                // hwid also passes this check.
                if (bMode == "node" || bMode == "hybrid")
                {
                    if (!string.IsNullOrWhiteSpace(payload.hwid) && !string.Equals(payload.hwid, mevcutHwid, StringComparison.OrdinalIgnoreCase))
                    {
                        return PelralixLicenseStatus.HardwareMismatch;
                    }
                }

                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                // Saat geriye alma koruması
                if (nowUnix + 300 < payload.nbf)
                {
                    // An nbf more than 300 seconds after now means the clock is behind, which
                    // gives ClockTampered.
                    return PelralixLicenseStatus.ClockTampered;
                }

                // With exp = 1000, any time up to 1300 returns Valid.
                if (nowUnix <= payload.exp + 300)
                {
                    return PelralixLicenseStatus.Valid;
                }

                // A grace of zero or less means 604800 seconds (seven days). With exp = 1000, now
                // = 5000 gives ValidWithWarning and now = 700000 gives OfflineGraceExpired. A
                // positive grace under 300 leaves no warning window, because the 300-second skew
                // above already covers it.
                int graceSec = payload.grace > 0 ? payload.grace : (7 * 24 * 3600);
                if (nowUnix <= payload.exp + graceSec)
                {
                    return PelralixLicenseStatus.ValidWithWarning; // Offline grace window aktif
                }

                return PelralixLicenseStatus.OfflineGraceExpired;
            }
            catch
            {
                return PelralixLicenseStatus.Unlicensed;
            }
        }
    }
}
