/*
 * Splits an exported chart-folder document into one standalone document per top-level chart, and
 * builds such documents. CreateChartEntries walks the Program elements under the Resource's Charts
 * folder. For each it gathers the run sequence statements of the same name, the block types the
 * program refers to, the alarm classes the program or those block types refer to, and the tasks
 * the statements refer to. BuildChartDocument assembles these under the source's DocumentInfo.
 * IdRenumberer then renumbers the IDs from 1, and the references it reports as dangling become the
 * chart's notes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>Reads and builds chart documents: the charts of a document and one document per chart.</summary>
    internal static partial class ChartExporter
    {
        /// <summary>The top-level charts: FunctionChartsFolder/ObjectList/Resource/ObjectList/Charts/ObjectList/Program.</summary>
        internal static IEnumerable<XElement> SelectProgramElements(XDocument document) =>
            Resource(document)?.Element(ChartXmlWriter.Name("Charts"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Program")) ?? Enumerable.Empty<XElement>();

        /// <summary>
        /// Yields "" when the program has no AttributeList or FolderPath element.
        /// </summary>
        internal static string GetFolderPath(XElement program) =>
            (string)program.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("FolderPath")) ?? "";

        internal static XDocument ReadChartFolder(string path) => XDocument.Load(path);

        /// <summary>
        /// Counts the same elements SelectProgramElements yields, so it is 0 when any level of the
        /// path is missing.
        /// </summary>
        internal static int GetChartCount(this XDocument document) => SelectProgramElements(document).Count();

        /// <summary>
        /// A program without a Name attribute contributes "".
        /// </summary>
        internal static IEnumerable<string> GetChartNames(this XDocument document) =>
            SelectProgramElements(document).Select(p => (string)p.Attribute("Name") ?? "");

        /// <summary>A chart document: the template's DocumentInfo, then the shared folders, the charts and their run sequence entries.</summary>
        internal static XDocument BuildChartDocument(ChartTemplate template, IEnumerable<string> chartNames, IEnumerable<XElement> alarmClasses,
            IEnumerable<XElement> blockTypes, IEnumerable<XElement> tasks, IEnumerable<XElement> programs, IEnumerable<XElement> runSequences)
        {
            // Every wrapper folder gets ID "0"; CreateChartEntries renumbers the whole document
            // afterwards.
            XElement Folder(string name, IEnumerable<XElement> items) =>
                new XElement(ChartXmlWriter.Name(name), new XAttribute("Type", "IntermediateFolder"), new XAttribute("ID", "0"), new XElement(ChartXmlWriter.Name("ObjectList"), items));
            // The chart names join with ';', e.g. {"A","B"} gives SelectedObjects "A;B"; a null
            // template.ChartElement adds no content.
            return new XDocument(new XElement(ChartXmlWriter.Name("Document"), template.ChartElement,
                new XElement(ChartXmlWriter.Name("FunctionChartsFolder"), new XAttribute("SelectedObjects", string.Join(";", chartNames)), new XAttribute("ID", "0"),
                    new XElement(ChartXmlWriter.Name("ObjectList"), Folder("UsedAlarmClasses", alarmClasses),
                        new XElement(ChartXmlWriter.Name("Resource"), new XAttribute("ID", "0"), new XElement(ChartXmlWriter.Name("ObjectList"),
                            Folder("Blocktypes", blockTypes), Folder("Tasks", tasks), Folder("Charts", programs), Folder("RunSequence", runSequences)))))));
        }

        /// <summary>
        /// One document per chart of an exported document, holding the chart, its run sequence entry and
        /// the alarm classes, block types and tasks it refers to; references left pointing nowhere become its notes.
        /// </summary>
        internal static IEnumerable<ChartContext> CreateChartEntries(XDocument document, string label)
        {
            XElement resource = Resource(document);
            // Returns a fresh list of child elements, or an empty one when any step is missing, so
            // the filters below never see null.
            List<XElement> Shared(XElement list, string name) => list?.Element(ChartXmlWriter.Name(name))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().ToList() ?? new List<XElement>();
            // Alarm classes sit beside Resource, directly in FunctionChartsFolder's ObjectList,
            // not inside the Resource list.
            var alarmClasses = Shared(document.Root?.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList")), "UsedAlarmClasses");
            foreach (XElement program in SelectProgramElements(document))
            {
                string name = (string)program.Attribute("Name") ?? "";
                // Statements match by exact, case-sensitive equality of their Name with the
                // chart's name.
                var statements = Shared(resource, "RunSequence").Where(s => (string)s.Attribute("Name") == name).ToList();
                var blockTypes = Referenced(Shared(resource, "Blocktypes"), program);
                var template = new ChartTemplate { ChartElement = document.Root?.Element(ChartXmlWriter.Name("DocumentInfo")) };
                // The program is prepended so alarm classes referenced by the chart itself count,
                // not only those referenced by its block types.
                XDocument chart = BuildChartDocument(template, new[] { name }, Referenced(alarmClasses, blockTypes.Prepend(program).ToArray()),
                    blockTypes, Referenced(Shared(resource, "Tasks"), statements.ToArray()), new[] { program }, statements);
                var context = new ChartContext(name, GetFolderPath(program), chart);
                context.SetNotes(IdRenumberer.RenumberIds(chart.Root, 1).Dangling);
                // The iterator is lazy: each document is built only when enumerated, and
                // enumerating again rebuilds them all.
                yield return context;
            }
        }

        static XElement Resource(XDocument document) =>
            document.Root?.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"));

        /// <summary>The elements whose ID one of <paramref name="from"/> refers to.</summary>
        static List<XElement> Referenced(List<XElement> elements, params XElement[] from)
        {
            // The union of IDs referenced by all the given elements; the result keeps the order of
            // elements.
            var targets = new HashSet<string>(from.SelectMany(IdRenumberer.CollectTargetIds));
            return elements.Where(e => targets.Contains((string)e.Attribute("ID") ?? "")).ToList();
        }
    }
}
