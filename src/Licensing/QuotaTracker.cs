/*
 * Enforces a per-operation file cap from GetFileLimit and a cooldown between operations. Reserve
 * checks the planned cost and, under _guard, registers an in-memory lease under a new id;
 * CommitFiles and StartImport find a lease by id or fall back to the most recently touched one,
 * and Refresh stores it in an AsyncLocal so ReserveImportFiles, WouldExceed and ClearCurrent act
 * on the current async flow's operation. Committing files moves a tick watermark forward and saves
 * it to quota.bin; RemainingLockTime reports cooldown until LeaseDuration past that watermark, and
 * full lock time while any committed lease is still held. Sweep drops leases idle longer than
 * OperationTtl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace Licensing
{
    // Limits the files written per export and import operation and holds a lease after each one: a new operation
    // is refused with a cooldown until the lease has expired. The lease time is kept in a DPAPI-protected tick file.
    internal sealed class QuotaTracker
    {
        /// <summary>
        /// LicenseStore leaves this name out of its store signature.
        /// </summary>
        internal const string QuotaFileName = "quota.bin";
        internal const string ImportKind = "import";
        internal const string ExportKind = "export";
        // An in-flight export/import holds a 15-minute lock.
        internal static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(15);
        /// <summary>
        /// A lease not touched for longer than this is removed by Sweep.
        /// </summary>
        internal static readonly TimeSpan OperationTtl = TimeSpan.FromHours(1);
        private static readonly byte[] Magic = new byte[] { 0x54, 0x49, 0x41, 0x51 }; // TIAQ

        private readonly string _machineDir;
        private readonly Func<DateTimeOffset> _clock;
        private readonly object _guard = new object();
        private readonly Dictionary<string, OperationState> _leases = new Dictionary<string, OperationState>(StringComparer.Ordinal);
        /// <summary>
        /// Each async flow sees its own current lease; Refresh sets it and ClearCurrent clears it.
        /// </summary>
        private readonly AsyncLocal<OperationState> _current = new AsyncLocal<OperationState>();
        /// <summary>
        /// Latest committed tick held in memory, read and written through Interlocked and combined
        /// with the value in quota.bin.
        /// </summary>
        private long _watermark;

        private sealed class OperationState
        {
            internal string Id = "";
            internal string Kind = ExportKind;
            /// <summary>
            /// Set on temporary leases built by CommitFiles and StartImport that are never added to
            /// _leases.
            /// </summary>
            internal bool IsFresh;
            internal int FileCount;
            internal bool IsCommitted;
            internal DateTimeOffset LastTouched;
            internal readonly HashSet<string> Files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        internal QuotaTracker(string machineRoot = null, Func<DateTimeOffset> clock = null)
        {
            // Despite the parameter name, the default is under local application data, and the
            // file is protected with CurrentUser scope.
            _machineDir = machineRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TiaAI");
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        internal static int GetFileLimit()
        {
            return 10;
        }

        internal object Reserve(string requestedKind, int carriedQuotaUsed, IReadOnlyList<KeyValuePair<string, int>> plannedFiles, string licenseKey)
        {
            // A null plan costs limit + 1, so it is always denied. Example: carried 3 plus planned
            // 4 and 5 gives 12, over 10, denied.
            int cost = Math.Max(0, carriedQuotaUsed) + (plannedFiles == null ? GetFileLimit() + 1 : PlannedCost(plannedFiles));
            int limit = GetFileLimit();
            // Anything other than "import", compared case-insensitively, becomes export.
            string kind = ProtocolKind(requestedKind);
            if (cost > limit)
                return LicenseResult.DenyLimited("LICENSE_LIMIT_EXCEEDED", licenseKey, limit, cost, kind).ToTuple();

            lock (_guard)
            {
                DateTimeOffset now = _clock();
                Sweep(now);
                // Holds the remaining cooldown; any value means a new operation is refused.
                TimeSpan? expired = RemainingLockTime(now);
                if (expired.HasValue) return LicenseResult.Cooldown(licenseKey, expired.Value, LeaseDuration).ToTuple();

                // A fresh lease is not committed, so it does not by itself lock out others until
                // files are committed.
                var lease = new OperationState { Id = Guid.NewGuid().ToString("N"), Kind = kind, LastTouched = now };
                _leases[lease.Id] = lease;
                return new ReservationResult<bool, bool, string, string, int, int, int>(true, false, lease.Id, kind, cost, limit, (int)LeaseDuration.TotalSeconds);
            }
        }

        internal object Release(string operationId)
        {
            lock (_guard)
            {
                OperationState lease;
                // An unknown or empty id is ignored, and success is returned either way.
                if (!string.IsNullOrEmpty(operationId) && _leases.TryGetValue(operationId, out lease))
                {
                    _leases.Remove(operationId);
                    // Releasing a committed lease moves the watermark forward to now, so the
                    // cooldown runs from the release.
                    if (lease.IsCommitted) Touch(_clock(), force: false);
                }
            }
            return new SuccessResponse<bool>(true);
        }

        // Counts the files about to be written against the operation's limit.
        internal LicenseResult CommitFiles(string operationId, IReadOnlyList<KeyValuePair<string, int>> files, string licenseKey)
        {
            lock (_guard)
            {
                DateTimeOffset now = _clock();
                Sweep(now);
                // Without a matching id, this can return the latest lease belonging to another
                // operation.
                OperationState lease = Lookup(operationId);
                // A null file list is always denied, reported as one over the limit on top of the
                // lease's count.
                if (files == null) return LicenseResult.DenyLimited("LICENSE_LIMIT_EXCEEDED", licenseKey, GetFileLimit(), (lease == null ? 0 : lease.FileCount) + GetFileLimit() + 1, ExportKind);
                if (lease == null)
                {
                    int cost = PlannedCost(files);
                    int limit = GetFileLimit();
                    if (cost > limit) return LicenseResult.DenyLimited("LICENSE_LIMIT_EXCEEDED", licenseKey, limit, cost, ExportKind);
                    TimeSpan? expired = RemainingLockTime(now);
                    if (expired.HasValue) return LicenseResult.Cooldown(licenseKey, expired.Value, LeaseDuration);
                    // This temporary lease is not stored in _leases; it survives only as the
                    // current async flow's lease after Refresh.
                    lease = new OperationState { Id = "", Kind = ExportKind, IsFresh = true, LastTouched = now };
                }

                int delta = 0;
                // Paths are compared normalized and case-insensitively, against both this call and
                // earlier ones. Example: with "C:\a\x.txt" already counted, a call listing
                // "c:\a\x.txt" (2) and "C:\a\y.txt" (3) twice adds 3.
                var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, int> file in files)
                {
                    string path = NormalizePath(file.Key);
                    if (!lease.Files.Contains(path) && counted.Add(path)) delta += Math.Max(0, file.Value);
                }

                // A denial leaves the lease's count and file set unchanged.
                if (lease.FileCount + delta > GetFileLimit())
                    return LicenseResult.DenyLimited("LICENSE_LIMIT_EXCEEDED", licenseKey, GetFileLimit(), lease.FileCount + delta, ExportKind);

                lease.FileCount += delta;
                lease.Files.UnionWith(counted);
                Refresh(lease, now);
                // An empty list only refreshes; any non-empty list commits, even when every file
                // was already counted and delta is 0.
                if (files.Count > 0) Commit(lease, now);
                return LicenseResult.Allow();
            }
        }

        internal LicenseResult StartImport(string operationId, string licenseKey)
        {
            lock (_guard)
            {
                DateTimeOffset now = _clock();
                Sweep(now);
                OperationState lease = Lookup(operationId);
                if (lease == null)
                {
                    TimeSpan? expired = RemainingLockTime(now);
                    if (expired.HasValue) return LicenseResult.Cooldown(licenseKey, expired.Value, LeaseDuration);
                    // No file count is checked here; import files are counted later by
                    // ReserveImportFiles against the current lease.
                    lease = new OperationState { Id = "", Kind = ImportKind, IsFresh = true, LastTouched = now };
                }
                Refresh(lease, now);
                return LicenseResult.Allow();
            }
        }

        internal void FinishOperation(string operationId)
        {
            lock (_guard)
            {
                DateTimeOffset now = _clock();
                OperationState lease = Lookup(operationId);
                if (lease != null) Refresh(lease, now);
            }
        }

        internal object ReserveImportFiles(Func<int> countFiles, string licenseKey)
        {
            // Only works after Refresh has set a lease in this async flow; otherwise null is
            // returned and nothing is counted.
            OperationState lease = _current.Value;
            if (lease == null) return null;
            int count;
            try
            {
                count = Math.Max(0, countFiles());
            }
            catch
            {
                // A failure while counting is treated as one over the limit, so the request is
                // denied.
                count = GetFileLimit() + 1;
            }
            lock (_guard)
            {
                if (lease.FileCount + count > GetFileLimit())
                    return LicenseResult.DenyLimited("LICENSE_LIMIT_EXCEEDED", licenseKey, GetFileLimit(), lease.FileCount + count, ImportKind).ToTuple();
                lease.FileCount += count;
                if (count > 0) Commit(lease, _clock());
                // Null means the files were allowed.
                return null;
            }
        }

        internal bool WouldExceed(int additionalCost)
        {
            OperationState lease = _current.Value;
            if (lease == null) return false;
            // With no current lease this reports false.
            lock (_guard) return lease.FileCount + Math.Max(0, additionalCost) > GetFileLimit();
        }

        internal void ClearCurrent()
        {
            OperationState lease = _current.Value;
            if (lease == null) return;
            // Cleared before taking the lock, so later calls in this flow see no lease.
            _current.Value = null;
            lock (_guard)
            {
                DateTimeOffset now = _clock();
                lease.LastTouched = now;
                // Only a committed lease advances the watermark and so starts the cooldown.
                if (lease.IsCommitted) Touch(now, force: false);
            }
        }
        internal int GetRetryAfterSeconds()
        {
            lock (_guard)
            {
                TimeSpan? remaining = RemainingLockTime(_clock());
                // Rounded up, so 12.1 seconds remaining gives 13.
                return remaining.HasValue ? (int)Math.Ceiling(remaining.Value.TotalSeconds) : 0;
            }
        }

        private void Refresh(OperationState lease, DateTimeOffset now)
        {
            lease.LastTouched = now;
            _current.Value = lease;
        }

        private void Commit(OperationState lease, DateTimeOffset now)
        {
            lease.IsCommitted = true;
            lease.LastTouched = now;
            Touch(now, force: false);
        }

        private OperationState Lookup(string operationId)
        {
            OperationState lease;
            if (!string.IsNullOrEmpty(operationId) && _leases.TryGetValue(operationId, out lease)) return lease;
            OperationState latest = null;
            foreach (OperationState candidate in _leases.Values)
                if (latest == null || candidate.LastTouched > latest.LastTouched) latest = candidate;
            return latest;
        }

        private void Sweep(DateTimeOffset now)
        {
            if (_leases.Count == 0) return;
            var stale = new List<string>();
            foreach (KeyValuePair<string, OperationState> pair in _leases)
                if (now - pair.Value.LastTouched > OperationTtl) stale.Add(pair.Key);
            foreach (string id in stale) _leases.Remove(id);
        }

        private TimeSpan? RemainingLockTime(DateTimeOffset now)
        {
            foreach (OperationState lease in _leases.Values)
                if (lease.IsCommitted) return LeaseDuration;
            // Uses the later of the in-memory watermark and the saved one; 0 or less means no
            // cooldown.
            long quota = Math.Max(Interlocked.Read(ref _watermark), StateTicks() ?? 0L);
            if (quota <= 0) return null;
            long current = now.UtcTicks;
            // A watermark in the future means the clock is behind it; the watermark is forced back
            // to now and the full lease time is returned.
            if (current < quota)
            {
                Touch(now, force: true);
                return LeaseDuration;
            }
            var elapsed = TimeSpan.FromTicks(current - quota);
            // Example: watermark 10:00, now 10:05 gives 10 minutes left; at 10:15 or later the
            // result is null.
            return elapsed < LeaseDuration ? LeaseDuration - elapsed : (TimeSpan?)null;
        }

        private void Touch(DateTimeOffset now, bool force = false)
        {
            long ticks = now.UtcTicks;
            // Non-forced touches only move the watermark forward; a forced touch may move it back.
            if (!force && ticks <= Interlocked.Read(ref _watermark)) return;
            Interlocked.Exchange(ref _watermark, ticks);
            RewriteQuota(ticks);
        }

        private static string ProtocolKind(string kind) { return string.Equals(kind, ImportKind, StringComparison.OrdinalIgnoreCase) ? ImportKind : ExportKind; }
        /// <summary>
        /// Full paths with trailing separators trimmed; a path that cannot be resolved is compared
        /// as given.
        /// </summary>
        private static string NormalizePath(string p) { try { return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); } catch { return p; } }

        internal static int PlannedCost(IEnumerable<KeyValuePair<string, int>> files)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int cost = 0;
            foreach (KeyValuePair<string, int> file in files)
                if (seen.Add(NormalizePath(file.Key))) cost += Math.Max(0, file.Value);
            return cost;
        }

        // ----- protected tick file

        private long? StateTicks()
        {
            try
            {
                string path = Path.Combine(_machineDir, QuotaFileName);
                if (!File.Exists(path)) return null;
                byte[] blob = File.ReadAllBytes(path);
                // Layout is tag then ciphertext, with no scope byte, unlike LicenseStore's files.
                if (blob.Length <= Magic.Length) return null;
                for (int i = 0; i < Magic.Length; i++) if (blob[i] != Magic[i]) return null;
                var cipher = new byte[blob.Length - Magic.Length];
                Buffer.BlockCopy(blob, Magic.Length, cipher, 0, cipher.Length);
                byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                // Any payload other than 8 bytes is treated as no saved watermark.
                return plain.Length == 8 ? BitConverter.ToInt64(plain, 0) : (long?)null;
            }
            catch { return null; }
        }

        private void RewriteQuota(long ticks)
        {
            try
            {
                byte[] data = BitConverter.GetBytes(ticks);
                byte[] cipher = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                var blob = new byte[Magic.Length + cipher.Length];
                Buffer.BlockCopy(Magic, 0, blob, 0, Magic.Length);
                Buffer.BlockCopy(cipher, 0, blob, Magic.Length, cipher.Length);
                Directory.CreateDirectory(_machineDir);
                string path = Path.Combine(_machineDir, QuotaFileName);
                string tmp = path + ".tmp";
                // Same temp-then-move pattern as LicenseStore, and failures are swallowed.
                File.WriteAllBytes(tmp, blob);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch { /* best-effort */ }
        }
    }

    /// <summary>A granted lease, in the shape of an anonymous type; EndLimitedOperation reads operationId back.</summary>
    internal sealed class ReservationResult<TReserved, TBypassed, TId, TKind, TCost, TLimit, TSeconds>(TReserved reserved, TBypassed bypassed, TId operationId, TKind kind, TCost cost, TLimit limit, TSeconds leaseSeconds)
    {
        /// <summary>
        /// In the shown code only Reserve builds this, always with reserved true and bypassed
        /// false.
        /// </summary>
        public TReserved reserved { get; } = reserved;

        public TBypassed bypassed { get; } = bypassed;

        public TId operationId { get; } = operationId;

        public TKind kind { get; } = kind;

        public TCost cost { get; } = cost;

        public TLimit limit { get; } = limit;

        public TSeconds leaseSeconds { get; } = leaseSeconds;
    }

    /// <summary>
    /// Release returns this with true whether or not a lease was found.
    /// </summary>
    internal sealed class SuccessResponse<TSuccess>(TSuccess success)
    {
        public TSuccess success { get; } = success;
    }
}
