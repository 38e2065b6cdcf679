using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>Compares an exported file with a file on disk.</summary>
    internal static class FileComparer
    {
        /// <summary>
        /// Equal when both documents hold the same objects, leaving out layout and what a fresh
        /// export always rewrites (the Engineering and DocumentInfo elements, and the ignored
        /// element names).
        /// </summary>
        internal static bool IsEquivalent(string exportedPath, string filePath, IEnumerable<string> ignoredElements = null)
        {
            var ignored = new HashSet<string>(ignoredElements ?? Enumerable.Empty<string>()) { "Engineering", "DocumentInfo" };
            return Normalize(exportedPath, ignored) == Normalize(filePath, ignored);
        }

        private static string Normalize(string path, ISet<string> ignored)
        {
            var document = XDocument.Load(path);
            document.Descendants().Where(e => ignored.Contains(e.Name.LocalName)).ToList().ForEach(e => e.Remove());
            return document.Root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
