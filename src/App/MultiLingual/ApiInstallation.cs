/*
 * Picks one API installation out of the ones found. Installations with no ancestor folder named
 * PublicAPI are dropped, and the rest are grouped by the folder above that PublicAPI folder. A
 * group whose root is the parent of the Bin folder of a running executable is favoured first, then
 * a group whose version matches the request, then the highest version. Inside the chosen group,
 * the matching installation is returned, or else the highest one. Paths are normalized so that
 * roots compare equal ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace App.MultiLingual
{
    internal sealed class ApiInstallation
    {
        private readonly string apiName;

        private readonly Version version;

        private readonly string directory;

        /// <summary>
        /// Stores the values as given, with no checks; the directory may be null or empty.
        /// </summary>
        internal ApiInstallation(string apiName, Version version, string directory)
        {
            this.apiName = apiName;
            this.version = version;
            this.directory = directory;
        }

        internal string GetApiName()
        {
            return apiName;
        }

        internal Version GetVersion()
        {
            return version;
        }

        internal string GetDirectory()
        {
            return directory;
        }

        /// <summary>
        /// Computed again on every read by walking up the directory tree. It is null when the
        /// directory is empty or no ancestor is named PublicAPI.
        /// </summary>
        internal string RootPath
        {
            get
            {
                return ApiInstallationSelector.FindPublicApiRoot(this.GetDirectory());
            }
        }

        public override string ToString()
        {
            return string.Format("{0}: API {1} in {2}", this.GetApiName(), this.GetVersion(), this.GetDirectory());
        }
    }
    internal static class ApiInstallationSelector
    {
        /// <summary>
        /// Returns null only when no installation has a root. Versions match on major and minor,
        /// with a negative minor counted as zero.
        /// </summary>
        internal static ApiInstallation SelectApiInstallation(IEnumerable<ApiInstallation> installations, Version requestedVersion, IEnumerable<string> runningExecutables)
        {
            List<ApiInstallation> apis = installations.Where(api => api.RootPath != null).ToList();
            if (apis.Count == 0)
            {
                return null;
            }
            // Executables not directly inside a Bin folder give null and are left out, so they
            // can't match any group.
            HashSet<string> roots = new HashSet<string>(runningExecutables.Select(FindRootFromBin).Where(root => root != null).Select(root => root), StringComparer.OrdinalIgnoreCase);
            // The group version is parsed from the first member's API name, not taken from
            // GetVersion. It becomes 0.0 when the name doesn't parse, which sorts lowest.
            List<ApiInstallationGroup<string, Version, List<ApiInstallation>>> all = apis.GroupBy(api => api.RootPath, StringComparer.OrdinalIgnoreCase).Select(grouping => new ApiInstallationGroup<string, Version, List<ApiInstallation>>(grouping.Key, ParseVersion(grouping.First().GetApiName()), grouping.ToList())).ToList();
            ApiInstallationGroup<string, Version, List<ApiInstallation>> preferred = all.Where(candidate => VersionsMatch(candidate.Version, requestedVersion)).OrderByDescending(candidate => candidate.Version).FirstOrDefault();
            List<ApiInstallationGroup<string, Version, List<ApiInstallation>>> matching = all.Where(candidate => roots.Contains(candidate.Root)).ToList();
            ApiInstallationGroup<string, Version, List<ApiInstallation>> group;
            if (matching.Count > 0)
            {
                // Example: running roots C:\A (17.0) and C:\B (18.0). A 17.0 request picks C:\A
                // because the preferred group is among the running ones. A 19.0 request has no
                // preferred group, so C:\B, the highest, wins.
                group = ((preferred != null && matching.Contains(preferred)) ? preferred : matching.OrderByDescending(candidate => candidate.Version).First());
            }
            else
            {
                group = preferred ?? all.OrderByDescending(candidate => candidate.Version).First();
            }
            // First() can't throw, since a GroupBy group always has at least one member. Among
            // equal matches, the first in group order wins.
            return group.Apis.FirstOrDefault(api => VersionsMatch(api.GetVersion(), requestedVersion)) ?? group.Apis.OrderByDescending(api => api.GetVersion()).First();
        }

        /// <summary>
        /// Example: C:\X\PublicAPI\V17 gives C:\X. The nearest PublicAPI ancestor decides. If that
        /// folder has no parent, the result is null, and the search does not go further up.
        /// </summary>
        internal static string FindPublicApiRoot(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return null;
            }
            for (DirectoryInfo directoryInfo = new DirectoryInfo(NormalizePath(directory)); directoryInfo != null; directoryInfo = directoryInfo.Parent)
            {
                if (string.Equals(directoryInfo.Name, "PublicAPI", StringComparison.OrdinalIgnoreCase))
                {
                    if (directoryInfo.Parent != null)
                    {
                        return NormalizePath(directoryInfo.Parent.FullName);
                    }
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Example: C:\X\Bin\app.exe gives C:\X, while C:\X\app.exe gives null. Malformed paths
        /// that raise ArgumentException also give null.
        /// </summary>
        internal static string FindRootFromBin(string executablePath)
        {
            if (string.IsNullOrEmpty(executablePath))
            {
                return null;
            }
            try
            {
                string text = Path.GetDirectoryName(NormalizePath(executablePath));
                if (text == null || !string.Equals(Path.GetFileName(text), "Bin", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                string directoryName = Path.GetDirectoryName(text);
                return (directoryName == null) ? null : NormalizePath(directoryName);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Text that can't be parsed yields 0.0 instead of failing.
        /// </summary>
        internal static Version ParseVersion(string text)
        {
            if (TiaVersion.TryParseVersion(text, out var major, out var minor))
            {
                return new Version(major, minor);
            }
            return new Version(0, 0);
        }

        /// <summary>
        /// A parsed 17.0 is labelled V17 and 17.1 is labelled V17.1. Text that doesn't parse
        /// becomes V0.
        /// </summary>
        internal static string FormatVersionLabel(string apiName)
        {
            Version version = ParseVersion(apiName);
            if (version.Minor <= 0)
            {
                return $"V{version.Major}";
            }
            return $"V{version.Major}.{version.Minor}";
        }

        /// <summary>
        /// Build and revision are ignored, so 17.0.1 matches 17.0.
        /// </summary>
        private static bool VersionsMatch(Version left, Version right)
        {
            if (left.Major == right.Major)
            {
                return Math.Max(0, left.Minor) == Math.Max(0, right.Minor);
            }
            return false;
        }

        /// <summary>
        /// If GetFullPath fails, the slash-converted text is kept as it is. Trimming trailing
        /// backslashes lets C:\X\ and c:\x meet under the case-insensitive comparers.
        /// </summary>
        private static string NormalizePath(string path)
        {
            string text = path.Replace('/', '\\');
            try
            {
                text = Path.GetFullPath(text);
            }
            catch (Exception)
            {
            }
            return text.TrimEnd('\\');
        }
    }

    /// <summary>One group of API installations under one install root.</summary>
    internal sealed record ApiInstallationGroup<TRoot, TVersion, TApis>(TRoot Root, TVersion Version, TApis Apis);
}
