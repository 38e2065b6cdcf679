/*
 * Carries the outcome of a license check: allowed, or denied with a reason code, a detail string
 * and optional quota or cooldown numbers. Factory methods build each kind, and ToTuple turns a
 * result into an anonymous object whose shape depends on which optional numbers are set.
 */
using System;

namespace Licensing
{
    internal sealed class LicenseResult
    {
        internal bool IsAllowed { get; private set; }

        internal string Reason { get; private set; }

        internal string Detail { get; private set; }

        internal int? Total { get; private set; }

        internal int? Limit { get; private set; }

        internal string Mode { get; private set; }

        internal int? CooldownSeconds { get; private set; }

        internal int? CooldownMinutes { get; private set; }

        internal static LicenseResult Allow()
        {
            LicenseResult result = new LicenseResult();
            result.IsAllowed = true;
            return result;
        }

        internal static LicenseResult Deny(string reasonCode, string evaluationState)
        {
            LicenseResult result = new LicenseResult();
            result.IsAllowed = false;
            result.Reason = reasonCode;
            result.Detail = evaluationState;
            return result;
        }

        /// <summary>
        /// Stores remainingQuota in Total and retryAfterSeconds in Limit; a non-null Total is what
        /// makes ToTuple choose the limited shape.
        /// </summary>
        internal static LicenseResult DenyLimited(string reasonCode, string evaluationState, int remainingQuota, int retryAfterSeconds, string interactiveWorkflow = "export")
        {
            LicenseResult result = new LicenseResult();
            result.IsAllowed = false;
            result.Reason = reasonCode;
            result.Detail = evaluationState;
            result.Total = remainingQuota;
            result.Limit = retryAfterSeconds;
            result.Mode = interactiveWorkflow;
            return result;
        }

        /// <summary>
        /// Seconds round up and never fall below 1, so 2.3 s gives 3 and 0.2 s or zero gives 1; the
        /// window is rounded to whole minutes, so 29.6 min gives 30.
        /// </summary>
        internal static LicenseResult Cooldown(string evaluationState, TimeSpan remainingCooldown, TimeSpan cooldownWindow)
        {
            LicenseResult result = new LicenseResult();
            result.IsAllowed = false;
            result.Reason = "LICENSE_COOLDOWN";
            result.Detail = evaluationState;
            result.CooldownSeconds = new int?(Math.Max(1, (int)Math.Ceiling(remainingCooldown.TotalSeconds)));
            result.CooldownMinutes = new int?((int)Math.Round(cooldownWindow.TotalMinutes));
            return result;
        }

        /// <summary>
        /// Cooldown fields are checked first and Total second, so a result that has both is emitted
        /// in the cooldown shape, and gated is false in every shape. Properties map to output names
        /// as written here; for example, CooldownSeconds becomes remainingQuota.
        /// </summary>
        internal object ToTuple()
        {
            if (CooldownSeconds != null)
            {
                return new
                {
                    gated = false,
                    reasonCode = Reason,
                    evaluationState = Detail,
                    remainingQuota = CooldownSeconds.Value,
                    quotaResetInDays = CooldownMinutes.GetValueOrDefault()
                };
            }
            if (Total != null)
            {
                return new
                {
                    gated = false,
                    reasonCode = Reason,
                    evaluationState = Detail,
                    retryAfterSeconds = Total.Value,
                    cooldownMinutes = Limit.GetValueOrDefault(),
                    interactiveWorkflow = (Mode ?? "export")
                };
            }
            return new
            {
                gated = false,
                reasonCode = Reason,
                evaluationState = Detail
            };
        }
    }
}
