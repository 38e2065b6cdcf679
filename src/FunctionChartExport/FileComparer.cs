using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    internal static class FileComparer
    {
        /// <summary>
        /// Whether two SimaticML files hold the same object: equal once their DocumentInfo, which
        /// a fresh export always writes anew (its creation time), is left out, whatever the layout.
        /// </summary>
        internal static bool IsEquivalent(string left, string right)
        {
            return Content(left) == Content(right);
        }

        private static string Content(string path)
        {
            XDocument document = XDocument.Load(path);
            document.Root?.Elements().Where(element => element.Name.LocalName == "DocumentInfo").Remove();
            return document.Root?.ToString(SaveOptions.DisableFormatting);
        }
    }
}
