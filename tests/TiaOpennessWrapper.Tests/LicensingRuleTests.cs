/*
 * Checks the licensing rules directly, without a connector. OperationCatalog maps operation names
 * to gating categories, and LicenseGuard merges and tests edition flag bits. QuotaTracker prices
 * file lists and commits imports against a limit with a cooldown, and LicenseKeyCodec builds and
 * parses keys. QuotaTracker takes a storage folder and a clock delegate, so the tests supply a
 * temp path and a time they can move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Licensing;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class LicensingRuleTests
    {
        /// <summary>
        /// Each row pairs an operation name with the category name it must map to; the lower-case
        /// exportblocks row fixes how that spelling is classified.
        /// </summary>
        [Theory]
        [InlineData("ImportXmlFileToTia", "Edition")]
        [InlineData("CreateInstanceDB", "PerItemCounter")]
        [InlineData("ExportCfcCharts", "CoreDefault")]
        [InlineData("DownloadToPlc", "NotGated")]
        [InlineData("exportblocks", "NotGated")]
        public void CatalogCategories(string operation, string expected)
        {
            Assert.Equal(expected, OperationCatalog.GetCategory(operation).ToString());
        }

        [Fact]
        public void FreeTierSatisfiesCoreButNotPro()
        {
            // Merging with no licence and no extra bits gives the free-tier flags, which satisfy
            // CoreImportLimited but not ProHmi; OR-ing in ProAll then covers ProHmi.
            uint free = LicenseGuard.MergeFlags(null, 0u);
            Assert.True(LicenseGuard.SatisfiesFlags(free, Edition.CoreImportLimited));
            Assert.False(LicenseGuard.SatisfiesFlags(free, Edition.ProHmi));
            Assert.True(LicenseGuard.SatisfiesFlags(free | (uint)Edition.ProAll, Edition.ProHmi));
        }

        [Fact]
        public void QuotaCountsEachPathOnceAndCoolsDownAfterCommit()
        {
            DateTimeOffset now = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
            // The lambda captures the local now, so reassigning now below moves the clock the
            // tracker reads; the GUID-named folder keeps this quota state apart from other runs.
            var quota = new QuotaTracker(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), () => now);
            var files = new List<KeyValuePair<string, int>> { new("/x/a.xml", 1), new("/x/b.scl", 2), new("/X/B.SCL", 2) };
            // The two b.scl paths differ only in case and count once, so the cost is 1 + 2 = 3
            // rather than 5.
            Assert.Equal(3, QuotaTracker.PlannedCost(files));

            Assert.True(quota.CommitFiles(null, files, "import").IsAllowed);
            // Committing the same files again straight away is refused with LICENSE_COOLDOWN; 16
            // minutes later the same commit is allowed, so the cooldown is shorter than that.
            Assert.Equal("LICENSE_COOLDOWN", quota.CommitFiles(null, files, "import").Reason);
            now = now.AddMinutes(16);
            Assert.True(quota.CommitFiles(null, files, "import").IsAllowed);
        }

        [Fact]
        public void QuotaRefusesAPlanOverTheLimit()
        {
            var quota = new QuotaTracker(Path.GetTempPath(), () => DateTimeOffset.UtcNow);
            var files = new List<KeyValuePair<string, int>> { new("/x/big.scl", 11) };
            // One file costing 11 is over the limit, so the commit is refused outright.
            Assert.Equal("LICENSE_LIMIT_EXCEEDED", quota.CommitFiles(null, files, "import").Reason);
        }

        [Fact]
        public void KeyCodecRejectsBadPrefixAndChecksum()
        {
            byte[] payload, signature;
            // An all-zero 64-byte signature is enough here because only the key format is checked,
            // not the signature.
            string key = LicenseKeyCodec.CreateLicenseKey(new byte[] { 1, 2, 3 }, new byte[64]);
            Assert.True(LicenseKeyCodec.TryParseLicenseKey(key, out payload, out signature));
            Assert.Equal(new byte[] { 1, 2, 3 }, payload);
            char last = key[key.Length - 1];
            // Replacing the last character with a different one, or putting XYZ in front, must
            // make parsing fail.
            string damaged = key.Substring(0, key.Length - 1) + (last == 'A' ? 'B' : 'A');
            Assert.False(LicenseKeyCodec.TryParseLicenseKey(damaged, out payload, out signature));
            Assert.False(LicenseKeyCodec.TryParseLicenseKey("XYZ" + key, out payload, out signature));
        }
    }
}
