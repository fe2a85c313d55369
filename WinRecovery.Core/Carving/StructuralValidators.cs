using System;
using WinRecovery.Core;

namespace WinRecovery.Carving
{
    /// <summary>Carving ile bulunan dosyalar için kurtarılabilirlik derecesi.</summary>
    public static class StructuralValidators
    {
        /// <summary>
        /// High: the header bytes match and the file's own structure gave its size. Medium: only one
        /// of the two holds (the header matches, or the header could not be seen but a size was
        /// read). Low: neither a size nor the header. Impossible: no signature, or the bytes at the
        /// offset are not the signature's header.
        /// </summary>
        public static RecoveryPriority EvaluateCarvedRecovery(SignatureLibrary.Signature sig, long structuralSize, byte[] header, int headerLength)
        {
            if (sig == null) return RecoveryPriority.Impossible;

            bool sized = structuralSize > 0;
            if (header == null || headerLength < sig.HeaderOffset + sig.Header.Length)
            {
                return sized ? RecoveryPriority.Medium : RecoveryPriority.Low;
            }

            if (!header.AsSpan(sig.HeaderOffset, sig.Header.Length).SequenceEqual(sig.Header))
            {
                return RecoveryPriority.Impossible;
            }

            return sized ? RecoveryPriority.High : RecoveryPriority.Medium;
        }
    }
}
