/*
 * Exposes license operations as handlers that each take a loosely typed parameter object, read its
 * fields through TiaRequestBinder, and return an already completed Task holding an anonymous
 * object with an ok flag and either data or an error code. Hardware identity comes from
 * MachineIdentity fingerprints, current state from LicenseGuard, and stored keys from a
 * LicenseStore built fresh in each call. Every product name passes through SlotForClaim before it
 * reaches the store, so "tia-import" and the empty product share one slot. The handlers that write
 * or delete a stored key call LicenseGuard.Invalidate only after that store call returns.
 * Timestamps are formatted by ExpIso and states by StateName.
 */
using System;
using System.Collections.Generic;
using Licensing;

namespace TiaOpennessWrapper.Interop.Handlers
{
    /// <summary>
    /// Handles all license methods.
    /// </summary>
    internal class LicenseMethodsHandler
    {
        /// <summary>
        /// Reads the fingerprint once and uses that single reading both to compute hwid and to fill
        /// the four diagnostic parts, so the key and the parts shown always come from the same
        /// read. The parameters argument is ignored.
        /// </summary>
        internal System.Threading.Tasks.Task<object> GetHardwareId(object parameters)
        {
            HardwareFingerprint readResult = new MachineIdentity().ReadFingerprint();
            return System.Threading.Tasks.Task.FromResult<object>(new {
                ok = true,
                hwid = MachineIdentity.ComputeKey(readResult),
                diagnostics = new
                {
                    machine = readResult.GetMachineGuid(),
                    managementIdentity = readResult.GetBaseboardSerial(),
                    fallbackMachine = readResult.GetProcessorId(),
                    disk = readResult.GetVolumeSerial()
                }
            });
        }

        /// <summary>
        /// Defaults an absent kind to "export" and an absent plannedObjects to 0, then returns
        /// whatever LicenseGuard.CheckFeature produces without wrapping it.
        /// </summary>
        internal System.Threading.Tasks.Task<object> BeginLimitedOperation(object parameters)
        {
            object p = parameters;
            string kind = TiaRequestBinder.GetOptionalString(p, "kind", "export") ?? "export";
            int planned = TiaRequestBinder.GetOptionalInt(p, "plannedObjects", 0);
            string[] paths = TiaRequestBinder.GetOptionalStringArray(p, "plannedPaths");
            return System.Threading.Tasks.Task.FromResult<object>(
                LicenseGuard.CheckFeature(kind, planned, paths));
        }

        /// <summary>
        /// Passes the optional operationId, which may be null, on to LicenseGuard and returns that
        /// call's result as it is.
        /// </summary>
        internal System.Threading.Tasks.Task<object> EndLimitedOperation(object parameters)
        {
            object p = parameters;
            string operationId = TiaRequestBinder.GetOptionalString(p, "operationId", null);
            return System.Threading.Tasks.Task.FromResult<object>(
                LicenseGuard.BeginOperation(operationId));
        }

        /// <summary>
        /// The response carries the license details only when the guard state has a record.
        /// Otherwise it holds just the state name and the per-product list. When the license is not
        /// a trial, trialEndsAt repeats the normal expiry.
        /// </summary>
        internal System.Threading.Tasks.Task<object> GetLicenseStatus(object parameters)
        {
            LicenseState s = LicenseGuard.CurrentState();
            if (s.Schedule != null)
            {
                LicenseRecord c = s.Schedule;
                return System.Threading.Tasks.Task.FromResult<object>(new {
                    ok = true,
                    state = StateName(s.Status),
                    licenseId = c.GetLicenseId(),
                    licensee = c.GetLicensee(),
                    seats = c.GetSeats(),
                    expiresAt = ExpIso(c.GetExp()),
                    graceDays = c.GetGraceDays(),
                    maxSessionHours = c.GetMaxSessionHrs(),
                    licenseKey = c.GetLicenseKey(),
                    trial = c.GetIsTrial(),
                    trialEndsAt = c.GetIsTrial() ? ExpIso(c.GetTrialExp()) : ExpIso(c.GetExp()),
                    products = ProductStatuses(s),
                    mode = "production"
                });
            }
            return System.Threading.Tasks.Task.FromResult<object>(new {
                ok = true,
                state = StateName(s.Status),
                products = ProductStatuses(s),
                mode = "production"
            });
        }

