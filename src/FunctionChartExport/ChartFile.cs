/*
 * Turns file and folder arguments into a sorted, deduplicated list of .cfc.xml paths. Each file is
 * loaded with line info and checked for a Document root with a FunctionChartsFolder and exactly
 * one Program chart. Problems are recorded as line-numbered messages on a ChartFile rather than
 * thrown. LoadAll runs the format validator only on files whose Document was set, then passes the
 * whole list, failed files included, to the importer. When a file sits below a Charts directory,
 * the subfolders in between become the chart group, and the chart's stored FolderPath is rewritten
 * to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>A chart file message - kind <c>error</c>, <c>warning</c> or <c>info</c>, plus a line (1-based, 0 = unknown).</summary>
    internal sealed class ChartMessage
    {
        /// <summary>
        /// The kind is stored unchanged; only the exact lowercase string "error" makes IsError
        /// true.
        /// </summary>
        internal ChartMessage(string kind, string message, int lineNumber)
        {
            severity = kind;
            text = message;
            line = lineNumber;
        }
        internal string GetSeverity()
        {
            return severity;
        }
        internal string GetText()
        {
            return text;
        }
        internal int GetLine()
        {
            return line;
        }
        internal bool IsError()
        {
            // An ordinal, case-sensitive compare, so a kind of "Error" is not counted by
            // HasErrors.
            return GetSeverity() == "error";
        }
        public override string ToString()
        {
            return ((GetLine() > 0) ? string.Format("line {0}: ", GetLine()) : "") + GetText();
        }
        private readonly int line;
        private readonly string text;
        private readonly string severity;
    }

    /// <summary>A chart file read from disk, with its messages.</summary>
    internal sealed class ChartFile
    {
        internal ChartFile(string path)
        {
            fullPath = path;
        }
        internal string GetFullPath()
        {
            return fullPath;
        }
        internal string GetChartName()
        {
            return chartName;
        }
        internal void SetChartName(string name)
        {
            chartName = name;
        }
        internal string GetChartGroup()
        {
            return chartGroup;
        }
        internal void SetChartGroup(string group)
        {
            chartGroup = group;
        }
        /// <summary>The parsed chart document. <c>null</c> when the file could not be read as a chart file.</summary>
        internal XDocument Document
        {
            get
            {
                return document;
            }
            set
            {
                document = value;
            }
        }
        internal List<ChartMessage> GetMessages()
        {
            return messages;
        }
        /// <summary>True when the file did not load or holds an error.</summary>
        internal bool HasErrors()
        {
            // A null Document counts as failed even with no messages. A file can also have a
            // Document and still fail through an error message, for example when it holds two
            // charts.
            return (Document == null) ? true : Enumerable.Any<ChartMessage>(GetMessages(), m => m.IsError());
        }

        /// <summary>The first <c>Program</c> element of the document.</summary>
        internal XElement Chart
        {
            get
            {
                // Null when there is no Document or no Program element; with several Program
                // elements, only the first is returned.
                return (Document != null) ? Enumerable.FirstOrDefault<XElement>(ChartExporter.SelectProgramElements(Document)) : null;
            }
        }
        internal void AddError(string message, XObject node = null)
        {
            GetMessages().Add(new ChartMessage("error", message, LineOf(node)));
        }
        internal void AddWarning(string message, XObject node = null)
        {
            GetMessages().Add(new ChartMessage("warning", message, LineOf(node)));
        }
        internal void AddInfo(string message, XObject node = null)
        {
            GetMessages().Add(new ChartMessage("info", message, LineOf(node)));
        }
        internal static int LineOf(XObject node)
        {
            IXmlLineInfo lineInfo = node as IXmlLineInfo;
            // Only nodes parsed with LoadOptions.SetLineInfo carry positions; elements built in
            // code, such as those added by SetFolderPath, report 0.
            return ((lineInfo == null) || (!lineInfo.HasLineInfo())) ? 0 : lineInfo.LineNumber;
        }

        private readonly string fullPath;
        /// <summary>
        /// Empty until LoadChart gets past the root and chart-count checks and reads the Program's
        /// Name attribute.
        /// </summary>
        private string chartName = "";
        private string chartGroup = "";
        private XDocument document;
        private readonly List<ChartMessage> messages = new List<ChartMessage>();
    }

    internal static class ChartFiles
    {
        /// <summary>Resolves file/folder inputs into the list of .cfc.xml files (folders recurse).</summary>
        internal static List<string> ExpandPaths(IEnumerable<string> paths)
        {
            List<string> files = new List<string>();
            // Blank entries are skipped, and a path that is neither an existing directory nor an
            // existing file is dropped without a message.
            foreach (string path in Enumerable.Where<string>(paths, p => !string.IsNullOrWhiteSpace(p)))
            {
                if (Directory.Exists(path))
                {
                    // Each folder's matches are sorted case-insensitively, and subfolders are
                    // included. Across inputs, order follows the input order, and an explicit file
                    // is taken whatever its extension.
                    files.AddRange(Enumerable.OrderBy<string, string>(Directory.EnumerateFiles(path, "*.cfc.xml", SearchOption.AllDirectories), p => p, StringComparer.OrdinalIgnoreCase));
                }
                else if (File.Exists(path))
                {
                    files.Add(path);
                }
            }
            // Paths are made absolute before Distinct, so a relative and an absolute spelling of
            // one file collapse into one entry. Distinct keeps the first occurrence, so the order
            // above survives.
            return Enumerable.ToList<string>(Enumerable.Distinct<string>(Enumerable.Select<string, string>(files, Path.GetFullPath), StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Reads the chart files, validates each loaded one and runs the checks across all files.</summary>
        internal static List<ChartFile> LoadAll(IEnumerable<string> paths)
        {
            // One ChartFile per path, in input order; parse and read failures come back as
            // messages on the file instead of exceptions.
            List<ChartFile> files = Enumerable.ToList<ChartFile>(Enumerable.Select<string, ChartFile>(paths, LoadChart));
            // Validation needs a Document, so files rejected during loading skip it but stay in
            // the list.
            foreach (ChartFile item in Enumerable.Where<ChartFile>(files, file => file.Document != null))
            {
                ExchangeFormatValidator.Validate(item);
            }
            // Every file, loaded or not, is handed over, so the importer sees the complete set.
            ChartFileImporter.ImportCharts(files);
            return files;
        }

        /// <summary>The message for a file that does not parse as XML - naming the malformed spot.</summary>
        internal static string DescribeXmlError(XmlException exception)
        {
            // A LineNumber of 0 means the exception carries no position, so the message gives
            // none.
            if (exception.LineNumber <= 0)
            {
                return "Not a valid XML file: the XML is malformed (an unclosed or misspelt element, a missing quote, a character that needs escaping).";
            }
            return string.Format("Not a valid XML file: the XML breaks off or is malformed at line {0}, position {1} (an unclosed or misspelt element, a missing quote, a character that needs escaping).", exception.LineNumber, exception.LinePosition);
        }

        internal static ChartFile LoadChart(string path)
        {
            ChartFile file = new ChartFile(Path.GetFullPath(path));
            XDocument document;
            try
            {
                // The reader is disposed before any checks run, so the file is closed once the
                // document is in memory.
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(path, ChartXmlWriter.ReaderSettings()))
                {
                    // SetLineInfo is what lets LineOf report line numbers in later errors on this
                    // document.
                    document = XDocument.Load(reader, LoadOptions.SetLineInfo);
                }
            }
            catch (XmlException ex)
            {
                // Added directly because there is no node to take a line from; the line comes from
                // the exception. Document stays null, so HasErrors is true and validation is
                // skipped.
                file.GetMessages().Add(new ChartMessage("error", DescribeXmlError(ex), ex.LineNumber));
                return file;
            }
            catch (Exception ex)
            {
                file.AddError("The file cannot be read: " + ex.Message, null);
                return file;
            }
            XElement root = document.Root;
            // On this path Document is never set, so the file counts as failed and is not
            // validated.
            if ((root == null) || (root.Name != ChartXmlWriter.Name("Document")) || (root.Element(ChartXmlWriter.Name("FunctionChartsFolder")) == null))
            {
                file.AddError("Not a CFC chart file: the root must be <Document xmlns=\"" + ChartXmlWriter.Namespace.NamespaceName + "\"> with a <FunctionChartsFolder> (the exchange format of TIA Portal).", root);
                return file;
            }
            // Set before the chart-count check, so a file with zero or several charts still gets
            // validated while its error keeps HasErrors true.
            file.Document = document;
            List<XElement> programs = Enumerable.ToList<XElement>(ChartExporter.SelectProgramElements(document));
            if (programs.Count != 1)
            {
                // With several charts, the error points at the second Program, the first extra
                // one; with none, it points at the root.
                file.AddError((programs.Count == 0) ? "The file holds no chart (FunctionChartsFolder/ObjectList/Resource/ObjectList/Charts/ObjectList/Program)." : string.Format("The file holds {0} top-level charts - one chart per file.", programs.Count), Enumerable.FirstOrDefault<XElement>(Enumerable.Skip<XElement>(programs, 1)) ?? root);
                return file;
            }
            XElement program = programs[0];
            // A missing Name attribute becomes an empty string and so gets the error below;
            // surrounding whitespace is trimmed off.
            file.SetChartName(((string)program.Attribute("Name") ?? "").Trim());
            if (file.GetChartName().Length == 0)
            {
                file.AddError("The chart has no Name.", program);
            }
            string type = (string)program.Attribute("Type");
            // A missing Type is accepted; only an explicit value other than the exact,
            // case-sensitive "Cfc" is an error.
            if ((type != null) && (type != "Cfc"))
            {
                file.AddError("The chart has Type=\"" + type + "\" - only CFC charts (Type=\"Cfc\") are supported.", program);
            }
            bool moved;
            file.SetChartGroup(ResolveChartGroup(file.GetFullPath(), ChartExporter.GetFolderPath(program), out moved));
            if (moved)
            {
                // The loaded document is changed in place, so later steps and exports see the
                // group taken from disk, not the one stored in the file.
                SetFolderPath(program, file.GetChartGroup());
                file.AddInfo("The file lies in the chart group \"" + file.GetChartGroup() + "\" - the chart goes there.", program);
            }
            return file;
        }

        /// <summary>Derives the chart group from the folders below a <c>Charts</c> folder on the file's path; <c>True</c> when that differs from the given folder path.</summary>
        internal static string ResolveChartGroup(string filePath, string folderPath, out bool moved)
        {
            // The walk goes up from the file's directory, collecting folder names until one is
            // named Charts in any case. For /p/Charts/Pumps/Stage1/a.cfc.xml it collects Stage1,
            // then Pumps.
            moved = false;
            string directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
            List<string> folders = new List<string>();
            for (; !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory))
            {
                string fileName = Path.GetFileName(directory);
                if (string.Equals(fileName, "Charts", StringComparison.OrdinalIgnoreCase))
                {
                    // Names were gathered innermost first; reversing gives Pumps, Stage1, joined
                    // below as "Pumps/Stage1".
                    folders.Reverse();
                    // The stored folder path is split on '/', empty segments dropped, each part
                    // trimmed and passed through ChartXmlWriter.ToFileName so it compares with the folder
                    // names taken from disk; the comparison ignores case.
                    List<string> storedFolders = Enumerable.ToList<string>(Enumerable.Select<string, string>((folderPath ?? "").Split(new char[]{'/'}, StringSplitOptions.RemoveEmptyEntries), s => ChartXmlWriter.ToFileName(s.Trim())));
                    // On a match, the stored path is returned as written, keeping its own
                    // spelling, and moved stays false.
                    if (Enumerable.SequenceEqual<string>(storedFolders, folders, StringComparer.OrdinalIgnoreCase))
                    {
                        return folderPath ?? "";
                    }
                    moved = true;
                    // A file directly inside Charts yields an empty folder list. If the stored
                    // path has segments, the result is "" and moved is true.
                    return string.Join("/", folders);
                }
                folders.Add(fileName);
            }
            // No Charts ancestor: the stored path is kept, moved is false, and a null stored path
            // becomes "".
            return folderPath ?? "";
        }

        /// <summary>Writes the folder path into the export document.</summary>
        internal static void SetFolderPath(XElement chart, string folderPath)
        {
            // The AttributeList and FolderPath elements are created only when missing; otherwise
            // the existing FolderPath value is overwritten.
            XElement attributes = chart.Element(ChartXmlWriter.Name("AttributeList"));
            if (attributes == null)
            {
                attributes = new XElement(ChartXmlWriter.Name("AttributeList"));
                // AddFirst places the new AttributeList ahead of the chart's other children.
                chart.AddFirst(attributes);
            }
            XElement folderPathElement = attributes.Element(ChartXmlWriter.Name("FolderPath"));
            if (folderPathElement == null)
            {
                attributes.Add(new XElement(ChartXmlWriter.Name("FolderPath"), folderPath));
                return;
            }
            // Setting Value replaces all existing content of the FolderPath element with the text.
            folderPathElement.Value = folderPath;
        }
    }

    /// <summary>The headers and state of a conversion.</summary>
    internal sealed class ChartTemplate
    {
        internal XElement ChartElement
        {
            get
            {
                return chartElement;
            }
            set
            {
                chartElement = value;
            }
        }
        internal string GetFolderName()
        {
            return folderName;
        }
        internal void SetFolderName(string value)
        {
            folderName = value;
        }
        internal string GetObjectVersion()
        {
            return objectVersion;
        }
        internal void SetObjectVersion(string value)
        {
            objectVersion = value;
        }
        internal string GetExchangeFormat()
        {
            return exchangeFormat;
        }
        internal void SetExchangeFormat(string value)
        {
            exchangeFormat = value;
        }
        internal string GetFormatRevision()
        {
            return formatRevision;
        }
        internal void SetFormatRevision(string value)
        {
            formatRevision = value;
        }
        internal Dictionary<string, ValueTuple<string, string>> Attributes
        {
            get
            {
                return attributes;
            }
        }
        internal List<XElement> GetObjects()
        {
            return objects;
        }
        internal List<XElement> GetWires()
        {
            return wires;
        }
        internal List<XElement> GetNetworks()
        {
            return networks;
        }
        internal Dictionary<string, XElement> GetObjectsByName()
        {
            return objectsByName;
        }
        internal List<string> GetSymbols()
        {
            return symbols;
        }
        internal IReadOnlyList<string> GetTags()
        {
            return tags;
        }
        internal void SetTags(IReadOnlyList<string> value)
        {
            tags = value;
        }
        internal int GetRevision()
        {
            return revision;
        }
        internal void SetRevision(int value)
        {
            revision = value;
        }
        private XElement chartElement;
        /// <summary>
        /// Header fields start with these defaults and keep them unless a setter replaces them.
        /// </summary>
        private string folderName = "Charts";
        private string objectVersion = "1";
        private string exchangeFormat = "S7TIA;V2.0;0";
        private string formatRevision = "2";
        /// <summary>
        /// Keys compare ordinally, so names differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, ValueTuple<string, string>> attributes = new Dictionary<string, ValueTuple<string, string>>(StringComparer.Ordinal);
        private readonly List<XElement> objects = new List<XElement>();
        private readonly List<XElement> wires = new List<XElement>();
        private readonly List<XElement> networks = new List<XElement>();
        /// <summary>
        /// A case-sensitive name lookup; nothing in this class keeps it in step with the objects
        /// list.
        /// </summary>
        private readonly Dictionary<string, XElement> objectsByName = new Dictionary<string, XElement>(StringComparer.Ordinal);
        private readonly List<string> symbols = new List<string>();
        private int revision;
        /// <summary>
        /// Starts as an empty array, so GetTags returns an empty list, not null, until SetTags is
        /// given something else.
        /// </summary>
        private IReadOnlyList<string> tags = Array.Empty<string>();
    }

    /// <summary>A chart with its name, path, document and counts.</summary>
    internal sealed class ChartContext
    {
        internal ChartContext(string chartName, string chartPath, XDocument chartDocument)
        {
            name = chartName;
            path = chartPath;
            document = chartDocument;
        }
        internal string GetName()
        {
            return name;
        }
        internal string GetPath()
        {
            return path;
        }
        internal XDocument GetDocument()
        {
            return document;
        }
        internal int GetObjectCount()
        {
            return objectCount;
        }
        internal void SetObjectCount(int value)
        {
            objectCount = value;
        }
        internal int GetConnectionCount()
        {
            return connectionCount;
        }
        internal void SetConnectionCount(int value)
        {
            connectionCount = value;
        }
        internal IReadOnlyList<string> GetNotes()
        {
            return notes;
        }
        internal void SetNotes(IReadOnlyList<string> value)
        {
            notes = value;
        }
        private readonly string name;
        private readonly string path;
        private readonly XDocument document;
        private int objectCount;
        private int connectionCount;
        /// <summary>
        /// Empty by default, so GetNotes returns an empty list until SetNotes is called.
        /// </summary>
        private IReadOnlyList<string> notes = Array.Empty<string>();
    }
}
