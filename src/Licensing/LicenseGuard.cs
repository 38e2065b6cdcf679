/*
 * Decides whether an operation may run by looking up its required group and comparing it with
 * flags derived from stored license tokens; when IsBlocked is false for those flags, import
 * operations also pass through a shared quota tracker. CurrentState caches one LicenseState under
 * a lock and rebuilds it through BuildState, which verifies each stored token with VerifyToken.
 * VerifyToken lowers stateExpiresAt through ScheduleExpiry, so the cache lapses at the next
 * activation, grace or expiry boundary. The cache is also dropped when the store signature
 * changes, on Invalidate, and on Update after a blocked flag is written.
 */
using System;
using System.Collections.Generic;
using TiaOpennessWrapper.Interop;
using OperationGroup = Licensing.Edition;
using OperationCategory = Licensing.GatePathKind;

namespace Licensing
{
    internal static class LicenseGuard
    {
        /// <summary>
        /// Guards cachedState, stateExpiresAt and the signature fields; ScheduleExpiry writes
        /// stateExpiresAt without locking and is reached only from BuildState while CurrentState
        /// holds this lock.
        /// </summary>
        private static readonly object syncRoot = new object();

        private static LicenseState cachedState;

        private static readonly LicenseStore store = new LicenseStore(null, null, null);

        /// <summary>
        /// MaxValue means no rebuild is scheduled; ScheduleExpiry only moves it earlier, until the
        /// next rebuild resets it.
        /// </summary>
        private static DateTimeOffset stateExpiresAt = DateTimeOffset.MaxValue;

        private static DateTimeOffset lastTamperCheck = DateTimeOffset.MinValue;

        /// <summary>
        /// Store signature captured when the cache was built; a different value on a later check
        /// means the stored licenses changed.
        /// </summary>
        private static string storeSignature;

        private static DateTimeOffset lastSignatureCheck = DateTimeOffset.MinValue;

        private static readonly TimeSpan SignatureCheckInterval = TimeSpan.FromSeconds(30.0);

        private static readonly QuotaTracker quota = new QuotaTracker(null, null);

        /// <summary>
        /// Returns the cached state, rebuilding it when nothing is cached, when the time-based
        /// expiry has passed, or when the store signature differs, which is checked at most once
        /// every 30 seconds.
        /// </summary>
        internal static LicenseState CurrentState()
        {
            lock (syncRoot)
            {
                DateTimeOffset utcNow = DateTimeOffset.UtcNow;
                if (cachedState != null && utcNow >= stateExpiresAt)
                {
                    cachedState = null;
                    store.ClearCache();
                }
                if (cachedState != null && utcNow - lastSignatureCheck >= SignatureCheckInterval)
                {
                    lastSignatureCheck = utcNow;
                    // Example: after a build at 10:00:00, a call at 10:00:20 skips this check and
                    // a call at 10:00:31 re-reads the signature.
                    if (store.GetStoreSignature() != storeSignature)
                    {
                        cachedState = null;
                        store.ClearCache();
                    }
                }
                if (cachedState == null)
                {
                    // Reset before BuildState so that only the boundaries found in this rebuild
                    // count; keeping the old value would trigger a needless early rebuild.
                    stateExpiresAt = DateTimeOffset.MaxValue;
                    storeSignature = store.GetStoreSignature();
                    lastSignatureCheck = utcNow;
                    cachedState = BuildState();
                }
                return cachedState;
            }
        }

        /// <summary>
        /// Forces the next CurrentState call to rebuild from the store.
        /// </summary>
        internal static void Invalidate()
        {
            lock (syncRoot)
            {
                cachedState = null;
            }
            store.ClearCache();
        }

        /// <summary>
        /// The block flag is written first, so the rebuild that Invalidate forces sees it when
        /// VerifyToken consults store.IsBlocked.
        /// </summary>
        internal static void Update(string licenseId, bool blocked)
        {
            store.SetBlocked(licenseId, blocked);
            Invalidate();
        }

