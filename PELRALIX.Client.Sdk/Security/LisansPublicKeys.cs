/*
 * Holds the Ed25519 public keys that .syekey signatures are checked against, keyed by key id. The
 * keys live in one process-wide dictionary that starts with a single built-in entry. Lookups and
 * run-time registrations share one lock, so a key registered later is used by every verification
 * that follows.
 */
using System;
using System.Collections.Generic;

namespace PELRALIX.Client.Sdk.Security
{
    /// <summary>Bilinen public anahtar kimlikleri (kid -> Ed25519 raw 32 bayt).</summary>
    public static class LisansPublicKeys
    {
        public const string DefaultKid = "pelralix-ed25519-2026-01";
        /// <summary>
        /// Ids are compared ordinally, so they are case-sensitive. Ids are trimmed on both lookup
        /// and registration, so " a " and "a" find the same entry.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Keys = new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            { DefaultKid, Convert.FromBase64String("bRh7QIsg1lsYPI5+axi9b2/HNwrFyYRA/BwYr3eXcpE=") }
        };
        private static readonly object SyncRoot = new object();

        public static bool TryGetPublicKey(string kid, out byte[] publicKey)
        {
            // A null or blank kid falls back to DefaultKid, so a certificate header without a kid
            // is checked against the built-in key.
            string key = kid == null || string.IsNullOrWhiteSpace(kid) ? DefaultKid : kid.Trim();
            lock (SyncRoot)
            {
                return Keys.TryGetValue(key, out publicKey);
            }
        }

        /// <summary>
        /// Blank arguments, or a key that decodes to anything other than 32 bytes, return silently
        /// and register nothing. Text that is not base64 throws FormatException. Registering an id
        /// that already exists replaces its key.
        /// </summary>
        public static void RegisterPublicKey(string kid, string publicKeyBase64)
        {
            if (string.IsNullOrWhiteSpace(kid) || string.IsNullOrWhiteSpace(publicKeyBase64))
            {
                return;
            }

            byte[] raw = Convert.FromBase64String(publicKeyBase64.Trim());
            if (raw.Length != 32)
            {
                return;
            }

            lock (SyncRoot)
            {
                Keys[kid.Trim()] = raw;
            }
        }
    }
}