        /// <summary>
        /// Builds one entry per feature. A feature with no record still gets an entry, with its
        /// record fields set to null and trial set to false, so callers get the same shape for
        /// every product.
        /// </summary>
        private static object[] ProductStatuses(LicenseState status)
        {
            List<object> products = new List<object>();
            foreach (LicenseFeature product in status.Features)
            {
                LicenseRecord c = product.Schedule;
                products.Add(new {
                    product = product.Name,
                    state = StateName(product.Status),
                    licenseId = c == null ? null : c.GetLicenseId(),
                    licensee = c == null ? null : c.GetLicensee(),
                    seats = c == null ? (uint?)null : c.GetSeats(),
                    expiresAt = c == null ? null : ExpIso(c.GetExp()),
                    graceDays = c == null ? (int?)null : c.GetGraceDays(),
                    maxSessionHours = c == null ? (int?)null : c.GetMaxSessionHrs(),
                    licenseKey = c == null ? null : c.GetLicenseKey(),
                    trial = c != null && c.GetIsTrial(),
                    trialEndsAt = c == null ? null : (c.GetIsTrial() ? ExpIso(c.GetTrialExp()) : ExpIso(c.GetExp()))
                });
            }
            return products.ToArray();
        }

        /// <summary>
        /// Validation runs in a fixed order: the email is required, the product may be empty but
        /// otherwise must be a valid slug, and the organization and country must survive
        /// normalization. Any failure returns INVALID_ARGUMENT before the hardware is read.
        /// </summary>
        internal System.Threading.Tasks.Task<object> CreateActivationRequest(dynamic parameters)
        {
            dynamic p = parameters;
            string email = TiaRequestBinder.GetOptionalString(p, "email", null);
            if (string.IsNullOrWhiteSpace(email))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, error = "INVALID_ARGUMENT" });
            }
            // An absent product and a whitespace-only product both trim to "", which later maps to
            // the default slot.
            string product = (TiaRequestBinder.GetOptionalString(p, "product", "") ?? "").Trim();
            if (product.Length > 0 && !LicenseStore.IsValidProductSlug(product))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, error = "INVALID_ARGUMENT" });
            }
            string org = TiaRequestBinder.GetOptionalString(p, "org", "");
            string country = TiaRequestBinder.GetOptionalString(p, "country", "");
            string normOrg = ActivationRequest.CollapseWhitespace(org);
            string normCountry = ActivationRequest.NormalizeCountryCode(country);
            // A null from either normalizer means the input was rejected. An empty input can still
            // pass if the normalizer returns a non-null value.
            if (normOrg == null || normCountry == null)
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, error = "INVALID_ARGUMENT" });
            }
            // Chooses between the caller's version and the version of the assembly containing
            // TiaConnector, falling back to "" when the assembly has no version.
            string ver = ActivationRequest.ChooseValue((string)TiaRequestBinder.GetOptionalString(p, "version", ""),
                typeof(TiaConnector).Assembly.GetName().Version?.ToString() ?? "");

            MachineIdentity storage = new MachineIdentity();
            HardwareFingerprint machineStatus = storage.ReadFingerprint();
            ActivationRequest r = new ActivationRequest();
            r.Version = 1;
            r.Email = email;
            r.Extension = "ExampleVendor.tia-import";
            r.ExtensionVersion = ver;
            r.HardwareId = MachineIdentity.ComputeKey(machineStatus);
            r.Parts = machineStatus;
            // Despite its name, OsName holds the numeric OS version string, for example
            // "10.0.19045.0", and not a product name.
            r.OsName = System.Environment.OSVersion.Version.ToString();
            // This reads from the raw parameters directly, so it only finds values when the caller
            // sent a string-keyed dictionary.
            r.TiaVersions = (int[])ReadIntArray(parameters, "tia");
            r.EulaVersion = (string)(TiaRequestBinder.GetOptionalString(p, "eulaVer", "") ?? "");
            r.EulaAcceptedAt = (long)TiaRequestBinder.GetOptionalLong(p, "eulaTs", 0);
            // The nonce comes from 16 fresh random bytes and the timestamp is in Unix seconds, so
            // two requests built from identical input still encode differently.
            r.Nonce = LicenseKeyCodec.ToBase64Url(LicenseKeyCodec.GenerateRandomBytes(16));
            r.Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            r.Product = product;
            r.Organization = normOrg;
            r.Country = normCountry;
            // The request bytes are encoded with the third entry of the key set, so the order of
            // KeyMaterial.GetKeyTable() must not change.
            string encoded = LicenseKeyCodec.CreateRequestCode(r.ToJson(), KeyMaterial.GetKeyTable()[2]);
            return System.Threading.Tasks.Task.FromResult<object>(new { ok = true, request = encoded });
        }

        /// <summary>
        /// Checks run in order: the key must be present, must verify against the full key table and
        /// this machine's fingerprint, must name a valid product slug, and must not be blocked.
        /// Only then is it stored. Each rejection returns changed = false.
        /// </summary>
        internal System.Threading.Tasks.Task<object> ActivateLicense(dynamic parameters)
        {
            dynamic p = parameters;
            string key = TiaRequestBinder.GetOptionalString(p, "key", null);
            if (string.IsNullOrWhiteSpace(key))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, changed = false, error = "LICENSE_INVALID" });
            }
            LicenseVerifier verifier = new LicenseVerifier(KeyMaterial.GetKeyTable(), null);
            LicenseCheckResult vr = verifier.VerifyLicense(key, new MachineIdentity().ReadFingerprint());
            if (!vr.IsValid || vr.License == null)
            {
                // Passes the verifier's own reason through when it has one, otherwise
                // LICENSE_INVALID.
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, changed = false, error = vr.Reason ?? "LICENSE_INVALID" });
            }
            string lic = vr.License.GetProduct();
            if (!LicenseStore.IsValidProductSlug(lic))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, changed = false, error = "LICENSE_INVALID" });
            }
            LicenseStore store = new LicenseStore(null, null, null);
            if (store.IsBlocked(vr.License.GetLicenseKey()))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, changed = false, error = "LICENSE_BLOCKED", licenseId = vr.License.GetLicenseKey() });
            }
            // The raw key string is stored, not the decoded record. It goes into the slot derived
            // from the product inside the license, not from any request field.
            store.StoreLicense(key, SlotForClaim(lic));
            // Runs only after StoreLicense returns, so if the write throws, the guard is not
            // invalidated and no success is reported.
            LicenseGuard.Invalidate();
            LicenseRecord c = vr.License;
            return System.Threading.Tasks.Task.FromResult<object>(new
            {
                ok = true,
                changed = true,
                state = StateName(vr.Status),
                seats = c.GetSeats(),
                expiresAt = ExpIso(c.GetExp()),
                licenseId = c.GetLicenseId(),
                graceDays = c.GetGraceDays(),
                product = c.GetProduct(),
                licenseKey = c.GetLicenseKey(),
                trial = c.GetIsTrial(),
                trialEndsAt = c.GetIsTrial() ? ExpIso(c.GetTrialExp()) : ExpIso(c.GetExp())
            });
        }

        /// <summary>
        /// The blocked flag defaults to true, so a request that supplies only licenseId blocks that
        /// license. The trimmed id is echoed back in the response.
        /// </summary>
        internal System.Threading.Tasks.Task<object> SetLicenseBlocked(object parameters)
        {
            object p = parameters;
            string lic = (TiaRequestBinder.GetOptionalString(p, "licenseId", "") ?? "").Trim();
            if (!LicenseStore.IsValidLicenseKey(lic))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, error = "INVALID_ARGUMENT" });
            }
            bool blocked = TiaRequestBinder.GetOptionalBool(p, "blocked", true);
            LicenseGuard.Update(lic, blocked);
            return System.Threading.Tasks.Task.FromResult<object>(new { ok = true, licenseId = lic, blocked });
        }

        /// <summary>
        /// Trims the product and uses the instance's own store, leaving validation and lookup to
        /// the static overload.
        /// </summary>
        internal System.Threading.Tasks.Task<object> GetLicenseKey(object parameters)
        {
            object p = parameters;
            string product = (TiaRequestBinder.GetOptionalString(p, "product", "") ?? "").Trim();
            return System.Threading.Tasks.Task.FromResult<object>(GetLicenseKey(product, new LicenseStore(null, null, null)));
        }

        /// <summary>
        /// Takes the store as a parameter, so callers can supply their own LicenseStore. A stored
        /// value that is null, empty or only whitespace is reported as licenseKey null.
        /// </summary>
        internal static object GetLicenseKey(string product, LicenseStore store)
        {
            if (product.Length > 0 && !LicenseStore.IsValidProductSlug(product))
            {
                return new { ok = false, error = "INVALID_ARGUMENT" };
            }
            // The null-conditional call means a missing stored value gives null instead of
            // throwing on Trim.
            String k = store.LoadLicense(SlotForClaim(product))?.Trim();
            return new { ok = true, licenseKey = String.IsNullOrEmpty(k) ? null : k };
        }

        /// <summary>
        /// An empty product deletes the default slot, the same slot "tia-import" uses. The guard is
        /// invalidated only after DeleteLicense returns.
        /// </summary>
        internal System.Threading.Tasks.Task<object> DeactivateLicense(dynamic parameters)
        {
            dynamic p = parameters;
            string product = (TiaRequestBinder.GetOptionalString(p, "product", "") ?? "").Trim();
            if (product.Length > 0 && !LicenseStore.IsValidProductSlug(product))
            {
                return System.Threading.Tasks.Task.FromResult<object>(new { ok = false, error = "INVALID_ARGUMENT" });
            }
            new LicenseStore(null, null, null).DeleteLicense(SlotForClaim(product));
            LicenseGuard.Invalidate();
            return System.Threading.Tasks.Task.FromResult<object>(new { ok = true });
        }

        /// <summary>
        /// Maps "tia-import" to the default slot "" and leaves every other product unchanged, so
        /// "tia-import" and "" always read and write the same stored key.
        /// </summary>
        private static string SlotForClaim(string product)
        {
            if (product == "tia-import") {
                return "";
            }
            return product;
        }

        /// <summary>
        /// A value of zero or less means no expiry and gives null. For example, 86400 gives
        /// "1970-01-02T00:00:00Z". The offset is zero, so the output is UTC.
        /// </summary>
        private static string ExpIso(long exp)
        {
            if (exp <= 0) return null;
            return DateTimeOffset.FromUnixTimeSeconds(exp).ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Any value without a case of its own, including an explicit none state, maps to "none".
        /// </summary>
        internal static string StateName(LicenseState2 state)
        {
            switch (state)
            {
                case LicenseState2.Active: return "active";
                case LicenseState2.Grace: return "grace";
                case LicenseState2.Expired: return "expired";
                case LicenseState2.Tamper: return "tamper";
                case LicenseState2.Blocked: return "blocked";
                default: return "none";
            }
        }

        /// <summary>
        /// Returns the ints found under name, or an empty array when parameters is not a
        /// string-keyed dictionary, the key is absent, or its value is null.
        /// </summary>
        private static int[] ReadIntArray(object parameters, string name)
        {
            List<int> values = new List<int>();
            try
            {
                IDictionary<string, object> dict = parameters as IDictionary<string, object>;
                object raw;
                if (dict == null || !dict.TryGetValue(name, out raw) || raw == null)
                {
                    return values.ToArray();
                }
                foreach (object item in (System.Collections.IEnumerable)raw)
                {
                    if (item == null) continue;
                    // Boxed ints and longs are unboxed by exact type. Other items go through
                    // ToString and int.TryParse, and items that do not parse are skipped.
                    if (item is int)
                    {
                        values.Add((int)item);
                    }
                    else if (item is long)
                    {
                        // The long-to-int cast is unchecked by default, so a value outside the int
                        // range wraps instead of throwing.
                        values.Add((int)(long)item);
                    }
                    else
                    {
                        int parsed;
                        if (int.TryParse(item.ToString(), out parsed))
                        {
                            values.Add(parsed);
                        }
                    }
                }
            }
            catch
            {
            }
            // Any exception, such as a value that is not enumerable, is swallowed. The method then
            // returns whatever was collected before the failure, which may be nothing.
            return values.ToArray();
        }

    }
}
