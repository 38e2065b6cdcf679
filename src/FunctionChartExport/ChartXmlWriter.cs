using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>Names, reading and writing of the CFC chart document (the exchange format of TIA Portal).</summary>
    internal static class ChartXmlWriter
    {
        /// <summary>The namespace of every element of a chart document.</summary>
        internal static readonly XNamespace Namespace = "urn:simaticml:cfc";

        /// <summary>An element name of the chart document.</summary>
        internal static XName Name(string name) => Namespace + name;

        /// <summary>The settings chart files are read with.</summary>
        internal static XmlReaderSettings ReaderSettings() => new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };

        /// <summary>A FolderPath segment as a folder (or file) name on disk: characters a file name cannot hold become '_'.</summary>
        internal static string ToFileName(string segment) =>
            new string(segment.Select(c => c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray()).TrimEnd('.', ' ');

        internal static void Write(XDocument document, string path) => document.Save(path);
    }
}
