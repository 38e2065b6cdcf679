/*
 * Runs the licensing routes of TiaConnector through Call.Invoke on a connector with no licence
 * stored, reading each result by key. xUnit builds a new class instance for each test, so every
 * test gets its own connector. The asserts fix the unlicensed behaviour: status is none with no
 * products, there is no stored key, and limited operations are leased up to a cap. Pro routes are
 * refused with a reason code. Malformed arguments come back as INVALID_ARGUMENT results rather
 * than exceptions, and an unknown or absent method name yields success false.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class LicenseRouteTests
    {
        /// <summary>
        /// A fresh connector per test instance, so leases or deactivations made in one test cannot
        /// reach another.
        /// </summary>
        private readonly TiaConnector _connector = new TiaConnector();

        [Fact]
        public async Task GetLicenseStatusWithoutLicenseReportsNone()
        {
            var result = await Call.Invoke(_connector, "GetLicenseStatus");
            Assert.True((bool)result["ok"]);
            Assert.Equal("none", (string)result["state"]);
            Assert.Empty(result["products"]);
        }

        [Fact]
        public async Task ActivateLicenseRefusesMadeUpKey()
        {
            // The key is made up by the test, so the route answers ok false with LICENSE_INVALID
            // instead of throwing.
            var result = await Call.Invoke(_connector, "ActivateLicense", new { key = "TIA-AAAA-BBBB-CCCC" });
            Assert.False((bool)result["ok"]);
            Assert.Equal("LICENSE_INVALID", (string)result["error"]);
        }

        [Fact]
        public async Task CreateActivationRequestNeedsEmail()
        {
            // Without an email argument the request is refused as INVALID_ARGUMENT, even though
            // org is given.
            var result = await Call.Invoke(_connector, "CreateActivationRequest", new { org = "Plant" });
            Assert.Equal("INVALID_ARGUMENT", (string)result["error"]);
        }

        [Fact]
        public async Task LimitedOperationLeaseIsGrantedWithinLimitAndReleased()
        {
            // A plan of 3 objects fits the free limit: the lease is reserved, its cost equals the
            // planned object count, and its operationId is what EndLimitedOperation takes to
            // release it.
            var lease = await Call.Invoke(_connector, "BeginLimitedOperation", new { kind = "import", plannedObjects = 3 });
            Assert.True((bool)lease["reserved"]);
            Assert.Equal(3, (int)lease["cost"]);
            var end = await Call.Invoke(_connector, "EndLimitedOperation", new { operationId = (string)lease["operationId"] });
            Assert.True((bool)end["success"]);

            // 11 planned objects exceed the limit. The earlier lease was already ended, so the
            // refusal comes from the plan size alone and is reported through reasonCode.
            var over = await Call.Invoke(_connector, "BeginLimitedOperation", new { kind = "import", plannedObjects = 11 });
            Assert.Equal("LICENSE_LIMIT_EXCEEDED", (string)over["reasonCode"]);
        }

        [Fact]
        public async Task LicenseKeyAndDeactivateWorkOnEmptyStore()
        {
            var key = await Call.Invoke(_connector, "GetLicenseKey");
            Assert.True((bool)key["ok"]);
            Assert.Null((string)key["licenseKey"]);
            // A product slug with a space and an exclamation mark is refused as INVALID_ARGUMENT,
            // while the call with no product succeeds even though the store is empty.
            var deactivated = await Call.Invoke(_connector, "DeactivateLicense", new { product = "bad slug!" });
            Assert.Equal("INVALID_ARGUMENT", (string)deactivated["error"]);
            Assert.True((bool)(await Call.Invoke(_connector, "DeactivateLicense"))["ok"]);
        }

        [Fact]
        public async Task SetLicenseBlockedRefusesMalformedId()
        {
            // A licence id of the wrong shape is refused before any blocking is attempted.
            var result = await Call.Invoke(_connector, "SetLicenseBlocked", new { licenseId = "not a licence id" });
            Assert.Equal("INVALID_ARGUMENT", (string)result["error"]);
        }

        [Fact]
        public async Task GetHardwareIdGivesAnIdFromTheFallbackFingerprint()
        {
            var result = await Call.Invoke(_connector, "GetHardwareId");
            // The id must be four groups of five upper-case letters or digits joined by hyphens,
            // e.g. ABCDE-12345-FGHIJ-67890.
            Assert.Matches("^[0-9A-Z]{5}(-[0-9A-Z]{5}){3}$", (string)result["hwid"]);
        }

        [Fact]
        public async Task UnknownMethodListsTheRoutes()
        {
            var result = await Call.Invoke(_connector, "NoSuchMethod");
            Assert.False((bool)result["success"]);
            // The error details for an unknown method list the known route names, so
            // GetLicenseStatus appears among them.
            Assert.Contains("GetLicenseStatus", (string)result["details"]);
        }

        [Fact]
        public async Task ProRouteIsDeniedWithoutLicense()
        {
            var result = await Call.Invoke(_connector, "GetProjectLanguages");
            Assert.Equal("LICENSE_REQUIRED", (string)result["reasonCode"]);
            // evaluationState names the feature gate that refused the call, here the Pro languages
            // gate rather than a generic denial.
            Assert.Equal("pro.languages", (string)result["evaluationState"]);
        }

        [Fact]
        public async Task MissingMethodComesBackAsError()
        {
            // Invoke is called directly with an empty request dictionary and no method key; the
            // serialised result carries success false rather than the call throwing.
            var result = System.Text.Json.JsonSerializer.Serialize(await _connector.Invoke(new System.Collections.Generic.Dictionary<string, object>()));
            Assert.Contains("\"success\":false", result);
        }
    }
}
