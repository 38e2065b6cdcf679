/*
 * Keeps license keys, a blocked-key set and a clock high-water mark as small files under a machine
 * root and a user root, each file being a 4-byte tag, a scope byte and a DPAPI blob. Every write
 * goes through TryWriteProtected, which writes a temp file and moves it into place; license keys
 * and the blocked list try the machine root before the user root. Every read goes through
 * TryReadBytes, which rejects a wrong tag and picks the DPAPI scope from the stored byte. License
 * keys and the blocked set are cached after the first read, so on-disk changes made elsewhere are
 * seen only after ClearCache. GetStoreSignature yields a string that changes whenever those files
 * change, so it can be compared to decide when to clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    // Protected local license state. Files live under two roots:
    //   ProgramData\TiaAI  (machine scope)
    //   %LocalAppData%\TiaAI (user scope)
    // Each file stores a magic tag and a 1-byte scope tag followed by DPAPI ciphertext. Reads accept both scopes; writes prefer
    // the local-machine root.
    internal sealed class LicenseStore
    {
        internal const string LicenseFileName = "license.bin";
        internal const string StateFileName = "state.bin";
        internal const string BlockedFileName = "blocked.bin";

        // Per-product variants: "license-<slug>.bin". DPAPI-protected. The unslugged file holds the base product.
        private const string LicensePrefix = "license-";
        private const string LicenseSuffix = ".bin";

        /// <summary>
        /// Each file kind has its own tag, so a file copied under another kind's name fails the tag
        /// check and reads as missing.
        /// </summary>
        private static readonly byte[] Magic = new byte[] { 0x54, 0x49, 0x41, 0x4C }; // TIAL
        private static readonly byte[] StateMagic = new byte[] { 0x54, 0x49, 0x41, 0x53 }; // TIAS
        private static readonly byte[] BlockedMagic = new byte[] { 0x54, 0x49, 0x41, 0x42 }; // TIAB
        /// <summary>
        /// Used by CheckClockTampering: the clock may run up to 24 hours behind the stored
        /// high-water mark before it counts as tampering.
        /// </summary>
        private static readonly TimeSpan TimeSkew = TimeSpan.FromHours(24);

        // DPAPI scope byte values.
        private const byte ScopeLM = 0; // DataProtectionScope.LocalMachine
        private const byte ScopeCU = 1; // DataProtectionScope.CurrentUser

        private readonly string _machineDir;
        private readonly string _userDir;
        private readonly Func<DateTimeOffset> _clock;

        /// <summary>
        /// Null means not loaded yet; Blocked() fills it on first use and ClearCache resets it.
        /// </summary>
        private HashSet<string> _blocked;
        /// <summary>
        /// A slug is added here even when its lookup found nothing, so a missing license is cached
        /// as null and not re-read from disk on every call.
        /// </summary>
        private readonly HashSet<string> _licenseStatesLoaded = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _licenseStateCache = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Null roots fall back to folders under common application data and local application
        /// data; the clock parameter lets tests supply a fixed time.
        /// </summary>
        internal LicenseStore(string machineRoot = null, string userRoot = null, Func<DateTimeOffset> clock = null)
        {
            _machineDir = machineRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TiaAI");
            _userDir = userRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TiaAI");
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Accepts 1 to 64 characters of lowercase ASCII letters, digits and hyphens, with no
        /// leading hyphen: "pro-2" passes, "-pro" and "Pro" fail. A trailing or doubled hyphen is
        /// allowed.
        /// </summary>
        internal static bool IsValidProductSlug(string slug)
        {
            if (string.IsNullOrEmpty(slug) || slug.Length > 64) return false;
            for (int i = 0; i < slug.Length; i++)
            {
                char c = slug[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || (i > 0 && c == '-');
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>
        /// An empty slug maps to "license.bin"; "pro" maps to "license-pro.bin".
        /// </summary>
        private static string LicenseFileKey(string slug)
        {
            return slug.Length == 0 ? LicenseFileName : LicensePrefix + slug + LicenseSuffix;
        }

        internal void StoreLicense(string licenseKey, string slug = "")
        {
            // An empty slug skips validation and stores the base product; a null slug or null key
            // throws.
            if (slug.Length > 0 && !IsValidProductSlug(slug)) throw new System.ArgumentException("Invalid product slug.", "product");
            byte[] plain = Encoding.UTF8.GetBytes(licenseKey);
            string key = LicenseFileKey(slug);
            // The cache is updated only after a write succeeds, so a failed store leaves the
            // previously cached value in place.
            if (TryWriteProtected(_machineDir, key, Magic, plain, DataProtectionScope.LocalMachine))
            {
                _licenseStateCache[slug] = licenseKey;
                _licenseStatesLoaded.Add(slug);
                return;
            }
            if (TryWriteProtected(_userDir, key, Magic, plain, DataProtectionScope.CurrentUser))
            {
                _licenseStateCache[slug] = licenseKey;
                _licenseStatesLoaded.Add(slug);
                return;
            }
            // Reached only when both roots failed; the cache is unchanged.
            throw new IOException("No writable location for protected state.");
        }

        internal string LoadLicense(string slug = "")
        {
            // A cached null also returns here, without touching the disk.
            if (_licenseStatesLoaded.Contains(slug)) return _licenseStateCache[slug];
            string key = LicenseFileKey(slug);
            // A user file that is missing, has the wrong tag or cannot be decrypted reads as null,
            // and the machine copy is then tried.
            string value = TryReadProtected(_userDir, key, Magic) ?? TryReadProtected(_machineDir, key, Magic);
            _licenseStateCache[slug] = value;
            _licenseStatesLoaded.Add(slug);
            return _licenseStateCache[slug];
        }

        // Every product this installation holds a license for. The unslugged file is the base product,
        // other files are "license-<slug>.bin", and the tool's own "license-tia-import.bin" is not a product.
        // Each key is read through LoadLicense(slug), which reads the per-user copy first and falls back to the
        // machine one. Ordinal sorted, with the base first.
        internal IReadOnlyList<KeyValuePair<string, string>> ListLicenses()
        {
            var result = new List<KeyValuePair<string, string>>();
            // The base file is read on its own because "license.bin" does not match the
            // "license-*.bin" pattern used below.
            string baseKey = LoadLicense("");
            if (baseKey != null) result.Add(new KeyValuePair<string, string>("", baseKey));
            // A slug found in both roots becomes one entry, and the set supplies the ordinal
            // order.
            var slugs = new SortedSet<string>(StringComparer.Ordinal);
            CollectLicenseSlugs(_userDir, slugs);
            CollectLicenseSlugs(_machineDir, slugs);
            foreach (string slug in slugs)
            {
                string key = LoadLicense(slug);
                // A slug whose file exists but cannot be decrypted is left out of the result.
                if (key != null) result.Add(new KeyValuePair<string, string>(slug, key));
            }
            return result;
        }

        // Tolerant of an unreadable directory: license discovery must never throw.
        private static void CollectLicenseSlugs(string dir, System.Collections.Generic.ISet<string> into)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (string path in Directory.EnumerateFiles(dir, "license-*.bin"))
                {
                    string name = Path.GetFileName(path);
                    // Strips the prefix and the ".bin" suffix: "license-pro.bin" gives "pro".
                    string slug = name.Substring(LicensePrefix.Length, name.Length - LicensePrefix.Length - LicenseSuffix.Length);
                    // Uppercase or otherwise invalid slugs are skipped, as is the tool's own
                    // "tia-import" file.
                    if (IsValidProductSlug(slug) && slug != "tia-import") into.Add(slug);
                }
            }
            catch { }
        }

        // Deletes the product's stored license key from both roots.
        internal void DeleteLicense(string slug = "")
        {
            // The null is cached as loaded, so LoadLicense reports no license even if a file
            // delete below fails silently.
            _licenseStateCache[slug] = null;
            _licenseStatesLoaded.Add(slug);
            string key = LicenseFileKey(slug);
            Delete(Path.Combine(_userDir, key));
            Delete(Path.Combine(_machineDir, key));
        }

        // Forget the cached license keys and the blocked set so external edits to the state roots take effect.
        internal void ClearCache()
        {
            _licenseStatesLoaded.Clear();
            _licenseStateCache.Clear();
            // Forces Blocked() to re-read both roots on its next call.
            _blocked = null;
        }

        // Content marker over the state directories (name, size and modified time of every .bin except the
        // state and quota files).
        internal string GetStoreSignature()
        {
            var sb = new StringBuilder();
            foreach (string dir in new[] { _userDir, _machineDir })
            {
                // Each root adds its '|' even when missing, so a file moving from one root to the
                // other changes the signature.
                sb.Append('|');
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    var paths = new List<string>(Directory.EnumerateFiles(dir, "*.bin"));
                    // Sorting makes the signature independent of the order the file system
                    // enumerates.
                    paths.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (string path in paths)
                    {
                        string name = Path.GetFileName(path);
                        // These two files are rewritten by clock and quota bookkeeping and would
                        // otherwise change the signature without any license change.
                        if (name == StateFileName || name == QuotaTracker.QuotaFileName) continue;
                        var info = new FileInfo(path);
                        sb.Append(name).Append(':').Append(info.Length).Append(':')
                          .Append(info.LastWriteTimeUtc.Ticks).Append(';');
                    }
                }
                catch { }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Expects "LIC-" followed by four groups of four uppercase letters or digits joined by
        /// hyphens, 23 characters in all; a null key throws.
        /// </summary>
        internal static bool IsValidLicenseKey(string key)
        {
            if (key.Length != 23 || !key.StartsWith("LIC-", StringComparison.Ordinal)) return false;
            for (int i = 4; i < key.Length; i++)
            {
                char c = key[i];
                // Hyphens must sit at indices 8, 13 and 18, where (i - 3) is a multiple of 5; for
                // i = 4, (4 - 3) % 5 = 1, so it must be a letter or digit.
                bool separator = (i - 3) % 5 == 0;
                bool digit = c >= '0' && c <= '9';
                bool upper = c >= 'A' && c <= 'Z';
                if (separator ? c != '-' : (!digit && !upper)) return false;
            }
            return true;
        }

        internal bool IsBlocked(string key)
        {
            // An empty key is never blocked and does not trigger loading the set.
            return key.Length > 0 && Blocked().Contains(key);
        }

        internal void SetBlocked(string key, bool blocked)
        {
            if (key.Length == 0) return;
            // Works on a copy; if Add or Remove reports no change, nothing is cached or written.
            var current = new HashSet<string>(Blocked(), StringComparer.Ordinal);
            if (!(blocked ? current.Add(key) : current.Remove(key))) return;
            _blocked = current;
            // An empty set deletes the file from both roots instead of writing an empty list.
            if (current.Count == 0)
            {
                Delete(Path.Combine(_userDir, BlockedFileName));
                Delete(Path.Combine(_machineDir, BlockedFileName));
                return;
            }
            // Stored as sorted, newline-separated UTF-8 text, so the same set always produces the
            // same plaintext.
            var sorted = new List<string>(current);
            sorted.Sort(StringComparer.Ordinal);
            byte[] plain = Encoding.UTF8.GetBytes(string.Join("\n", sorted.ToArray()));
            if (TryWriteProtected(_machineDir, BlockedFileName, BlockedMagic, plain, DataProtectionScope.LocalMachine))
            {
                // After a machine write the user copy is removed, so Blocked() cannot merge an
                // older user list back in.
                Delete(Path.Combine(_userDir, BlockedFileName));
                return;
            }
            if (!TryWriteProtected(_userDir, BlockedFileName, BlockedMagic, plain, DataProtectionScope.CurrentUser))
                throw new IOException("No writable location for protected state.");
        }

        /// <summary>
        /// Returns the union of both roots' lists, with entries trimmed and blank lines dropped.
        /// </summary>
        private HashSet<string> Blocked()
        {
            if (_blocked != null) return _blocked;
            var merged = new HashSet<string>(StringComparer.Ordinal);
            foreach (string dir in new[] { _userDir, _machineDir })
            {
                string text = TryReadProtected(dir, BlockedFileName, BlockedMagic);
                if (text == null) continue;
                foreach (string raw in text.Split('\n'))
                {
                    string k = raw.Trim();
                    if (k.Length > 0) merged.Add(k);
                }
            }
            return _blocked = merged;
        }

        // Clock-rollback defense. The machine HIGH-WATER MARK only moves forward.
        internal bool CheckClockTampering()
        {
            long now = _clock().UtcTicks;
            // Uses the later of the two roots' marks; a missing or unreadable file counts as 0,
            // meaning no mark.
            long highWater = Math.Max(StateTicks(_userDir) ?? 0, StateTicks(_machineDir) ?? 0);
            // Example: mark at 10:00 on day 2; now 09:00 day 2 is 1 hour behind and not tampered,
            // while 09:00 day 1 is 25 hours behind and is tampered.
            bool tampered = highWater > 0 && now < highWater - TimeSkew.Ticks;
            // The mark is written only when the clock has passed it, so a clock within the 24-hour
            // tolerance or a tampered result never moves it back.
            if (!tampered && now > highWater)
            {
                byte[] data = BitConverter.GetBytes(now);
                // Both roots are written, each with its own scope; the results are ignored.
                TryWriteProtected(_userDir, StateFileName, StateMagic, data, DataProtectionScope.CurrentUser);
                TryWriteProtected(_machineDir, StateFileName, StateMagic, data, DataProtectionScope.LocalMachine);
            }
            return tampered;
        }

        private long? StateTicks(string dir)
        {
            byte[] data = TryReadBytes(dir, StateFileName, StateMagic);
            // Anything that is not exactly 8 bytes is treated as no mark.
            if (data == null || data.Length != 8) return null;
            return BitConverter.ToInt64(data, 0);
        }

        /// <summary>
        /// Builds tag, one scope byte, then ciphertext; the scope byte lets TryReadBytes decrypt
        /// with the same scope.
        /// </summary>
        private static bool TryWriteProtected(string dir, string fileName, byte[] magic, byte[] plain, DataProtectionScope scope)
        {
            try
            {
                byte[] cipher = ProtectedData.Protect(plain, null, scope);
                byte[] blob = new byte[magic.Length + 1 + cipher.Length];
                Buffer.BlockCopy(magic, 0, blob, 0, magic.Length);
                blob[magic.Length] = scope == DataProtectionScope.LocalMachine ? ScopeLM : ScopeCU;
                Buffer.BlockCopy(cipher, 0, blob, magic.Length + 1, cipher.Length);
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, fileName);
                string tmp = path + ".tmp";
                // Writing to ".tmp" first means the target is either the old file, absent, or the
                // complete new file, never a partly written one.
                File.WriteAllBytes(tmp, blob);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch
            {
                // DPAPI, I/O and access failures all become false rather than an exception.
                return false;
            }
        }

        private static string TryReadProtected(string dir, string fileName, byte[] magic)
        {
            byte[] bytes = TryReadBytes(dir, fileName, magic);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        private static byte[] TryReadBytes(string dir, string fileName, byte[] magic)
        {
            try
            {
                string path = Path.Combine(dir, fileName);
                if (!File.Exists(path)) return null;
                byte[] blob = File.ReadAllBytes(path);
                // Needs at least the tag, the scope byte and one byte of ciphertext.
                if (blob.Length < magic.Length + 2) return null;
                for (int i = 0; i < magic.Length; i++)
                    if (blob[i] != magic[i]) return null;
                // Any scope byte other than 0 is read as CurrentUser.
                DataProtectionScope scope = blob[magic.Length] == ScopeLM ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
                byte[] cipher = new byte[blob.Length - magic.Length - 1];
                Buffer.BlockCopy(blob, magic.Length + 1, cipher, 0, cipher.Length);
                // Unprotect throws for data protected for another user or machine; that exception
                // becomes null below.
                return ProtectedData.Unprotect(cipher, null, scope);
            }
            catch
            {
                return null;
            }
        }

        private static void Delete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
