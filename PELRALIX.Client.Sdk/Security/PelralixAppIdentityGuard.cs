/*
 * Verifies a signed application identity certificate (.syekey) and uses it to sign outgoing HTTP
 * requests. The certificate is either passed in or found as an embedded resource, then split into
 * header, payload and signature. The signature is checked with Ed25519 against a key from
 * LisansPublicKeys, and the payload is matched against the host assembly name. The payload's
 * masked secret is XOR-unmasked into a 32-byte HMAC key. The identity and that key are stored
 * together in static fields under one lock. The first identity read or request signing runs the
 * resource scan once, and signing then adds identity headers and an HMAC-SHA256 signature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>Doğrulanmış uygulama kimliği (.syekey).</summary>
    public sealed class PelralixVerifiedAppIdentity
    {
        public Guid AppId { get; set; }
        public string KeyId { get; set; } = string.Empty;
        public string AppCode { get; set; } = string.Empty;
        /// <summary>
        /// Copied as-is from the payload's platform byte; nothing here checks its value.
        /// </summary>
        public byte Platform { get; set; }
        public Guid VerId { get; set; }
        public string VerNo { get; set; } = string.Empty;
        public long VerOrder { get; set; }
        /// <summary>
        /// Unlike the string properties above it, this has no empty default and stays null when the
        /// payload has no hostAsm.
        /// </summary>
        public string HostAsm { get; set; }
        /// <summary>İsteklerde X-PELRALIX-KeyId olarak gönderilen tanımlayıcı (KeyId alanından ayrıdır).</summary>
        public string ApiKeyId { get; set; } = string.Empty;
        /// <summary>
        /// Holds the payload's own List cast to a read-only interface, or an empty array when the
        /// payload has none.
        /// </summary>
        public IReadOnlyList<string> AllowedPackages { get; set; } = Array.Empty<string>();
    }

    /// <summary>Gömülü .syekey sertifikası eksik, geçersiz ya da bu uygulamaya ait değilse fırlatılır.</summary>
    public sealed class PelralixUnauthorizedHostException : UnauthorizedAccessException
    {
        /// <summary>
        /// Holds one of the fixed SYEKEY_* codes raised by the guard. Because the type derives from
        /// UnauthorizedAccessException, handlers for that base type also catch it.
        /// </summary>
        public string ErrorCode { get; }

        public PelralixUnauthorizedHostException(string errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    /// <summary>
    /// .syekey = Ed25519 ile imzalı uygulama kimlik sertifikası.
    /// Yüklü derlemelerin gömülü kaynaklarında otomatik aranır, imzası ve içeriği doğrulanır.
    /// İstek seviyesinde X-PELRALIX-* başlıkları: maskesi açılan türetilmiş anahtarla HMAC-SHA256 imzası eklenir.
    /// </summary>
    public static class PelralixAppIdentityGuard
    {
        /// <summary>
        /// This is sent as X-PELRALIX-Client on every request.
        /// </summary>
        public const string SdkVersion = "1.2.0";

        /// <summary>
        /// Guards the three fields below so the identity and its derived secret are always replaced
        /// and read as a pair.
        /// </summary>
        private static readonly object SyncObj = new object();
        private static PelralixVerifiedAppIdentity _verifiedIdentity;
        /// <summary>
        /// Unmasked HMAC-SHA256 key for request signing; it is set only together with
        /// _verifiedIdentity.
        /// </summary>
        private static byte[] _derivedApiSecret32;
        /// <summary>
        /// Becomes true once a scan has run or a certificate was loaded explicitly, after which the
        /// resource scan never runs again.
        /// </summary>
        private static bool _autoScanAttempted;

        /// <summary>Aktif, doğrulanmış uygulama kimliği; yüklü bir .syekey yoksa null.</summary>
        public static PelralixVerifiedAppIdentity AktifKimlik
        {
            get
            {
                // The first read may run the resource scan, so this getter can throw
                // PelralixUnauthorizedHostException when an embedded certificate fails
                // verification.
                EnsureAutoDiscovered();
                return _verifiedIdentity;
            }
        }

        /// <summary>Bir .syekey içeriğini imza ve içerik yönünden doğrulayıp kimliği saklar.</summary>
        public static PelralixVerifiedAppIdentity YukleVeDogrula(string pelralixKeyContent, Assembly hostAssembly = null)
        {
            if (string.IsNullOrWhiteSpace(pelralixKeyContent))
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_EMPTY", "Gömülü uygulama anahtar sertifikası (.syekey) boş.");
            }

            string body = pelralixKeyContent.Trim();
            // The "SYEKEY1." prefix is optional; text without it is parsed directly as the
            // three-part body.
            if (body.StartsWith("SYEKEY1.", StringComparison.Ordinal))
            {
                body = body.Substring("SYEKEY1.".Length);
            }

            // Expects header.payload.signature, each part base64url-encoded, as in a compact JWS.
            // Any other part count is rejected before anything is decoded.
            string[] parts = body.Split('.');
            if (parts.Length != 3)
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_FORMAT_INVALID", "Geçersiz .syekey sertifika biçimi.");
            }

            byte[] headerJsonBytes = PelralixEd25519Verifier.Base64UrlDecode(parts[0]);
            JwsHeaderDto header = PelralixTokenStorage.DeserializeObject<JwsHeaderDto>(Encoding.UTF8.GetString(headerJsonBytes));
            if (header == null || !string.Equals(header.alg, "EdDSA", StringComparison.Ordinal) || !string.Equals(header.typ, "SYEKEY1", StringComparison.Ordinal))
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_HEADER_INVALID", "Geçersiz .syekey üst bilgisi.");
            }

            // A null or blank kid in the header resolves to the default key, and an unknown kid
            // fails here.
            if (!LisansPublicKeys.TryGetPublicKey(header.kid, out byte[] publicKey) || publicKey == null)
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_UNKNOWN_KID", "Bilinmeyen .syekey imza anahtarı kimliği.");
            }

            // The signature covers the exact encoded text of the first two parts, not the decoded
            // JSON, so re-encoding either part breaks verification. It is checked before the
            // payload is parsed, so unsigned payload content is never trusted.
            byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            byte[] signatureBytes = PelralixEd25519Verifier.Base64UrlDecode(parts[2]);
            if (!PelralixEd25519Verifier.Verify(publicKey, signingInput, signatureBytes))
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_SIGNATURE_TAMPERED", ".syekey dijital imzası geçersiz veya dosya kurcalanmış!");
            }

            byte[] payloadJsonBytes = PelralixEd25519Verifier.Base64UrlDecode(parts[1]);
            PelralixKeyPayloadDto payload = PelralixTokenStorage.DeserializeObject<PelralixKeyPayloadDto>(Encoding.UTF8.GetString(payloadJsonBytes));
            // Both ids must parse as GUIDs, and appCode, apiKeyId and the masked secret must be
            // non-blank. Other fields such as keyId, verNo and hostAsm are optional.
            if (payload == null || !Guid.TryParse(payload.appId, out Guid appId) || !Guid.TryParse(payload.verId, out Guid verId) ||
                string.IsNullOrWhiteSpace(payload.appCode) || string.IsNullOrWhiteSpace(payload.apiKeyId) || string.IsNullOrWhiteSpace(payload.maskedDerivedSecret))
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_PAYLOAD_INVALID", ".syekey kimlik verisi eksik veya bozuk.");
            }

            // The name check runs only when the payload names a host and an assembly is available.
            // If neither an argument nor an entry assembly exists, the check is skipped.
            Assembly asm = hostAssembly ?? Assembly.GetEntryAssembly();
            if (!string.IsNullOrWhiteSpace(payload.hostAsm) && asm != null)
            {
                string myAsmName = asm.GetName().Name ?? string.Empty;
                if (!string.Equals(myAsmName, payload.hostAsm.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    throw new PelralixUnauthorizedHostException("SYEKEY_HOST_MISMATCH", "Bu SDK/DLL sertifikası yalnızca '" + payload.hostAsm + "' uygulaması için üretilmiştir ('" + myAsmName + "' içinde çalıştırılamaz).");
                }
            }

            // The decoded value must be 32 bytes because it is XOR-ed byte for byte with a 32-byte
            // SHA-256 result. Text that is not base64 throws FormatException here, not
            // PelralixUnauthorizedHostException.
            byte[] maskedBytes = Convert.FromBase64String(payload.maskedDerivedSecret.Trim());
            if (maskedBytes.Length != 32)
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_SECRET_INVALID", "Geçersiz türetilmiş anahtar uzunluğu.");
            }

            // The mask depends on appId and verId, so a secret copied into a certificate with
            // different ids unmasks to a different key.
            byte[] derivedSecret32 = UnmaskDerivedSecret(maskedBytes, appId, verId);
            PelralixVerifiedAppIdentity verified = new PelralixVerifiedAppIdentity
            {
                KeyId = payload.keyId ?? string.Empty,
                AppId = appId,
                AppCode = payload.appCode.Trim().ToUpperInvariant(),
                Platform = payload.platform,
                VerId = verId,
                VerNo = payload.verNo ?? "1.0.0",
                VerOrder = payload.verOrder,
                HostAsm = payload.hostAsm,
                ApiKeyId = payload.apiKeyId.Trim(),
                AllowedPackages = (IReadOnlyList<string>)payload.allowedPackages ?? Array.Empty<string>()
            };

            // Setting _autoScanAttempted here means an explicit load stops a later auto-scan from
            // replacing this identity.
            lock (SyncObj)
            {
                _verifiedIdentity = verified;
                _derivedApiSecret32 = derivedSecret32;
                _autoScanAttempted = true;
            }

            return verified;
        }

        /// <summary>Doğrulanmış kimliği döndürür; kimlik yoksa ya da uygulama kodu uyuşmazsa hata fırlatır.</summary>
        public static PelralixVerifiedAppIdentity DogrulaZorunlu(string beklenenUygulamaKodu = null)
        {
            // The scan may throw if an embedded certificate is invalid. A certificate that was
            // missing or could not be read leaves current null, which leads to SYEKEY_NOT_FOUND
            // below.
            EnsureAutoDiscovered();
            PelralixVerifiedAppIdentity current = _verifiedIdentity;
            if (current == null)
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_NOT_FOUND", "Uygulama içinde geçerli bir gömülü .syekey sertifikası bulunamadı. Bu SDK ve DLL'ler yalnızca Örnek Şirket otomasyonuna kayıtlı resmi sürümlerde çalışır.");
            }

            // A null or blank expected code skips the comparison, so any verified identity is
            // accepted. Otherwise the trimmed code is compared ignoring case.
            if (beklenenUygulamaKodu != null && !string.IsNullOrWhiteSpace(beklenenUygulamaKodu) && !string.Equals(current.AppCode, beklenenUygulamaKodu.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new PelralixUnauthorizedHostException("SYEKEY_APPCODE_MISMATCH", "Gömülü .syekey sertifikası '" + current.AppCode + "' uygulamasına ait, beklenen: '" + beklenenUygulamaKodu + "'.");
            }

            return current;
        }

        /// <summary>Sunucuya giden HTTP isteğini HMAC-SHA256 ile imzalar.</summary>
        internal static void ImzalaHttpIstek(HttpRequestMessage request, string pathAndQuery, byte[] bodyBytes)
        {
            EnsureAutoDiscovered();

            // Removing first keeps the client header single-valued when the same request object is
            // signed more than once.
            request.Headers.Remove("X-PELRALIX-Client");
            request.Headers.TryAddWithoutValidation("X-PELRALIX-Client", SdkVersion);

            PelralixVerifiedAppIdentity identity;
            byte[] secret;
            lock (SyncObj)
            {
                identity = _verifiedIdentity;
                secret = _derivedApiSecret32;
            }

            // Without a verified identity and a 32-byte secret the request is sent with only the
            // client header, unsigned and with no error.
            if (identity == null || secret == null || secret.Length != 32)
            {
                return;
            }

            // The timestamp is in whole Unix seconds, and together with the random nonce it makes
            // each signature unique for the server's replay checks.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            byte[] nonceBytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonceBytes);
            }

            // 16 random bytes become 32 lowercase hex characters.
            StringBuilder nonceSb = new StringBuilder(32);
            for (int i = 0; i < nonceBytes.Length; i++)
            {
                nonceSb.Append(nonceBytes[i].ToString("x2"));
            }

            string nonce = nonceSb.ToString();
            // A null body is hashed as an empty byte array, so GET requests still carry a body
            // hash.
            string bodySha256 = PelralixEd25519Verifier.ComputeSha256HexLower(bodyBytes ?? Array.Empty<byte>());
            // Five newline-joined fields: the upper-cased method (e.g. "GET"), pathAndQuery
            // exactly as the caller passed it, timestamp, nonce and body hash. The server must
            // rebuild this same string byte for byte for the HMAC to match.
            string canonical = string.Format("{0}\n{1}\n{2}\n{3}\n{4}", request.Method.Method.ToUpperInvariant(), pathAndQuery, timestamp, nonce, bodySha256);

            byte[] sigBytes;
            using (HMACSHA256 hmac = new HMACSHA256(secret))
            {
                sigBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
            }

            string signature = PelralixEd25519Verifier.Base64UrlEncode(sigBytes);

            // These headers are added without removing earlier values, unlike the client header
            // above.
            request.Headers.TryAddWithoutValidation("X-PELRALIX-KeyId", identity.ApiKeyId);
            request.Headers.TryAddWithoutValidation("X-PELRALIX-AppId", identity.AppId.ToString("D"));
            request.Headers.TryAddWithoutValidation("X-PELRALIX-VerId", identity.VerId.ToString("D"));
            request.Headers.TryAddWithoutValidation("X-PELRALIX-Timestamp", timestamp.ToString());
            request.Headers.TryAddWithoutValidation("X-PELRALIX-Nonce", nonce);
            request.Headers.TryAddWithoutValidation("X-PELRALIX-Signature", signature);
        }

        private static void EnsureAutoDiscovered()
        {
            // A lock-free fast path for the common case. The check is repeated inside the lock so
            // only one thread ever scans.
            if (_autoScanAttempted)
            {
                return;
            }

            lock (SyncObj)
            {
                if (_autoScanAttempted)
                {
                    return;
                }

                // Set before scanning, so a missing, unreadable or invalid certificate is not
                // searched for again on later calls.
                _autoScanAttempted = true;

                try
                {
                    // The entry assembly goes first and so wins when several assemblies embed a
                    // certificate.
                    List<Assembly> candidates = new List<Assembly>();
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    if (entryAssembly != null)
                    {
                        candidates.Add(entryAssembly);
                    }

                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Dynamic assemblies are skipped, and Contains keeps the entry assembly
                        // from being added twice.
                        if (a == null || a.IsDynamic || candidates.Contains(a))
                        {
                            continue;
                        }

                        string aName = a.GetName().Name ?? string.Empty;
                        // Assemblies whose names begin with "System" or "Microsoft", the core
                        // library names and this SDK's own assembly are not searched.
                        if (aName.StartsWith("System", StringComparison.Ordinal) ||
                            aName.StartsWith("Microsoft", StringComparison.Ordinal) ||
                            aName.Equals("mscorlib", StringComparison.Ordinal) ||
                            aName.Equals("netstandard", StringComparison.Ordinal) ||
                            aName.Equals("PELRALIX.Client.Sdk", StringComparison.Ordinal))
                        {
                            continue;
                        }

                        candidates.Add(a);
                    }

                    foreach (Assembly asm in candidates)
                    {
                        string[] resNames;
                        try
                        {
                            // An assembly that throws while listing its resources is skipped
                            // rather than ending the scan.
                            resNames = asm.GetManifestResourceNames();
                        }
                        catch
                        {
                            continue;
                        }

                        // Only the first resource name ending in ".syekey" (any case) in each
                        // assembly is tried.
                        string pelralixKeyResName = resNames.FirstOrDefault(r => r.EndsWith(".syekey", StringComparison.OrdinalIgnoreCase));
                        if (pelralixKeyResName != null)
                        {
                            using (Stream resStream = asm.GetManifestResourceStream(pelralixKeyResName))
                            {
                                if (resStream != null)
                                {
                                    using (StreamReader sr = new StreamReader(resStream, Encoding.UTF8))
                                    {
                                        // The host check uses the entry assembly when there is
                                        // one, so a certificate embedded in a library is matched
                                        // against the running application. Verification runs while
                                        // SyncObj is held; C# locks are re-entrant, so its own
                                        // lock on SyncObj does not block. The scan stops at the
                                        // first readable certificate.
                                        YukleVeDogrula(sr.ReadToEnd(), entryAssembly ?? asm);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (PelralixUnauthorizedHostException)
                {
                    throw;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The mask is the SHA-256 of a fixed-format string built from both GUIDs, and it is XOR-ed
        /// byte for byte with the masked value. Because XOR is its own inverse, masking with the
        /// same ids yields the stored value and unmasking recovers the secret.
        /// </summary>
        private static byte[] UnmaskDerivedSecret(byte[] masked32, Guid appId, Guid verId)
        {
            byte[] maskKey;
            using (SHA256 sha = SHA256.Create())
            {
                // The "N" format writes each GUID as 32 hex digits without hyphens, so the hashed
                // text is stable for a given pair of ids.
                maskKey = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Format("SYEKEY1-MASK|{0:N}|{1:N}|PELRALIX2026", appId, verId)));
            }

            byte[] derived = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                derived[i] = (byte)(masked32[i] ^ maskKey[i]);
            }

            return derived;
        }

        /// <summary>
        /// Member names match the header's JSON keys (alg, typ, kid), which are read through
        /// PelralixTokenStorage.DeserializeObject.
        /// </summary>
        [DataContract]
        private sealed class JwsHeaderDto
        {
            [DataMember(Name = "alg")] public string alg { get; set; }
            [DataMember(Name = "typ")] public string typ { get; set; }
            [DataMember(Name = "kid")] public string kid { get; set; }
        }

        /// <summary>
        /// Maps the signed payload's JSON keys. Missing string fields stay null and missing numbers
        /// stay 0.
        /// </summary>
        [DataContract]
        private sealed class PelralixKeyPayloadDto
        {
            [DataMember(Name = "v")] public int v { get; set; }
            [DataMember(Name = "keyId")] public string keyId { get; set; }
            [DataMember(Name = "appId")] public string appId { get; set; }
            [DataMember(Name = "appCode")] public string appCode { get; set; }
            [DataMember(Name = "platform")] public byte platform { get; set; }
            [DataMember(Name = "verId")] public string verId { get; set; }
            [DataMember(Name = "verNo")] public string verNo { get; set; }
            [DataMember(Name = "verOrder")] public long verOrder { get; set; }
            [DataMember(Name = "hostAsm")] public string hostAsm { get; set; }
            [DataMember(Name = "apiKeyId")] public string apiKeyId { get; set; }
            [DataMember(Name = "maskedDerivedSecret")] public string maskedDerivedSecret { get; set; }
            [DataMember(Name = "allowedPackages")] public List<string> allowedPackages { get; set; }
        }
    }
}
