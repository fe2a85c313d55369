using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>Ed25519 (RFC 8032) imza doğrulaması ve base64url / SHA-256 yardımcıları.</summary>
    public static class PelralixEd25519Verifier
    {
        /// <summary>Uzunluğu hatalı anahtar veya imza hata fırlatmaz, false döner.</summary>
        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            if (publicKey == null || publicKey.Length != Ed25519.PublicKeySize || signature == null || signature.Length != Ed25519.SignatureSize || message == null)
            {
                return false;
            }

            try
            {
                return Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Dolgu (=) isteğe bağlıdır; base64 olmayan metin FormatException fırlatır.</summary>
        public static byte[] Base64UrlDecode(string input)
        {
            string s = (input ?? string.Empty).Trim().TrimEnd('=').Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }

            return Convert.FromBase64String(s);
        }

        /// <summary>Dolgusuz base64url.</summary>
        public static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data ?? Array.Empty<byte>()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static string ComputeSha256HexLower(byte[] data)
        {
            return Convert.ToHexStringLower(SHA256.HashData(data ?? Array.Empty<byte>()));
        }
    }
}
