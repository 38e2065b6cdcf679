using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.MultiLingual
{
    /// <summary>
    /// TIA Portal version numbers ("V21.1", "V18"...) - TIA Portal imports files of its own and older versions only.
    /// </summary>
    internal static class TiaVersion
    {
        /// <summary>The version in a path such as "...\Portal V21.1\...".</summary>
        private static readonly Regex PathVersion = new Regex(
            @"Portal V(\d+)(?:[._](\d+))?(?=[\\/]|$)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The version an export names in its header: &lt;Engineering version="V21.1" ...&gt;.</summary>
        private static readonly Regex ExportVersion = new Regex(
            @"<Engineering\s+version\s*=\s*""V?(\d+)(?:\.(\d+))?""",
            RegexOptions.CultureInvariant);

        /// <summary>"V21.1", "V21" or "21.1" -> 21 and 1 (0 for a missing or unreadable minor).</summary>
        private static readonly Regex AnyVersion = new Regex(
            @"^V?(\d+)(?:[._](\d+))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>The TIA Portal versions offered in the file filters.</summary>
        internal static readonly string[] SupportedVersions = { "V21.1", "V21", "V20", "V19", "V18", "V17" };

        /// <summary>The TIA Portal version a path lies in ("...\Portal V21.1\..." -> "V21.1"), or null.</summary>
        internal static string VersionFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // The version must be followed by a path separator or the end of the text: "Portal
            // V21.1\bin" matches and "Portal V21.1x" does not. The minor may also be written with
            // "_", as in "V21_1".
            Match source = PathVersion.Match(path);
            return source.Success ? FormatVersion(source.Groups[1].Value, source.Groups[2].Value) : null;
        }

        /// <summary>The TIA Portal version an export header names, or null.</summary>
        internal static string VersionFromEngineeringXml(string fileText)
        {
            if (string.IsNullOrEmpty(fileText))
            {
                return null;
            }

            // This pattern is case-sensitive except for the optional "V", and only the first
            // header in the text is read.
            Match header = ExportVersion.Match(fileText);
            return header.Success ? FormatVersion(header.Groups[1].Value, header.Groups[2].Value) : null;
        }

        /// <summary>-1 / 0 / 1 - older / the same release / newer; 0 when either version is unreadable.</summary>
        internal static int CompareVersions(string a, string b)
        {
            int majorA, minorA, majorB, minorB;
            // An unreadable version on either side gives 0, so IsNewerVersion is false and the
            // import is not blocked.
            if (!TryParseVersion(a, out majorA, out minorA) || !TryParseVersion(b, out majorB, out minorB)) { return 0; }
            // A missing minor counts as 0, so "V21" and "V21.0" are the same release and "V21.1"
            // is newer than "V21".
            return majorA != majorB ? majorA.CompareTo(majorB) : minorA.CompareTo(minorB);
        }

        internal static bool IsNewerVersion(string candidate, string current)
        {
            return CompareVersions(candidate, current) > 0;
        }

        /// <summary>A message when the file was exported from a NEWER TIA Portal than the linked one - null when it imports fine.</summary>
        internal static string BuildImportBlockedMessage(string fileName, string exportVersion, string linked)
        {
            // null also when either version is unreadable, so an unknown version never blocks the
            // import.
            if (!IsNewerVersion(exportVersion, linked))
            {
                return null;
            }

            return fileName + " was exported from TIA Portal " + exportVersion + " - TIA Portal " + linked +
                " cannot import it (TIA Portal imports files of its own and older versions only). " +
                "Import it into TIA Portal " + exportVersion + " or newer, or export the object again from TIA Portal " + linked + ".";
        }

        /// <summary>"V21.1" -> ".ap21_1", "V21" -> ".ap21" - the project file extension of a version.</summary>
        internal static string GetProjectExtension(string version)
        {
            int major, minor;
            // ".ap*" matches every project extension.
            if (!TryParseVersion(version, out major, out minor)) { return ".ap*"; }
            return minor > 0
                ? string.Format(".ap{0}_{1}", major, minor)
                : string.Format(".ap{0}", major);
        }

        /// <summary>
        /// The open dialog's filters - the projects of the current major release up to the current version first, then
        /// every supported version's, then all TIA Portal projects.
        /// </summary>
        internal static string BuildOpenFileFilter(string currentVersion)
        {
            int currentMajor, currentMinor;
            // The current version is rewritten in the "V21.1" form so it can be matched against
            // SupportedVersions by plain string equality below; "21_1" becomes "V21.1".
            string linked = TryParseVersion(currentVersion, out currentMajor, out currentMinor)
                ? (currentMinor > 0 ? string.Format("V{0}.{1}", currentMajor, currentMinor) : string.Format("V{0}", currentMajor))
                : null;

            List<string> parts = new List<string>();
            if (linked != null)
            {
                // With "V21.1" this gives "*.ap21_1;*.ap21". With "V21" it gives only "*.ap21",
                // because V21.1 is newer.
                List<string> own = SupportedVersions.Where(version =>
                    {
                        int major, minor;
                        return TryParseVersion(version, out major, out minor) && major == currentMajor && CompareVersions(version, linked) <= 0;
                    })
                    .Select(version => "*" + GetProjectExtension(version)).ToList();
                // A major release that is not in SupportedVersions, such as "V22", gets just its
                // own extension.
                if (own.Count == 0) { own.Add("*" + GetProjectExtension(linked)); }
                // Description and pattern pairs, all joined by '|', as the Windows file dialog
                // filter expects.
                parts.Add("TIA Portal " + linked + " Projects (" + string.Join(";", own) + ")|" + string.Join(";", own));
            }

            foreach (string version in SupportedVersions)
            {
                // Only the exact current version is skipped. Other versions of the same major
                // release get their own entries again.
                if (version == linked) { continue; }
                string pattern = "*" + GetProjectExtension(version);
                parts.Add("TIA Portal " + version + " Projects (" + pattern + ")|" + pattern);
            }

            // The catch-all filter always comes last.
            parts.Add("All TIA Projects (*.ap*)|*.ap*");
            return string.Join("|", parts);
        }

        /// <summary>Splits a version such as "V21.1" into its major and minor number.</summary>
        internal static bool TryParseVersion(string version, out int major, out int minor)
        {
            major = 0;
            minor = 0;
            if (string.IsNullOrEmpty(version))
            {
                return false;
            }

            // Only the start has to match, and the rest is ignored: "V21.1 Update 2" gives 21 and
            // 1. A major number too large for int fails.
            Match match = AnyVersion.Match(version.Trim());
            if (!match.Success || !int.TryParse(match.Groups[1].Value, out major))
            {
                return false;
            }

            if (match.Groups[2].Success && match.Groups[2].Value.Length > 0)
            {
                // A minor number too large for int stays 0, and the result is still true.
                int.TryParse(match.Groups[2].Value, out minor);
            }

            return true;
        }

        /// <summary>"21" and "1" -> "V21.1"; a missing or zero minor is left out.</summary>
        private static string FormatVersion(string major, string minor)
        {
            // Minor "0" is dropped, so "21" and "0" give "V21", the same form as a version without
            // a minor.
            return !string.IsNullOrEmpty(minor) && minor != "0"
                ? "V" + major + "." + minor
                : "V" + major;
        }
    }
}