        /// <summary>
        /// Collects future instants at which the license's status can change and lowers
        /// stateExpiresAt to the earliest one. Activation and grace end get one extra second, so
        /// the rebuild lands after the boundary. Example: now 1000, ExpiresAt 5000, ActivatedAt
        /// 900, GraceDays 2 gives a grace end of 900 + 172800 = 173700, so the candidates are 5000
        /// and 173701, and the expiry becomes 5000 unless it is already earlier.
        /// </summary>
        private static void ScheduleExpiry(LicenseRecord cooldown)
        {
            if (cooldown == null)
            {
                return;
            }
            long num = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<long> list = new List<long>();
            if (cooldown.ExpiresAt > num)
            {
                list.Add(cooldown.ExpiresAt);
            }
            if (cooldown.ActivatedAt > 0L)
            {
                if (cooldown.ActivatedAt > num)
                {
                    list.Add(cooldown.ActivatedAt + 1L);
                }
                // Negative GraceDays count as zero, which puts the grace end at the activation
                // time itself.
                long num2 = cooldown.ActivatedAt + Math.Max(cooldown.GraceDays, 0) * 86400L;
                if (num2 > num)
                {
                    list.Add(num2 + 1L);
                }
            }
            foreach (long unixTimeSeconds in list)
            {
                DateTimeOffset dateTimeOffset = DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds);
                if (dateTimeOffset < stateExpiresAt)
                {
                    stateExpiresAt = dateTimeOffset;
                }
            }
        }

