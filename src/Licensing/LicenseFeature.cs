/*
 * Holds one named license entry's verification status, record and reason token, collected while
 * the license state is built.
 */
namespace Licensing
{
    internal sealed class LicenseFeature
    {
        internal string Name { get; set; } = "";

        internal LicenseState2 Status { get; set; }

        internal LicenseRecord Schedule { get; set; }

        internal string Token { get; set; }
    }
}
