/*
 * Snapshot of a licensing outcome; Flags defaults to 7, the base bits MergeFlags always sets, and
 * Features defaults to empty.
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
    internal sealed class LicenseState
    {
        internal LicenseState2 Status { get; set; }

        internal uint Flags { get; set; } = 7u;

        internal LicenseRecord Schedule { get; set; }

        internal string Token { get; set; }

        internal IReadOnlyList<LicenseFeature> Features { get; set; } = Array.Empty<LicenseFeature>();
    }
}
