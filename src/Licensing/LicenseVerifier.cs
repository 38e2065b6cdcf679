/*
 * Defines the outcome of a license check and the verifier that produces it. VerifyLicense parses
 * the key into raw payload bytes and a signature, inflates and parses the payload, picks the
 * public key by the payload's KeyId and checks the signature over the raw bytes before any field
 * is acted on. Every parse, lookup, signature, extension or issue-time failure gives the same
 * generic invalid result with no payload; only expiry and hardware mismatch get their own reason
 * codes and carry the parsed payload.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Licensing
{
    /// <summary>
    /// IsValid stays true during the grace period; IsInGrace and the ExpiredButValid status mark
    /// that case.
    /// </summary>
    internal sealed class LicenseCheckResult
    {
        internal bool IsValid { get; set; }
        internal LicenseState2 Status { get; set; }
        internal string Reason { get; set; }
        internal LicenseRecord License { get; set; }
        internal bool IsInGrace { get; set; }
    }

    // Offline verification: ECDSA P-256 signature with SHA-256 over the exact payload bytes, checked against the
    // public key of the payload's key generation; then product, issue time, expiry plus grace days and the
    // machine binding are checked.
    internal sealed class LicenseVerifier
    {
        /// <summary>
        /// Public keys indexed by the payload's KeyId.
        /// </summary>
        private readonly IReadOnlyDictionary<int, byte[]> _publicKeys;
        private readonly Func<DateTimeOffset> _clock;

        internal LicenseVerifier(IReadOnlyDictionary<int, byte[]> publicKeys, Func<DateTimeOffset> clock = null)
        {
            _publicKeys = publicKeys;
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        internal LicenseCheckResult VerifyLicense(string licenseKey, HardwareFingerprint fingerprint)
        {
            byte[] raw; byte[] sig;
            if (!LicenseKeyCodec.TryParseLicenseKey(licenseKey, out raw, out sig)) return Fail();
            LicenseRecord payload;
            // Inflate or JSON failures become the generic invalid result.
            try { payload = LicenseRecord.FromJson(LicenseKeyCodec.Inflate(raw)); }
            catch { return Fail(); }
            if (payload == null || payload.Version != 1 || payload.KeyId < 0 || payload.Product.Length == 0) return Fail();
            byte[] pub;
            if (!_publicKeys.TryGetValue(payload.KeyId, out pub)) return Fail();
            // The signature covers the raw bytes exactly as carried in the key, before inflation.
            if (!Verify(pub, raw, sig)) return Fail();
            if (!string.Equals(payload.Extension, "RalvoTia.tia-import", StringComparison.Ordinal)) return Fail();

            long now = _clock().ToUnixTimeSeconds();
            // A future issue time is rejected, with no clock tolerance.
            if (payload.IssuedAt > now) return Fail();
            // Expires of 0 or less means a perpetual license with no expiry or grace check.
            bool subscription = payload.Expires > 0;
            // Example: Expires = 1,000,000 and GraceDays = 7 give 1,000,000 + 7 × 86,400 =
            // 1,604,800; a negative GraceDays counts as 0.
            long deadline = payload.Expires + (long)Math.Max(payload.GraceDays, 0) * 86400L;
            if (subscription && now > deadline) return new LicenseCheckResult { IsValid = false, Status = LicenseState2.Expired, Reason = "LICENSE_EXPIRED", License = payload };
            // Checked after expiry, so an expired license on the wrong machine reports
            // LICENSE_EXPIRED.
            if (!MachineIdentity.MeetsThreshold(payload.Parts, fingerprint, payload.MatchLevel))
                return new LicenseCheckResult { IsValid = false, Status = LicenseState2.Invalid, Reason = "LICENSE_HWID_MISMATCH", License = payload };
            // A time after Expires but not after the deadline is still valid, in grace.
            bool inGrace = subscription && now > payload.Expires;
            return new LicenseCheckResult { IsValid = true, Status = inGrace ? LicenseState2.ExpiredButValid : LicenseState2.Valid, License = payload, IsInGrace = inGrace };
        }

        private static LicenseCheckResult Fail()
        {
            return new LicenseCheckResult { IsValid = false, Status = LicenseState2.Invalid, Reason = "LICENSE_INVALID" };
        }

        private static bool Verify(byte[] pub, byte[] payload, byte[] sig)
        {
            try
            {
                // Any exception while importing the key or verifying counts as a failed signature.
                using (CngKey key = CngKey.Import(LicenseKeyCodec.BuildEccPublicBlob(pub, 827540293U), CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                    return ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }
    }
}