        /// <summary>
        /// Operations absent from the catalog or mapped to no group are allowed without building
        /// license state. Otherwise the state's flags must cover the required group; if they do,
        /// quota checks apply only when IsBlocked is false for those flags. After any exception,
        /// only groups that need more than Basic, Read and Write are denied.
        /// </summary>
        internal static LicenseResult Evaluate(string operationId, object parameters)
        {
            LicenseResult result;
            try
            {
                OperationGroup bindingMask;
                if (!OperationCatalog.TryGetGroup(operationId, out bindingMask))
                {
                    result = LicenseResult.Allow();
                }
                else if (bindingMask == OperationGroup.None)
                {
                    result = LicenseResult.Allow();
                }
                else
                {
                    LicenseState state = CurrentState();
                    uint num = state.Flags;
                    if (!SatisfiesFlags(num, bindingMask))
                    {
                        string reasonCode;
                        // Expired, Tampered and Blocked get their own codes; every other status,
                        // including Suspicious, reports LICENSE_REQUIRED.
                        switch (state.Status)
                        {
                            case LicenseState2.Expired:
                                reasonCode = "LICENSE_EXPIRED";
                                break;
                            case LicenseState2.Tampered:
                                reasonCode = "LICENSE_TAMPER";
                                break;
                            case LicenseState2.Blocked:
                                reasonCode = "LICENSE_BLOCKED";
                                break;
                            default:
                                reasonCode = "LICENSE_REQUIRED";
                                break;
                        }
                        result = LicenseResult.Deny(reasonCode, OperationCatalog.GetOperationId(bindingMask));
                    }
                    else if (IsBlocked(num))
                    {
                        result = LicenseResult.Allow();
                    }
                    else
                    {
                        switch (OperationCatalog.GetCategory(operationId))
                        {
                            case OperationCategory.Commit:
                                // Commit and Start return from inside the try, so a failure in the
                                // quota tracker still reaches the catch below.
                                return quota.CommitFiles(GetQuotaOperationId(parameters), ImportScanner.CollectImportItems(operationId, parameters), ImportGroupId);
                            case OperationCategory.Start:
                                return quota.StartImport(GetQuotaOperationId(parameters), ImportGroupId);
                            case OperationCategory.Finish:
                                // Finish only ends quota tracking for the given id and then allows
                                // the operation.
                                quota.FinishOperation(GetQuotaOperationId(parameters));
                                return LicenseResult.Allow();
                            default:
                                result = LicenseResult.Allow();
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("Gate evaluation failed: " + ex.Message);
                OperationGroup bindingMask2;
                // A group that contains any bit outside Basic, Read and Write is denied; a group
                // built only from those three is allowed.
                if (OperationCatalog.TryGetGroup(operationId, out bindingMask2) && bindingMask2 != OperationGroup.None && (bindingMask2 & (OperationGroup.Basic | OperationGroup.Read | OperationGroup.Write)) != bindingMask2)
                {
                    result = LicenseResult.Deny("LICENSE_REQUIRED", OperationCatalog.GetOperationId(bindingMask2));
                }
                else
                {
                    result = LicenseResult.Allow();
                }
            }
            return result;
        }

        private static string ImportGroupId
        {
            get
            {
                return OperationCatalog.GetOperationId(OperationGroup.Import);
            }
        }

        /// <summary>
        /// True when bit 16 or the high bit is set; Evaluate and CheckFeature then skip all quota
        /// handling.
        /// </summary>
        internal static bool IsBlocked(uint licenseBindings)
        {
            return (licenseBindings & 16U) != 0U || (licenseBindings & 2147483648U) != 0U;
        }

        private static string GetQuotaOperationId(object parameters)
        {
            // Reads the optional quotaOperationId parameter and gives null when it is absent.
            return TiaRequestBinder.GetOptionalString(parameters, "quotaOperationId", null);
        }

        /// <summary>
        /// When IsBlocked holds for the current flags, returns a bypass object with an empty
        /// reservation id and does not reserve. An empty ownedEntryIds array gives empty counts
        /// without scanning.
        /// </summary>
        internal static object CheckFeature(string reservationId, int n, string[] ownedEntryIds)
        {
            if (IsBlocked(CurrentState().Flags))
            {
                return new
                {
                    bypassed = true,
                    reserved = true,
                    reservationId = "",
                    consumedSlots = 0,
                    completedEntries = 0
                };
            }
            IReadOnlyList<KeyValuePair<string, int>> counts = (ownedEntryIds.Length == 0) ? (IReadOnlyList<KeyValuePair<string, int>>)Array.Empty<KeyValuePair<string, int>>() : ImportScanner.CollectPaths(ownedEntryIds);
            return quota.Reserve(reservationId, n, counts, ImportGroupId);
        }

        internal static object BeginOperation(string operationId)
        {
            return quota.Release(operationId);
        }

        internal static void EndOperation()
        {
            quota.ClearCurrent();
        }

        internal static object ExecuteOperation(Func<int> consumeSlot)
        {
            return quota.ReserveImportFiles(consumeSlot, ImportGroupId);
        }

        internal static bool ReserveQuota(int status)
        {
            return quota.WouldExceed(status);
        }

        /// <summary>
        /// Passes when no group is required, when every bit of the mask is present, or when the
        /// high bit is set, whatever the mask. Example: flags 7 satisfy a mask of 3 but not a mask
        /// of 8.
        /// </summary>
        internal static bool SatisfiesFlags(uint licenseBindings, OperationGroup bindingMask)
        {
            return bindingMask == OperationGroup.None || (licenseBindings & (uint)bindingMask) == (uint)bindingMask || (licenseBindings & 2147483648U) != 0U;
        }

        /// <summary>
        /// The low three bits are always set, so every built state carries them. Example: null
        /// declared bindings and applicationBit 0x20 give 0x27.
        /// </summary>
        internal static uint MergeFlags(uint? declaredBindings, uint applicationBit)
        {
            return 7U | (declaredBindings ?? 0U) | applicationBit;
        }

        /// <summary>
        /// Runs the clock tampering check at most once every five minutes. The timestamp is updated
        /// first, so a check that throws is not retried sooner. The result is discarded, and
        /// tampering affects the state only through BuildState.
        /// </summary>
        internal static void RefreshLicense(string operationId, object parameters, object responseContract)
        {
            DateTimeOffset utcNow = DateTimeOffset.UtcNow;
            if (utcNow - lastTamperCheck < TimeSpan.FromMinutes(5.0))
            {
                return;
            }
            lastTamperCheck = utcNow;
            try
            {
                store.CheckClockTampering();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks the clock, lists the stored licenses, verifies each named entry as a feature and
        /// ORs their flags together. The entry with an empty key is the product license, and if
        /// several exist the last one wins. A listing failure yields an empty list, and a failed
        /// clock check counts as no tampering.
        /// </summary>
        private static LicenseState BuildState()
        {
            bool flag = false;
            try
            {
                flag = store.CheckClockTampering();
            }
            catch
            {
            }
            IReadOnlyList<KeyValuePair<string, string>> readOnlyList;
            try
            {
                readOnlyList = store.ListLicenses();
            }
            catch
            {
                readOnlyList = Array.Empty<KeyValuePair<string, string>>();
            }
            List<LicenseFeature> list = new List<LicenseFeature>();
            uint num = 0U;
            string comparisonTrial = null;
            foreach (KeyValuePair<string, string> keyValuePair in readOnlyList)
            {
                if (keyValuePair.Key.Length == 0)
                {
                    comparisonTrial = keyValuePair.Value;
                }
                else
                {
                    LicenseVerdict verdict = VerifyToken(keyValuePair.Value, keyValuePair.Key, flag);
                    list.Add(new LicenseFeature
                    {
                        Name = keyValuePair.Key,
                        Status = verdict.Status,
                        Schedule = verdict.Schedule,
                        Token = verdict.Token
                    });
                    num |= (verdict.Flags ?? 0U);
                }
            }
            LicenseState result;
            // With no product entry, the status reflects only the clock check: Suspicious if
            // tampering was reported, otherwise None.
            if (comparisonTrial == null)
            {
                result = new LicenseState
                {
                    Status = flag ? LicenseState2.Suspicious : LicenseState2.None,
                    Flags = MergeFlags(null, num),
                    Features = list
                };
            }
            else
            {
                LicenseVerdict verdict2 = VerifyToken(comparisonTrial, "tia-import", flag);
                // VerifyToken sets IsValid only when verification throws; that case yields None
                // status with just the base and feature flags.
                if (verdict2.IsValid)
                {
                    result = new LicenseState
                    {
                        Status = LicenseState2.None,
                        Flags = MergeFlags(null, num),
                        Features = list
                    };
                }
                else if (verdict2.IsOffline)
                {
                    // IsOffline marks a verified, untampered product license, and only this branch
                    // merges that license's own feature bits into Flags.
                    result = new LicenseState
                    {
                        Status = verdict2.Status,
                        Flags = MergeFlags(verdict2.Flags, num),
                        Schedule = verdict2.Schedule,
                        Features = list
                    };
                }
                else
                {
                    // Every other outcome keeps the verdict's status, schedule and reason token
                    // but grants only the base and feature flags.
                    result = new LicenseState
                    {
                        Status = verdict2.Status,
                        Flags = MergeFlags(null, num),
                        Schedule = verdict2.Schedule,
                        Token = verdict2.Token,
                        Features = list
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Checks run in a fixed order: blocked, product mismatch, valid and untampered, valid but
        /// tampered, then the verifier's own failure. Because the blocked check comes first, a
        /// blocked license reports LICENSE_BLOCKED even when it names another product.
        /// </summary>
        private static LicenseVerdict VerifyToken(string token, string product, bool clockTampered)
        {
            LicenseCheckResult check;
            try
            {
                LicenseVerifier verifier = new LicenseVerifier(KeyMaterial.GetKeyTable(), null);
                check = verifier.VerifyLicense(token, new MachineIdentity().ReadFingerprint());
            }
            catch
            {
                LicenseVerdict failed = new LicenseVerdict();
                failed.IsValid = true;
                return failed;
            }
            // Scheduled before any outcome is chosen, so blocked, mismatched and failed licenses
            // still bound the cache lifetime.
            ScheduleExpiry(check.License);
            if (check.IsValid && check.License != null && store.IsBlocked(check.License.LicenseId))
            {
                LicenseVerdict blocked = new LicenseVerdict();
                blocked.Status = LicenseState2.Blocked;
                blocked.Schedule = check.License;
                blocked.Token = "LICENSE_BLOCKED";
                return blocked;
            }
            // A missing license compares as the empty string, which never matches the non-empty
            // product names BuildState passes.
            if (!string.Equals(check.License?.Product ?? "", product, StringComparison.Ordinal))
            {
                LicenseVerdict invalid = new LicenseVerdict();
                invalid.Status = LicenseState2.None;
                invalid.Schedule = check.License;
                invalid.Token = "LICENSE_INVALID";
                return invalid;
            }
            if (check.IsValid && !clockTampered)
            {
                LicenseVerdict valid = new LicenseVerdict();
                valid.IsOffline = true;
                valid.Status = check.Status;
                valid.Flags = new uint?(check.License?.Features ?? 0U);
                valid.Schedule = check.License;
                return valid;
            }
            if (check.IsValid & clockTampered)
            {
                LicenseVerdict tampered = new LicenseVerdict();
                tampered.Status = LicenseState2.Tampered;
                tampered.Schedule = check.License;
                tampered.Token = "LICENSE_TAMPER";
                return tampered;
            }
            LicenseVerdict verdict = new LicenseVerdict();
            // Expired passes through unchanged; any other failure becomes Suspicious under clock
            // tampering and None otherwise, with the verifier's reason as the token.
            verdict.Status = (check.Status == LicenseState2.Expired) ? LicenseState2.Expired : (clockTampered ? LicenseState2.Suspicious : LicenseState2.None);
            verdict.Schedule = check.License;
            verdict.Token = check.Reason;
            return verdict;
        }

        /// <summary>
        /// Per-token result used only inside BuildState; Flags is null except in the valid,
        /// untampered outcome.
        /// </summary>
        private sealed class LicenseVerdict
        {
            internal bool IsValid { get; set; }

            internal bool IsOffline { get; set; }

            internal LicenseState2 Status { get; set; }

            internal uint? Flags { get; set; }

            internal LicenseRecord Schedule { get; set; }

            internal string Token { get; set; }
        }
    }
}
