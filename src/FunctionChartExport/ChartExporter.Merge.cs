/*
 * Merges several chart documents into one. Each file is deep-copied, and its ID and TargetID
 * values get a per-file prefix so that files cannot collide. Shared alarm classes, block types and
 * tasks are then deduplicated across files, and a per-file map redirects references from dropped
 * duplicates to the kept copies. Programs and matching run sequences are moved into lists, and the
 * run sequences are ordered. Everything is passed to BuildChartDocument, and IDs are renumbered
 * from 1. BuildFromNames produces the same document shape with no content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>
    /// Builds a single chart document from one or more chart files: shared alarm classes, block
    /// types and tasks are deduplicated, programs and run sequences are collected and the IDs are
    /// renumbered.
    /// </summary>
    static partial class ChartExporter
    {
        /// <summary>Merges the chart files into one document (shared elements deduplicated,
        /// references redirected to the kept elements, run order honoured) and renumbers the IDs.</summary>
        internal static XDocument BuildFromCharts(IReadOnlyList<ChartFile> files, string userName, DateTime created,
                                        IReadOnlyList<string> runOrder = null)
        {
            var alarmClasses = new List<XElement>();
            var blockTypes = new List<XElement>();
            var tasks = new List<XElement>();
            var programs = new List<XElement>();
            var runSequences = new List<XElement>();
            // Keyed by element local name and Name attribute across all files, so the first file
            // to supply a key wins; the signature is kept for comparison and the file for the
            // warning text.
            var merged = new Dictionary<string, (XElement Element, string Signature, ChartFile File)>(StringComparer.Ordinal);
            // Incremented before use, so the first file gets prefix "f1_" and the second "f2_".
            var prefixSeed = 0;

            void MergeShared(IEnumerable<XElement> elements, List<XElement> target, ChartFile file, Dictionary<string, string> newIdByOriginal)
            {
                // Materialised first because element.Remove() below changes the parent's child
                // list during the loop.
                foreach (var element in elements.ToList())
                {
                    // References to shared elements merged before are pointed at the kept copies,
                    // so an equal copy compares equal and a kept one refers to no dropped copy.
                    foreach (var reference in element.DescendantsAndSelf().Attributes("TargetID").Where(a => newIdByOriginal.ContainsKey(a.Value.TrimStart('#'))))
                        reference.Value = "#" + newIdByOriginal[reference.Value.TrimStart('#')];
                    // A "Blocktype" element with Name="PID" gives "Blocktype:PID"; a missing Name
                    // gives "Blocktype:".
                    var key = element.Name.LocalName + ":" + (string)element.Attribute("Name");
                    var signature = Canonical(element);
                    if (merged.TryGetValue(key, out var existing))
                    {
                        var localDescendants = element.DescendantsAndSelf().Where(d => d.Attribute("ID") != null).ToList();
                        var keptDescendants = existing.Element.DescendantsAndSelf().Where(d => d.Attribute("ID") != null).ToList();
                        // Canonical drops IDs, so an equal signature means equal structure, and
                        // ID-bearing descendants pair up by document order; for example, local
                        // f2_7 maps to kept f1_7.
                        if (signature == existing.Signature && localDescendants.Count == keptDescendants.Count)
                        {
                            for (var i = 0; i < localDescendants.Count; i++)
                                newIdByOriginal[(string)localDescendants[i].Attribute("ID")] = (string)keptDescendants[i].Attribute("ID");
                        }
                        else
                        {
                            // Only the element's own ID is redirected here; its descendants' IDs
                            // get no mapping.
                            newIdByOriginal[(string)element.Attribute("ID")] = (string)existing.Element.Attribute("ID");
                            file.AddWarning($"{element.Name.LocalName} {(string)element.Attribute("Name")} differs from the one in {System.IO.Path.GetFileName(existing.File.GetFullPath())} - the import uses that one.", null);
                        }
                    }
                    else
                    {
                        // Detaching first means the list holds this element itself; LINQ to XML
                        // would add a copy of an element that still has a parent.
                        merged[key] = (element, signature, file);
                        element.Remove();
                        target.Add(element);
                    }
                }
            }

            foreach (var file in files)
            {
                prefixSeed++;
                // The copy absorbs the prefixing and the Remove calls, leaving file.Document
                // untouched.
                var copy = new XDocument(file.Document);
                var prefix = "f" + prefixSeed.ToString(CultureInfo.InvariantCulture) + "_";
                foreach (var e in copy.Root.DescendantsAndSelf())
                {
                    var id = e.Attribute("ID");
                    if (id != null) id.Value = prefix + id.Value;
                    var targetId = e.Attribute("TargetID");
                    // The leading '#' is trimmed and put back, so "#12" becomes "#f1_12", matching
                    // the prefixed ID "f1_12".
                    if (targetId != null) targetId.Value = "#" + prefix + targetId.Value.TrimStart('#');
                }

                // Any missing level yields null, and Items then returns an empty sequence.
                var functionChartsFolder = copy.Root.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"));
                var resource = functionChartsFolder?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"));
                // Per file, because prefixed IDs from one file never appear in another.
                var newIdByOriginal = new Dictionary<string, string>(StringComparer.Ordinal);

                // The three calls share one map, so elements merged later have references to
                // earlier kinds redirected before their signatures are compared.
                MergeShared(Items(functionChartsFolder?.Element(ChartXmlWriter.Name("UsedAlarmClasses"))), alarmClasses, file, newIdByOriginal);
                MergeShared(Items(resource?.Element(ChartXmlWriter.Name("Blocktypes"))), blockTypes, file, newIdByOriginal);
                MergeShared(Items(resource?.Element(ChartXmlWriter.Name("Tasks"))), tasks, file, newIdByOriginal);

                // First() throws InvalidOperationException if the copy yields no program element.
                var program = ChartExporter.SelectProgramElements(copy).First();
                // The run sequence is found by its Name equalling the chart name; it may be
                // absent.
                var runSequence = Items(resource?.Element(ChartXmlWriter.Name("RunSequence"))).FirstOrDefault(e => (string)e.Attribute("Name") == file.GetChartName());
                // The program and its run sequence are retargeted to the kept shared elements too;
                // shared elements were retargeted as they were merged.
                foreach (var element in program.DescendantsAndSelf().Concat(runSequence?.DescendantsAndSelf() ?? Enumerable.Empty<XElement>()))
                {
                    var targetId = element.Attribute("TargetID");
                    if (targetId != null && newIdByOriginal.TryGetValue(targetId.Value.TrimStart('#'), out var remapped))
                        targetId.Value = "#" + remapped;
                }

                // Detached for the same reason as shared elements, so the list holds the element
                // itself.
                program.Remove();
                programs.Add(program);
                if (runSequence != null)
                {
                    runSequence.Remove();
                    runSequences.Add(runSequence);
                }
            }

            // The Created value uses invariant culture with seconds precision and no time zone.
            var template = new ChartTemplate
            {
                ChartElement = new XElement(ChartXmlWriter.Name("DocumentInfo"),
                    new XAttribute("FormatVersion", "1.0"),
                    new XAttribute("Tool", "AI"),
                    new XAttribute("UserName", userName),
                    new XAttribute("Created", created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)))
            };
            // Names missing on run sequences sort as the empty string; runOrder may be null.
            var orderedRunSequences = ChartSequenceRules.Ordered(runSequences, e => (string)e.Attribute("Name") ?? "", runOrder);
            var result = ChartExporter.BuildChartDocument(template,
                files.Select(f => f.GetChartName()),
                alarmClasses, blockTypes, tasks, programs,
                orderedRunSequences);
            // Replaces the "fN_" prefixed IDs, starting from 1.
            IdRenumberer.RenumberIds(result.Root, 1);
            return result;
        }

        /// <summary>Builds a chart document that holds only the document info and the given chart
        /// names, with empty shared folders, programs and run sequences.</summary>
        internal static XDocument BuildFromNames(IEnumerable<string> fileNames, string userName, DateTime created)
        {
            var template = new ChartTemplate
            {
                ChartElement = new XElement(ChartXmlWriter.Name("DocumentInfo"),
                    new XAttribute("FormatVersion", "1.0"),
                    new XAttribute("Tool", "AI"),
                    new XAttribute("UserName", userName),
                    new XAttribute("Created", created.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)))
            };
            // Same builder as BuildFromCharts, with all five element lists empty.
            var result = ChartExporter.BuildChartDocument(template,
                fileNames,
                Array.Empty<XElement>(), Array.Empty<XElement>(), Array.Empty<XElement>(), Array.Empty<XElement>(), Array.Empty<XElement>());
            IdRenumberer.RenumberIds(result.Root, 1);
            return result;
        }

        /// <summary>Elements of a shared folder, tolerating missing/incomplete folders.</summary>
        static IEnumerable<XElement> Items(XElement folder) => folder?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements() ?? Enumerable.Empty<XElement>();

        /// <summary>Canonical form of an element for the dedup check: ignores ID values.</summary>
        static string Canonical(XElement element)
        {
            // Works on a copy so the ID removals leave the merged element intact.
            var copy = new XElement(element);
            foreach (var d in copy.DescendantsAndSelf()) d.Attribute("ID")?.Remove();
            // Without formatting, equal elements give the same string. Attribute order and
            // whitespace text still count as differences.
            return copy.ToString(SaveOptions.DisableFormatting);
        }
    }
}
