using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>
    /// STEP 7 CFC only uses a changed FB / FC interface in a chart after a block type update of it,
    /// and TIA Portal Openness cannot do that update. Finds the charts concerned and builds the
    /// "Not exported" notes for them.
    /// </summary>
    internal static class BlockTypeUpdates
    {
        /// The same note for every place where a chart is not exported because of a block type update.
        internal const string UpdateHintText =
            "In TIA Portal: Charts > Chart sequence & extras > tab Block types - select the blocks under " +
            "\"Block types imported in CFC\" - Update block(s) - OK (TIA Portal Openness cannot do this).";

        /// <summary>Block types (name and element kind) of the Blocktypes list that the type objects
        /// of a chart refer to, each name once.</summary>
        internal static IReadOnlyList<(string Key, string Kind)> FindUsedBlockTypes(XDocument document, XElement chart)
        {
            // TargetIDs may carry a leading '#'; it is stripped so they compare equal to the plain
            // ID attributes of the Blocktypes entries.
            var targetIds = new HashSet<string>(
                chart.Descendants(ChartXmlWriter.Name("TypeObject"))
                    .Select(t => ((string)t.Attribute("TargetID") ?? "").TrimStart('#')),
                StringComparer.Ordinal);

            var resolved = new List<(string Key, string Kind)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in GetBlocktypeElements(document))
            {
                // Only entries that a type object of this chart points to count; the Blocktypes
                // list belongs to the whole document, not to one chart.
                if (!targetIds.Contains((string)element.Attribute("ID") ?? ""))
                    continue;
                // Entries with an InstructionCategory attribute are skipped, so they are never
                // reported as needing a block type update.
                if (element.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("InstructionCategory")) != null)
                    continue;
                var key = (string)element.Attribute("Name") ?? "";
                // An entry without a name is dropped, and seen.Add keeps only the first entry of a
                // name, so a name listed as both Function and FunctionBlock appears once with the
                // kind of the first.
                if (key.Length == 0 || !seen.Add(key))
                    continue;
                resolved.Add((key, element.Name.LocalName));
            }
            // Order follows the Blocktypes list of the document, not the order of the type objects
            // in the chart.
            return resolved;
        }

        /// <summary>The block type names of a chart that are among <paramref name="names"/>.</summary>
        internal static IReadOnlyList<string> FindMatchingBlockNames(XDocument document, XElement chart, IReadOnlyCollection<string> names)
        {
            if (names.Count == 0)
                return Array.Empty<string>();
            // A caller's set is used as is, with its own comparer; any other collection is copied
            // with ordinal, case-sensitive matching.
            var set = names as ISet<string> ?? new HashSet<string>(names, StringComparer.Ordinal);
            return FindUsedBlockTypes(document, chart)
                .Select(t => t.Key)
                .Where(set.Contains)
                .ToList();
        }

        /// <summary>For each loaded chart without errors, the <paramref name="changed"/> block names
        /// it uses as block types; charts that use none are left out.</summary>
        internal static Dictionary<ChartFile, IReadOnlyList<string>> CollectChangedUsages(
            IEnumerable<ChartFile> charts, IReadOnlyCollection<string>? changed)
        {
            var result = new Dictionary<ChartFile, IReadOnlyList<string>>();
            if (changed == null || changed.Count == 0)
                return result;
            // Blank names are dropped up front so they can never match a block type key, which is
            // non-empty anyway.
            var names = new HashSet<string>(changed.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.Ordinal);
            // Charts that failed to load or already have errors are not checked, so they never get
            // a second "Not exported" error.
            foreach (var file in charts.Where(f => f.Document != null && f.Chart != null && !f.HasErrors()))
            {
                var used = FindMatchingBlockNames(file.Document, file.Chart, names);
                if (used.Count > 0)
                    result[file] = used;
            }
            return result;
        }

        /// <summary>Block type names used by the program elements of all <paramref name="documents"/>.</summary>
        internal static ISet<string> CollectBlockTypeNames(IEnumerable<XDocument> documents)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // Names from all documents go into one set; a name used by any program element of any
            // document is included.
            foreach (var document in documents)
                foreach (var program in ChartExporter.SelectProgramElements(document))
                    foreach (var blockType in FindUsedBlockTypes(document, program))
                        result.Add(blockType.Key);
            return result;
        }

        /// <summary>Marks the chart as not exported when its pending block names include names of
        /// <paramref name="blockTypes"/>.</summary>
        internal static bool ApplyPendingMessage(ChartFile file, IReadOnlyDictionary<ChartFile, IReadOnlyList<string>> pending, ISet<string> blockTypes)
        {
            // A chart without pending names is left unmarked and reports false.
            if (!pending.TryGetValue(file, out var names))
                return false;
            var usedKeys = names
                .Where(blockTypes.Contains)
                .ToList();
            // Pending names outside blockTypes add no error, so the chart stays exported.
            if (usedKeys.Count == 0)
                return false;
            file.AddError(BuildNotExportedMessage(usedKeys), file.Chart);
            return true;
        }

        /// <summary>The block names used by the given charts that are not among
        /// <paramref name="knownNames"/>, each name once.</summary>
        internal static List<string> FindNewBlockTypes(
            IReadOnlyDictionary<ChartFile, IReadOnlyList<string>> references, IEnumerable<ChartFile> files, ISet<string> knownNames)
        {
            // Names are taken in the order of files, then of each chart's list; Distinct keeps the
            // first occurrence.
            return files
                .Where(references.ContainsKey)
                .SelectMany(f => references[f])
                .Where(n => !knownNames.Contains(n))
                .Distinct(StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The "Not exported:" message for blocks written to TIA Portal in this export.</summary>
        internal static string BuildNotExportedMessage(IReadOnlyList<string> blockTypeNames)
        {
            // Singular or plural verb by count: one name gives "A was", two give "A and B were".
            return "Not exported: " + JoinNames(blockTypeNames) + " " + (blockTypeNames.Count == 1 ? "was" : "were") +
                " written to TIA Portal in this export, and STEP 7 CFC uses the change in a chart only after a block type update. " +
                UpdateHintText + " Then export this chart again.";
        }

        /// <summary>The block names quoted ('Name [FB 12]') in compile diagnostics that ask for a
        /// type update, each name once.</summary>
        internal static IReadOnlyList<string> CollectBlockTypeNames(IEnumerable<string?> descriptions)
        {
            var result = new List<string>();
            foreach (var description in descriptions)
            {
                // Only diagnostics with type update wording are read, in English or German, any
                // case; other diagnostics quoting a block are ignored.
                if (string.IsNullOrEmpty(description) || !TypeUpdateMarker.IsMatch(description))
                    continue;
                var match = QuotedBlockType.Match(description);
                // Only the first quoted block of a diagnostic is taken; the lazy group with \s*
                // leaves out spaces before the bracket, so 'Mixer [FB 12]' gives "Mixer".
                var name = match.Success ? match.Groups[1].Value.Trim() : "";
                // List.Contains keeps names once in first-seen order; this is linear per name,
                // which is fine for a few diagnostics.
                if (name.Length > 0 && !result.Contains(name))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>The "Not exported" note of a block that is not compiled because its block type
        /// update is due.</summary>
        internal static string BuildBlockNotCompiledMessage(string blockName, IReadOnlyList<string> blockTypeNames)
        {
            return "Not exported: the block " + blockName + " is not compiled, and its compile reports that STEP 7 CFC needs the block type update of " +
                JoinNames(blockTypeNames) + " first. " + UpdateHintText + " Then export this chart again.";
        }

        /// <summary>Marks the chart as not exported when it uses block types among
        /// <paramref name="names"/>.</summary>
        internal static bool ApplyNeedsUpdateIssue(ChartFile file, ISet<string> names)
        {
            // With no names, or no loaded chart, nothing is checked and false is returned.
            if (names.Count == 0 || file.Document == null || file.Chart == null)
                return false;
            var used = FindUsedBlockTypes(file.Document, file.Chart)
                .Select(t => t.Key)
                .Where(names.Contains)
                .ToList();
            if (used.Count == 0)
                return false;
            file.AddError(BuildNeedsUpdateMessage(used), file.Chart);
            return true;
        }

        /// <summary>The "Not exported" note of a chart whose block types are not up-to-date in CFC.</summary>
        internal static string BuildNeedsUpdateMessage(IReadOnlyList<string> blockTypeNames)
        {
            return "Not exported: STEP 7 CFC needs the block type update of " + JoinNames(blockTypeNames) +
                " first - the compile reports " + (blockTypeNames.Count == 1 ? "its interface" : "their interfaces") +
                " as not up-to-date in CFC. " + UpdateHintText + " Then export this chart again.";
        }

        /// <summary>The note for a block that is a block type of the given CFC charts.</summary>
        internal static string BuildBlockTypeUsageMessage(string blockName, IReadOnlyList<string> chartNames)
        {
            return blockName + " is a block type of the CFC chart(s) " + JoinNames(chartNames) +
                ": STEP 7 CFC uses the change only after a block type update. " + UpdateHintText;
        }

        /// Joins names with commas and a final 'and'.
        internal static string JoinNames(IReadOnlyList<string> names)
        {
            // Three names give "A, B and C"; two give "A and B".
            if (names.Count > 1)
                return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
            // Covers zero and one name: an empty list gives "", one name gives it unchanged.
            return string.Concat(names);
        }

        /// <summary>The Function / FunctionBlock entries of the Blocktypes list of a chart document.</summary>
        private static IEnumerable<XElement> GetBlocktypeElements(XDocument document)
        {
            // Any missing level of the path gives an empty sequence instead of null, so a document
            // without Blocktypes simply yields no block types.
            return document.Root?.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?
                .Element(ChartXmlWriter.Name("ObjectList"))?
                .Element(ChartXmlWriter.Name("Resource"))?
                .Element(ChartXmlWriter.Name("ObjectList"))?
                .Element(ChartXmlWriter.Name("Blocktypes"))?
                .Element(ChartXmlWriter.Name("ObjectList"))?
                .Elements().Where(e => e.Name == ChartXmlWriter.Name("Function")
                                    || e.Name == ChartXmlWriter.Name("FunctionBlock")) ?? Enumerable.Empty<XElement>();
        }

        /// <summary>Diagnostic wording of a type update: 'type update', 'Typaktualisierung', 'typ-update'.</summary>
        private static readonly Regex TypeUpdateMarker = new Regex(
            "type update|typaktualisierung|typ-?update", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>A quoted block reference with its number: 'Name [FB 12]'.</summary>
        private static readonly Regex QuotedBlockType = new Regex(
            @"'([^']+?)\s*\[(?:FB|FC)\s*\d+\]'", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
