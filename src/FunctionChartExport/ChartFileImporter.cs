/*
 * Checks and completes chart files before they are imported, and restores details an export would
 * otherwise lose. ImportCharts first collects every chart and nested chart of the error-free files
 * under its path, so that charts in different files can see each other. It then checks the blocks,
 * pins, partitions and sheet bounds of each chart, writes the missing other end of each
 * connection, builds or extends the run order of each chart from the innermost chart outward, and
 * finally checks each file's run sequence entry. PreserveForeignConnections is a separate entry
 * point that copies output connections into charts outside the export back into a file, then
 * restores its run sequence entry. All changes are made in place on the XML trees, and warnings,
 * infos and errors go to the owning ChartFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>
    /// Stateless apart from what each call passes in: every per-import dictionary lives in
    /// ImportCharts and is handed down.
    /// </summary>
    internal static class ChartFileImporter
    {
        /// <summary>
        /// A declared pin of a block type, with its structured members nested to any depth.
        /// </summary>
        private sealed class PinDefinition
        {
            internal string Name = "";
            /// <summary>
            /// Compared with VarInput and VarOutput by FindPin to decide whether a pin may be
            /// extended with a numeric suffix.
            /// </summary>
            internal string SectionType = "";
            /// <summary>
            /// An empty data type makes CheckValue skip the value check for this pin.
            /// </summary>
            internal string DataType = "";
            /// <summary>
            /// Keyed by member name. ReadPins lets a later duplicate name replace an earlier one.
            /// </summary>
            internal Dictionary<string, PinDefinition> Members = new Dictionary<string, PinDefinition>(StringComparer.Ordinal);
        }

        /// <summary>
        /// A Function or FunctionBlock entry of the file's Blocktypes list.
        /// </summary>
        private sealed class BlockType
        {
            /// <summary>
            /// Only block types with this flag accept numbered pins such as IN3 through FindPin.
            /// </summary>
            internal bool HasInstructionCategory;
            /// <summary>
            /// The element's local name, Function or FunctionBlock. CreateSequenceEntry turns
            /// FunctionBlock into FbInvocation and anything else into FcInvocation.
            /// </summary>
            internal string Kind = "";
            internal string DisplayName = "";
            internal Dictionary<string, PinDefinition> Pins = new Dictionary<string, PinDefinition>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Per-chart state shared by the passes of ImportCharts and by the connection lookups
        /// between charts.
        /// </summary>
        private sealed class ChartContext
        {
            internal ChartFile ChartFile;
            internal XElement ChartElement;
            /// <summary>
            /// Shared by every chart of the same file, since ReadBlockTypes is called once per
            /// file.
            /// </summary>
            internal Dictionary<string, BlockType> BlockTypes;
            /// <summary>
            /// The segments ObjectPath yields for this chart's path. OrderByDataFlow compares them
            /// with the leading segments of a connection source.
            /// </summary>
            internal List<string> PathSegments = new List<string>();
            internal string ChartPath = "";
            /// <summary>
            /// Filled by CheckChart with each named, non-duplicate VariableRoot, including blocks
            /// whose type could not be found. The later passes look blocks up only here.
            /// </summary>
            internal Dictionary<string, XElement> BlockElements = new Dictionary<string, XElement>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Hands out IDs for elements this code creates. ImportCharts keeps one per file, and
        /// PreserveForeignConnections uses its own with prefix k.
        /// </summary>
        private sealed class IdGenerator
        {
            internal string IdPrefix = "n";
            internal int NextNumber = 1;

            internal string NextId()
            {
                // The postfix increment returns the current number before advancing: a fresh
                // generator yields n1, then n2.
                return this.IdPrefix + this.NextNumber++.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Checks and completes every chart of the import, links the connections between them and
        /// completes their run sequence entries.
        /// </summary>
        internal static void ImportCharts(IReadOnlyList<ChartFile> files)
        {
            // Keyed by chart path across all files, so a path held by two files is caught and
            // connections can resolve into any chart of the import.
            var byName = new Dictionary<string, ChartContext>(StringComparer.Ordinal);
            var nextId = new Dictionary<ChartFile, IdGenerator>();
            // Counts, per file, the connection ends written into that file's charts. It starts at
            // zero so CompleteConnections can increment without checking.
            var repointed = new Dictionary<ChartFile, int>();
            // Files that already carry errors take no part, so they are neither checked nor
            // reachable as connection targets.
            foreach (var f in files.Where(f => !f.HasErrors()))
            {
                var types = ReadBlockTypes(f.Document);
                nextId[f] = new IdGenerator();
                repointed[f] = 0;
                foreach ((XElement element, string path) in EnumerateCharts(f.Chart, ObjectPath.JoinPath(new[] { f.GetChartName() })))
                {
                    // The first file to hold a path keeps it, and the later one gets the error.
                    // Its chart is still left out of every later pass.
                    if (byName.ContainsKey(path))
                    {
                        f.AddError("Another file of this import holds the chart " + path.TrimStart('/') + " too.", element);
                        continue;
                    }
                    // The suffix /x.y makes the chart path parse as an object path inside this
                    // chart. When parsing fails, PathSegments stays empty.
                    ObjectPath.TryParse(path + "/x.y", out ObjectPath probe);
                    byName[path] = new ChartContext
                    {
                        ChartFile = f,
                        ChartElement = element,
                        ChartPath = path,
                        BlockTypes = types,
                        PathSegments = probe != null ? probe.Segments().ToList() : new List<string>(),
                    };
                }
            }

            // CheckChart must run for every chart before connections are completed, because it
            // fills BlockElements, which ResolveConnectionEnd and CheckSequence rely on.
            foreach (var node in byName.Values)
            {
                CheckChart(node, nextId[node.ChartFile]);
            }

            // Charts whose file got errors from CheckChart are skipped here, but they still get
            // the run order pass below.
            foreach (var node in byName.Values.Where(n => !n.ChartFile.HasErrors()))
            {
                CompleteConnections(node, byName, nextId, repointed);
            }

            // Charts with the most separators in their path come first, so a nested chart's
            // Sequence exists before its parent's CheckSequence calls LinkProgramInclusion, which
            // reads the nested chart's first run order entry.
            foreach (var node in byName.Values.OrderByDescending(n => ObjectPath.CountSeparators(n.ChartPath)))
            {
                var objectList = node.ChartElement.Element(ChartXmlWriter.Name("ObjectList"));
                // Nested null checks give null when the chart has no declared blocks, and the next
                // line turns that into an empty list.
                List<XElement> vars = objectList.Element(ChartXmlWriter.Name("VarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableRoot")).ToList();
                vars = vars ?? new List<XElement>();
                CheckSequence(node, objectList, vars, nextId[node.ChartFile]);
            }

            foreach (KeyValuePair<ChartFile, int> entry in repointed.Where(e => e.Value > 0))
            {
                entry.Key.AddInfo($"Wrote the other end of {entry.Value} connection(s) - TIA Portal keeps a connection only with both ends.", null);
            }

            // Comes last because it points the run sequence entry at the first Sequence entry,
            // which CheckSequence may only just have created.
            foreach (var f in files.Where(f => !f.HasErrors()))
            {
                CheckRunSequence(f, nextId[f]);
            }
        }

        /// <summary>
        /// Yields the chart itself and then every nested Program below it, depth first, each with
        /// its path. A child's path is the parent's path plus / and its quoted name, and a Program
        /// without a Name gives an empty segment.
        /// </summary>
        private static IEnumerable<(XElement, string)> EnumerateCharts(XElement chart, string path)
        {
            yield return (chart, path);
            XElement programs = chart.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("NestedPrograms"))?.Element(ChartXmlWriter.Name("ObjectList"));
            if (programs == null)
            {
                yield break;
            }
            foreach (XElement program in programs.Elements(ChartXmlWriter.Name("Program")))
            {
                foreach (var nested in EnumerateCharts(program, path + "/" + ObjectPath.QuoteIfNeeded((string)program.Attribute("Name") ?? "")))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>The declared block types of a chart file, by ID.</summary>
        private static Dictionary<string, BlockType> ReadBlockTypes(XDocument document)
        {
            var types = new Dictionary<string, BlockType>(StringComparer.Ordinal);
            // Every step may be missing. A file without this exact chain of elements simply has no
            // block types, so every block then fails the type check in CheckChart.
            XElement list = document.Root?.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Blocktypes"))?.Element(ChartXmlWriter.Name("ObjectList"));
            if (list == null)
            {
                return types;
            }
            // Only Function and FunctionBlock children count. Other kinds in the list are ignored.
            foreach (XElement block in list.Elements().Where(e => e.Name == ChartXmlWriter.Name("Function") || e.Name == ChartXmlWriter.Name("FunctionBlock")))
            {
                string id = (string)block.Attribute("ID");
                // A block type without an ID cannot be referenced from LinkList/TypeObject, so it
                // is left out. A repeated ID replaces the earlier type.
                if (id != null)
                {
                    var type = new BlockType
                    {
                        Kind = block.Name.LocalName,
                        DisplayName = (string)block.Attribute("Name") ?? "",
                        HasInstructionCategory = block.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("InstructionCategory")) != null,
                    };
                    var io = block.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("IOVarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"));
                    ReadPins(io, type.Pins);
                    types[id] = type;
                }
            }

            return types;
        }

        /// <summary>
        /// Reads IOVariable children into the map, recursing into each pin's own ObjectList for
        /// struct members. A null list, meaning no declaration, leaves the map empty.
        /// </summary>
        private static void ReadPins(XElement objectList, Dictionary<string, PinDefinition> into)
        {
            if (objectList == null)
            {
                return;
            }
            foreach (XElement pin in objectList.Elements(ChartXmlWriter.Name("IOVariable")))
            {
                var definition = new PinDefinition
                {
                    Name = (string)pin.Attribute("Name") ?? "",
                    SectionType = (string)pin.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("SectionType")) ?? "",
                    DataType = (string)pin.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("DataType")) ?? "",
                };
                ReadPins(pin.Element(ChartXmlWriter.Name("ObjectList")), definition.Members);
                into[definition.Name] = definition;
            }
        }

        /// <summary>
        /// Checks one chart and fills in what is missing, in this order: block names and types,
        /// partitions for blocks, texts and nested charts, the declared partition list, sheet
        /// bounds, and the program interface.
        /// </summary>
        private static void CheckChart(ChartContext chart, IdGenerator ids)
        {
            ChartFile file = chart.ChartFile;
            XElement objectList = chart.ChartElement.Element(ChartXmlWriter.Name("ObjectList"));
            // A chart without an ObjectList gets one, so the sections inserted below have a
            // parent.
            if (objectList == null)
            {
                objectList = new XElement(ChartXmlWriter.Name("ObjectList"));
                chart.ChartElement.Add(objectList);
            }
            string path = chart.ChartPath.TrimStart('/');
            var vars = objectList.Element(ChartXmlWriter.Name("VarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableRoot")).ToList() ?? new List<XElement>();
            foreach (XElement block in vars)
            {
                string name = (string)block.Attribute("Name") ?? "";
                // Unnamed and duplicate blocks are reported and kept out of BlockElements, so
                // connections and run order entries cannot resolve to them.
                if (name.Length == 0)
                {
                    file.AddError("Chart " + path + ": a block without a name (VariableRoot Name).", block);
                    continue;
                }
                if (chart.BlockElements.ContainsKey(name))
                {
                    file.AddError("Chart " + path + ": two blocks are named " + name + ".", block);
                    continue;
                }
                // The block is registered before its type is checked, so a block with a bad type
                // still counts as a block of the chart when its Sequence entry is checked.
                chart.BlockElements[name] = block;
                var type = GetBlockType(chart, block);
                if (type == null)
                {
                    file.AddError("Chart " + path + ", block " + name + ": no block type - LinkList/TypeObject must point to a Function or FunctionBlock in Blocktypes.", block);
                    continue;
                }
                CheckBlockPins(chart, block, name, type);
            }

            XElement partitions = objectList.Element(ChartXmlWriter.Name("Partitions"));
            // Declared partition names in document order. The first one, or A when none are
            // declared, is the partition used for objects that have none.
            List<string> partition = partitions?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("CfcPartition")).Select(p => (string)p.Attribute("Name") ?? "").ToList() ?? new List<string>();
            var known = new HashSet<string>(partition, StringComparer.Ordinal);
            IEnumerable<XElement> labels = objectList.Element(ChartXmlWriter.Name("TextBlocks"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("TextBlock")) ?? Enumerable.Empty<XElement>();
            List<XElement> programs = objectList.Element(ChartXmlWriter.Name("NestedPrograms"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Program")).ToList() ?? new List<XElement>();
            // The two placement passes must run before missing is computed, so the default
            // partition they assign is declared if the chart lacks it.
            PlaceNestedCharts(chart, programs, partition.FirstOrDefault() ?? "A");
            PlaceOnPartition(chart, vars, labels, partition.FirstOrDefault() ?? "A");
            // Partitions used by blocks, texts or nested charts that are not declared. For
            // example, no Partitions element and two blocks that were just put on A give missing =
            // [A].
            List<string> missing = vars.Concat(labels).Concat(programs)
                .Select(e => ((string)e.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Partition")) ?? "").Trim())
                .Where(p => p.Length > 0).Distinct(StringComparer.Ordinal)
                .ToList().Where(p => !known.Contains(p)).ToList();
            if (partitions == null || missing.Count > 0)
            {
                if (partitions == null)
                {
                    partitions = new XElement(ChartXmlWriter.Name("Partitions"), new XAttribute("Type", "IntermediateFolder"), new XAttribute("ID", ids.NextId()));
                    InsertSection(objectList, partitions);
                    // A chart with nothing to place still gets one partition, A, once a Partitions
                    // folder has been created for it.
                    if (missing.Count == 0)
                    {
                        missing.Add("A");
                    }
                }
                XElement pool = partitions.Element(ChartXmlWriter.Name("ObjectList"));
                if (pool == null)
                {
                    pool = new XElement(ChartXmlWriter.Name("ObjectList"));
                    partitions.Add(pool);
                }
                foreach (string name in missing)
                {
                    pool.Add(new XElement(ChartXmlWriter.Name("CfcPartition"), new XAttribute("Name", name), new XAttribute("ID", ids.NextId())));
                }
                file.AddWarning("Chart " + path + ": declared the partition(s) " + string.Join(", ", missing) + " - a block on a partition the chart does not declare makes TIA Portal cancel the whole import.", partitions);
            }

            // Nested charts are measured like blocks, by their LocationX alone. Only texts use
            // their width.
            CheckSheetBounds(chart, vars.Concat(programs).ToList(), labels.ToList());

            // Adds the EN interface only when no IOVarDeclaration of Type Program exists. Any such
            // declaration counts, even one without EN.
            if (objectList.Elements(ChartXmlWriter.Name("IOVarDeclaration")).All(d => (string)d.Attribute("Type") != "Program"))
            {
                InsertSection(objectList, CreateEnableDeclaration(ids));
            }
        }

        /// <summary>
        /// Puts every block and text without a partition onto the given partition.
        /// </summary>
        private static void PlaceOnPartition(ChartContext node, IEnumerable<XElement> objects, IEnumerable<XElement> texts, string partition)
        {
            var used = new List<string>();
            XElement firstBlock = null;
            // A Partition element that is missing, empty or whitespace counts as none, and is
            // overwritten with the given partition.
            foreach (XElement block in objects.Concat(texts))
            {
                XElement placement = block.Element(ChartXmlWriter.Name("AttributeList"));
                if (string.IsNullOrWhiteSpace((string)placement?.Element(ChartXmlWriter.Name("Partition"))))
                {
                    if (placement == null)
                    {
                        placement = new XElement(ChartXmlWriter.Name("AttributeList"));
                        block.AddFirst(placement);
                    }
                    SetAttributeElement(placement, "Partition", partition);
                    // Texts are listed as "a text", and blocks by name, or "a block" when they
                    // have none.
                    used.Add(block.Name == ChartXmlWriter.Name("TextBlock") ? "a text" : (string)block.Attribute("Name") ?? "a block");
                    // The first object changed becomes the location the warning is attached to.
                    firstBlock = firstBlock ?? block;
                }
            }
            if (used.Count > 0)
            {
                node.ChartFile.AddWarning("Chart " + node.ChartPath.TrimStart('/') + ": " + BlockTypeUpdates.JoinNames(used) + " had no partition - put on partition " + partition + " (without one TIA Portal cancels the whole import).", firstBlock);
            }
        }

        /// <summary>
        /// Gives every nested chart a partition and a position where it has none.
        /// </summary>
        private static void PlaceNestedCharts(ChartContext node, List<XElement> programs, string partition)
        {
            foreach (XElement program in programs)
            {
                XElement placement = program.Element(ChartXmlWriter.Name("AttributeList"));
                if (placement == null)
                {
                    placement = new XElement(ChartXmlWriter.Name("AttributeList"));
                    program.AddFirst(placement);
                }
                string name = (string)program.Attribute("Name") ?? "";
                var took = new List<string>();
                // Each of the three settings is filled only when it is absent. A present but blank
                // Partition is replaced, but LocationX and LocationY are only tested for
                // existence, not for their value.
                if (string.IsNullOrWhiteSpace((string)placement.Element(ChartXmlWriter.Name("Partition"))))
                {
                    SetAttributeElement(placement, "Partition", partition);
                    took.Add("partition " + partition);
                }
                if (placement.Element(ChartXmlWriter.Name("LocationX")) == null)
                {
                    SetAttributeElement(placement, "LocationX", "40");
                    took.Add("x 40");
                }
                if (placement.Element(ChartXmlWriter.Name("LocationY")) == null)
                {
                    SetAttributeElement(placement, "LocationY", "50");
                    took.Add("y 50");
                }
                if (took.Count > 0)
                {
                    // One warning per nested chart that needed anything, listing only what was
                    // filled in.
                    node.ChartFile.AddWarning("Chart " + node.ChartPath.TrimStart('/') + ": the nested chart " + name + " had no place in it - put on " + string.Join(", ", took) + " (a nested chart needs LocationX, LocationY and Partition like a block).", program);
                }
            }
        }

        /// <summary>
        /// Sets a child of an AttributeList. A new child is placed before the first sibling whose
        /// local name sorts after it, ordinally, skipping siblings named Attribute, which keeps the
        /// list alphabetical. For example, LocationY goes between LocationX and Partition.
        /// </summary>
        private static void SetAttributeElement(XElement attributes, string tag, string value)
        {
            XElement existing = attributes.Element(ChartXmlWriter.Name(tag));
            if (existing != null)
            {
                existing.Value = value;
                return;
            }
            var created = new XElement(ChartXmlWriter.Name(tag), value);
            XElement next = attributes.Elements().FirstOrDefault(e => string.CompareOrdinal(e.Name.LocalName, tag) > 0 && e.Name.LocalName != "Attribute");
            if (next != null)
            {
                next.AddBeforeSelf(created);
                return;
            }
            attributes.Add(created);
        }

        internal static int? GetPageWidth(string pageSize)
        {
            // Case-insensitive. Any size other than A3 or A4 gives null, and CheckSheetBounds then
            // checks no right edge.
            switch (pageSize.ToUpperInvariant())
            {
                case "A3":
                    return 212;
                case "A4":
                    return 150;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reports blocks and texts that lie outside the chart's sheets.
        /// </summary>
        private static void CheckSheetBounds(ChartContext chart, List<XElement> blocks, List<XElement> texts)
        {
            // The chart's own AttributeList. When it is absent, every setting below falls back to
            // its default.
            XElement attributes = chart.ChartElement.Element(ChartXmlWriter.Name("AttributeList"));

            int ReadInt(string tag, int fallback)
            {
                int value;
                if (!int.TryParse((string)attributes?.Element(ChartXmlWriter.Name(tag)), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return fallback;
                }
                return value;
            }

            string pageSize = ((string)attributes?.Element(ChartXmlWriter.Name("PageSize")) ?? "A4").Trim();
            // The margin is 0 only when MarginMode is exactly WithoutMargins. Otherwise it is
            // MarginSize, or 24 when that is missing or not an integer.
            int margin = ((string)attributes?.Element(ChartXmlWriter.Name("MarginMode")) ?? "WithMargins") != "WithoutMargins" ? ReadInt("MarginSize", 24) : 0;
            // Rows below 1 are raised to 1. Each row adds 100 to the allowed height.
            int rows = Math.Max(1, ReadInt("Rows", 1));
            int height = rows * 100;
            // Null stays null through the subtraction, so an unknown page size leaves the right
            // edge open. For A4 with the default margin, maxX = 150 - 24 = 126.
            int? maxX = GetPageWidth(pageSize) - margin;
            var outside = new List<string>();
            foreach (XElement item in blocks.Concat(texts))
            {
                XElement list = item.Element(ChartXmlWriter.Name("AttributeList"));
                int x;
                int y;
                // Items without a parseable LocationX and LocationY are skipped, not reported.
                if (!int.TryParse((string)list?.Element(ChartXmlWriter.Name("LocationX")), out x) || !int.TryParse((string)list?.Element(ChartXmlWriter.Name("LocationY")), out y))
                {
                    continue;
                }
                bool isText = item.Name == ChartXmlWriter.Name("TextBlock");
                int width;
                // For a text with a SizeWidth, the right edge is x + width: x 100 and width 40 on
                // A4 give 140, which is past 126. Blocks and texts without a width use x alone.
                int right = isText && int.TryParse((string)list?.Element(ChartXmlWriter.Name("SizeWidth")), out width) ? x + width : x;
                // Allowed: x from the margin up, y from 0 to height - 1, and the right edge at
                // most maxX when a page width is known.
                if (x >= margin && y >= 0 && y < height && (!maxX.HasValue || right <= maxX.Value))
                {
                    continue;
                }
                string label = isText ? "a text" : (string)item.Attribute("Name") ?? "?";
                outside.Add(label + string.Format(" ({0},{1})", x, y));
            }
            if (outside.Count == 0)
            {
                return;
            }
            // Names at most six items, then adds an ellipsis. The hint about defaults is added
            // only when the chart sets no PageSize.
            chart.ChartFile.AddWarning("Chart " + chart.ChartPath.TrimStart('/') + ": "
                + string.Join(", ", outside.Take(6)) + (outside.Count > 6 ? " ..." : "") + " "
                + string.Format("outside the sheets - TIA Portal shows them red. The chart is {0} with {1} sheet(s) per partition: x from {2}", pageSize, rows, margin)
                + (maxX.HasValue ? string.Format(" to {0}", maxX.Value) : "")
                + string.Format(", y from 0 to {0}", height - 1)
                + (attributes?.Element(ChartXmlWriter.Name("PageSize")) == null ? " (TIA Portal's defaults for a new chart; for more room set PageSize A3 and Rows 6 - x 30 to 181, y 0 to 599)" : "")
                + ".", chart.ChartElement);
        }

        private static BlockType GetBlockType(ChartContext chart, XElement variable)
        {
            // Follows the block's LinkList/TypeObject TargetID. The leading # is stripped, so #T1
            // looks up block type T1.
            string target = (string)variable.Element(ChartXmlWriter.Name("LinkList"))?.Element(ChartXmlWriter.Name("TypeObject"))?.Attribute("TargetID");
            if (target == null)
            {
                return null;
            }
            BlockType type;
            if (!chart.BlockTypes.TryGetValue(target.TrimStart('#'), out type))
            {
                return null;
            }
            return type;
        }

        /// <summary>
        /// A chart block's pins must be declared by its block type; the values are checked against the
        /// pin types and a missing Cardinality is set from the highest extensible pin.
        /// </summary>
        private static void CheckBlockPins(ChartContext chart, XElement block, string label, BlockType type)
        {
            // Only the block's direct VariableMember children are pins. Their own members are
            // checked by CheckMembers.
            List<XElement> members = block.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableMember")).ToList() ?? new List<XElement>();
            int cardinality = 0;
            foreach (XElement member in members)
            {
                string segment = (string)member.Attribute("Name") ?? "";
                int index;
                // For a numbered pin of an extensible block, index is its number, and otherwise 0.
                // The largest index becomes the needed Cardinality.
                PinDefinition sub = FindPin(type, segment, out index);
                if (sub == null)
                {
                    // Lists at most twelve of the type's pin names to help find the right one. An
                    // unknown pin is an error, and its value and members are not checked.
                    chart.ChartFile.AddError("Chart " + chart.ChartPath.TrimStart('/') + ", block " + label + ": " + type.DisplayName + " has no pin " + segment + (type.Pins.Count > 0 ? " (pins: " + string.Join(", ", type.Pins.Keys.Take(12)) + (type.Pins.Count > 12 ? ", ..." : "") + ")" : "") + " - TIA Portal would drop it.", member);
                    continue;
                }
                cardinality = Math.Max(cardinality, index);
                CheckValue(chart, label, segment, member, sub);
                CheckMembers(chart, label, segment, member, sub);
            }
            if (cardinality > 0)
            {
                XElement attributes = block.Element(ChartXmlWriter.Name("AttributeList"));
                XElement current = attributes?.Element(ChartXmlWriter.Name("Cardinality"));
                int declared;
                // Cardinality is only raised, never lowered. With pins IN2 and IN5 the need is 5,
                // so a declared 3 becomes 5 and a declared 7 stays. A value that is not an integer
                // is overwritten.
                if (current == null || !int.TryParse(current.Value, out declared) || declared < cardinality)
                {
                    if (attributes == null)
                    {
                        attributes = new XElement(ChartXmlWriter.Name("AttributeList"));
                        block.AddFirst(attributes);
                    }
                    if (current == null)
                    {
                        // A new Cardinality goes first in the AttributeList, not through
                        // SetAttributeElement.
                        attributes.AddFirst(new XElement(ChartXmlWriter.Name("Cardinality"), cardinality.ToString(CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        current.Value = cardinality.ToString(CultureInfo.InvariantCulture);
                    }
                    chart.ChartFile.AddInfo(string.Format("Chart {0}, block {1}: Cardinality set to {2} (its extensible pins go up to {3}).", chart.ChartPath.TrimStart('/'), label, cardinality, cardinality), block);
                }
            }
        }

        /// <summary>
        /// A pin by name; on a block with an instruction category an extensible pin ("IN3") is found by
        /// its stem and returns its index.
        /// </summary>
        private static PinDefinition FindPin(BlockType block, string name, out int index)
        {
            // An exact pin name wins first and reports index 0, so a type that declares IN1 itself
            // never treats it as numbered.
            index = 0;
            if (block.Pins.TryGetValue(name, out PinDefinition at))
            {
                return at;
            }
            if (!block.HasInstructionCategory)
            {
                return null;
            }
            // Walks back over trailing digits: for IN3, i stops at 2, giving stem IN and suffix 3.
            int i = name.Length;
            while (i > 0 && char.IsDigit(name[i - 1]))
            {
                i--;
            }
            // A name with no trailing digits, or made only of digits, has no stem to look up.
            if (i == name.Length || i == 0)
            {
                return null;
            }
            if (!block.Pins.TryGetValue(name.Substring(0, i), out PinDefinition stem) || (stem.SectionType != "VarInput" && stem.SectionType != "VarOutput"))
            {
                return null;
            }
            // NumberStyles.None rejects signs and spaces. A suffix too large for int fails to
            // parse, and 0 is refused, so IN0 is not a pin.
            if (!int.TryParse(name.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out index) || index < 1)
            {
                return null;
            }
            return stem;
        }

        /// <summary>
        /// Here name is the block's label and label is the dotted pin path built so far, for
        /// example IN.a.b. Every member below the pin must be declared by the pin's type, at any
        /// depth.
        /// </summary>
        private static void CheckMembers(ChartContext chart, string name, string label, XElement target, PinDefinition type)
        {
            IEnumerable<XElement> members = target.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableMember")) ?? Enumerable.Empty<XElement>();
            foreach (XElement member in members)
            {
                string segment = (string)member.Attribute("Name") ?? "";
                if (!type.Members.TryGetValue(segment, out PinDefinition sub))
                {
                    chart.ChartFile.AddError("Chart " + chart.ChartPath.TrimStart('/') + ", block " + name + ": pin " + label + " has no member " + segment + ".", member);
                    continue;
                }
                CheckValue(chart, name, label + "." + segment, member, sub);
                CheckMembers(chart, name, label + "." + segment, member, sub);
            }
        }

        private static void CheckValue(ChartContext chart, string label, string pin, XElement member, PinDefinition sub)
        {
            XElement value = member.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Value"));
            // There is nothing to check without a Value element or a known data type.
            if (value == null || sub.DataType.Length == 0)
            {
                return;
            }
            string problem;
            // A value that does not fit only gives a warning, and the value is left as written.
            if (!PinValues.Fits(sub.DataType, value.Value, out problem))
            {
                chart.ChartFile.AddWarning("Chart " + chart.ChartPath.TrimStart('/') + ", block " + label + ": the value \"" + value.Value.Trim() + "\" of pin " + pin + " does not fit its data type " + sub.DataType + " (" + problem + ").", value);
            }
        }

        /// <summary>
        /// The interface declaration of a program with its EN input.
        /// </summary>
        private static XElement CreateEnableDeclaration(IdGenerator ids)
        {
            // Two IDs are drawn, one for the declaration and one for EN. The attribute children
            // are in alphabetical order, matching the order SetAttributeElement keeps.
            return new XElement(ChartXmlWriter.Name("IOVarDeclaration"), new XAttribute("Type", "Program"), new XAttribute("ID", ids.NextId()),
                new XElement(ChartXmlWriter.Name("ObjectList"), new XElement(ChartXmlWriter.Name("IOVariable"), new XAttribute("Name", "EN"), new XAttribute("Type", "Program"), new XAttribute("ID", ids.NextId()),
                    new XElement(ChartXmlWriter.Name("AttributeList"), new XElement(ChartXmlWriter.Name("Assignable"), "True"), new XElement(ChartXmlWriter.Name("DataType"), "Bool"), new XElement(ChartXmlWriter.Name("ForTest"), "False"),
                        new XElement(ChartXmlWriter.Name("Invisible"), "False"), new XElement(ChartXmlWriter.Name("Parameterizable"), "True"), new XElement(ChartXmlWriter.Name("SectionType"), "VarInput"), new XElement(ChartXmlWriter.Name("Value"), "1")))));
        }

        /// <summary>
        /// Checks the run order (Sequence) of a chart: builds one in data-flow order when there is none,
        /// reports entries naming no block or nested chart, and appends the blocks it misses.
        /// </summary>
        private static void CheckSequence(ChartContext chart, XElement objectList, List<XElement> vars, IdGenerator ids)
        {
            string path = chart.ChartPath.TrimStart('/');
            XElement sequence = objectList.Element(ChartXmlWriter.Name("Sequence"));
            // Only named blocks and named nested charts can have a run order entry, since entries
            // refer to them by name.
            var blocks = vars.Where(v => !string.IsNullOrEmpty((string)v.Attribute("Name"))).ToList();
            List<XElement> programs = objectList.Element(ChartXmlWriter.Name("NestedPrograms"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Program")).Where(p => !string.IsNullOrEmpty((string)p.Attribute("Name"))).ToList();
            programs = programs ?? new List<XElement>();
            List<XElement> runnable = blocks.Concat(programs).ToList();
            if (sequence == null)
            {
                // A chart without any runnable element gets no Sequence at all.
                if (runnable.Count == 0)
                {
                    return;
                }
                sequence = new XElement(ChartXmlWriter.Name("Sequence"), new XAttribute("Type", "IntermediateFolder"), new XAttribute("ID", ids.NextId()));
                var pool = new XElement(ChartXmlWriter.Name("ObjectList"));
                foreach (XElement block in OrderByDataFlow(chart, runnable))
                {
                    pool.Add(CreateSequenceEntry(chart, block, ids));
                }
                sequence.Add(pool);
                InsertSection(objectList, sequence);
                chart.ChartFile.AddInfo("Chart " + path + ": no run order (Sequence) - built in data-flow order.", chart.ChartElement);
                return;
            }
            List<XElement> run = sequence.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().ToList() ?? new List<XElement>();
            var listed = new HashSet<string>(StringComparer.Ordinal);
            // Every entry's name is marked as listed, even one reported as unknown, so it is not
            // appended a second time below.
            foreach (XElement entry in run)
            {
                string name = (string)entry.Attribute("Name") ?? "";
                // A ProgramInclusion must name a nested chart. Any other kind of entry must name a
                // block that CheckChart registered, so an FcInvocation naming a nested chart is an
                // error.
                if (entry.Name == ChartXmlWriter.Name("ProgramInclusion"))
                {
                    XElement program = programs.FirstOrDefault(p => (string)p.Attribute("Name") == name);
                    if (program == null)
                    {
                        chart.ChartFile.AddError("Chart " + path + ": the run order (Sequence) includes " + name + ", which is not a nested chart of the chart.", entry);
                    }
                    else
                    {
                        // Depends on the nested chart having been processed already, which the
                        // order in ImportCharts ensures.
                        LinkProgramInclusion(entry, program, ids);
                    }
                }
                else if (!chart.BlockElements.ContainsKey(name))
                {
                    chart.ChartFile.AddError("Chart " + path + ": the run order (Sequence) names " + name + ", which is not a block of the chart.", entry);
                }

                listed.Add(name);
            }

            // Missing elements are appended in block-then-nested-chart document order, not in
            // data-flow order.
            var missing = runnable.Where(b => !listed.Contains((string)b.Attribute("Name"))).ToList();
            if (missing.Count > 0)
            {
                XElement pool = sequence.Element(ChartXmlWriter.Name("ObjectList"));
                if (pool == null)
                {
                    pool = new XElement(ChartXmlWriter.Name("ObjectList"));
                    sequence.Add(pool);
                }
                foreach (XElement block in missing)
                {
                    pool.Add(CreateSequenceEntry(chart, block, ids));
                }
                // Names at most eight of the added elements, then an ellipsis.
                chart.ChartFile.AddWarning("Chart " + path + ": added " + string.Join(", ", missing.Select(b => (string)b.Attribute("Name")).Take(8)) + (missing.Count > 8 ? " ..." : "") + " at the end of the run order (Sequence).", sequence);
            }
        }

        /// <summary>
        /// The run order entry of a block: a ProgramInclusion for a nested chart, otherwise an
        /// FbInvocation or FcInvocation after the block type.
        /// </summary>
        private static XElement CreateSequenceEntry(ChartContext chart, XElement block, IdGenerator ids)
        {
            string name = (string)block.Attribute("Name");
            if (block.Name == ChartXmlWriter.Name("Program"))
            {
                var include = new XElement(ChartXmlWriter.Name("ProgramInclusion"), new XAttribute("Name", name), new XAttribute("ID", ids.NextId()));
                LinkProgramInclusion(include, block, ids);
                return include;
            }
            // A block whose type cannot be found becomes an FcInvocation, since only the Kind
            // FunctionBlock selects FbInvocation.
            return new XElement(ChartXmlWriter.Name(GetBlockType(chart, block)?.Kind == "FunctionBlock" ? "FbInvocation" : "FcInvocation"), new XAttribute("Name", name), new XAttribute("ID", ids.NextId()));
        }

        /// <summary>
        /// Points the InsertPosition of a ProgramInclusion at the first run order entry of the nested
        /// chart, unless it already names an element of that chart.
        /// </summary>
        private static void LinkProgramInclusion(XElement include, XElement program, IdGenerator ids)
        {
            // The nested chart's first run order entry, of whatever kind.
            XElement target = program.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Sequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().FirstOrDefault();
            XElement link = include.Element(ChartXmlWriter.Name("LinkList"));
            XElement place = link?.Element(ChartXmlWriter.Name("InsertPosition"));
            // With no entry to point at, any InsertPosition is dropped instead of being left
            // pointing at nothing.
            if (target == null)
            {
                place?.Remove();
                return;
            }
            string id = (string)target.Attribute("ID");
            // The target needs an ID to be referenced. One is made from the enclosing chart's
            // generator when it has none.
            if (id == null)
            {
                id = ids.NextId();
                target.SetAttributeValue("ID", id);
            }
            // Every ID anywhere inside the nested chart. An existing InsertPosition naming any of
            // them is kept as it stands.
            var named = new HashSet<string>(program.Descendants().Select(e => (string)e.Attribute("ID")).Where(v => v != null), StringComparer.Ordinal);
            if (place != null)
            {
                string placed = ((string)place.Attribute("TargetID") ?? "").TrimStart('#');
                if (named.Contains(placed))
                {
                    return;
                }
            }
            if (link == null)
            {
                link = new XElement(ChartXmlWriter.Name("LinkList"));
                include.Add(link);
            }
            if (place == null)
            {
                link.Add(new XElement(ChartXmlWriter.Name("InsertPosition"), new XAttribute("TargetID", "#" + id)));
            }
            else
            {
                place.SetAttributeValue("TargetID", "#" + id);
            }
        }

        /// <summary>
        /// Orders blocks and nested charts so that each comes after the elements of this chart that
        /// feed its inputs. A cycle is broken by taking the first remaining element in document
        /// order.
        /// </summary>
        private static IEnumerable<XElement> OrderByDataFlow(ChartContext chart, List<XElement> blocks)
        {
            // Blocks and nested charts of one name (two blocks of one name are reported in
            // CheckChart) share one entry here.
            Dictionary<string, bool> isProgram = blocks.GroupBy(GetNameAttribute, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Any(b => b.Name == ChartXmlWriter.Name("Program")), StringComparer.Ordinal);
            Dictionary<string, HashSet<string>> dependencies = isProgram.Keys.ToDictionary(name => name, name => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);

            // Maps a connection source to a name of this chart, or null when the source does not
            // feed anything here. A source in this chart gives its object name. A source deeper
            // down counts only when the first segment below this chart names a nested chart.
            string ResolveDependencyName(string source)
            {
                ObjectPath path;
                if (!ObjectPath.TryParse(source, out path))
                {
                    return null;
                }
                if (path.ContainerPath() == chart.ChartPath)
                {
                    return dependencies.ContainsKey(path.ObjectName()) ? path.ObjectName() : null;
                }
                int steps = chart.PathSegments.Count;
                if (path.Segments().Count <= steps || !path.Segments().Take(steps).SequenceEqual(chart.PathSegments, StringComparer.Ordinal))
                {
                    return null;
                }
                string name = path.Segments()[steps];
                if (!dependencies.ContainsKey(name) || !isProgram[name])
                {
                    return null;
                }
                return name;
            }

            // Every InputAssignment at any depth below a block counts. A block feeding itself adds
            // no dependency, so it cannot block its own placement.
            foreach (XElement block in blocks)
            {
                foreach (string source in block.Descendants(ChartXmlWriter.Name("InputAssignment")).Select(a => (string)a.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Source")) ?? ""))
                {
                    string feeds = ResolveDependencyName(source.Trim());
                    if (feeds != null && feeds != GetNameAttribute(block))
                    {
                        dependencies[GetNameAttribute(block)].Add(feeds);
                    }
                }
            }
            var placed = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<XElement>();
            while (order.Count < blocks.Count)
            {
                // Takes the first unplaced element, in list order, whose feeders are all placed.
                // For A fed by C, followed by B and C, the result is B, C, A. When none is ready,
                // the first unplaced element is taken, which is how a cycle is broken.
                XElement pick = blocks.FirstOrDefault(b => !order.Contains(b) && dependencies[GetNameAttribute(b)].All(placed.Contains))
                    ?? blocks.First(b => !order.Contains(b));
                placed.Add(GetNameAttribute(pick));
                order.Add(pick);
            }
            return order;
        }

        /// <summary>
        /// Splits a path into container, object name and property names. On a parse failure it
        /// returns false with empty strings and an empty array.
        /// </summary>
        internal static bool TryParseChartPath(string text, out string container, out string name, out string[] properties)
        {
            container = name = "";
            properties = Array.Empty<string>();
            ObjectPath path;
            if (!ObjectPath.TryParse(text, out path))
            {
                return false;
            }
            container = path.ContainerPath();
            name = path.ObjectName();
            properties = path.PropertyNames().ToArray();
            return true;
        }

        /// <summary>
        /// Writes the missing other end of every connection between charts of this import: an input
        /// gets the output assignment at its source, an output the input assignment at its sink.
        /// </summary>
        private static void CompleteConnections(ChartContext chart, Dictionary<string, ChartContext> charts, Dictionary<ChartFile, IdGenerator> ids, Dictionary<ChartFile, int> written)
        {
            // One end for each VariableMember at any depth, with a path such as chart/Block.IN.a.
            // The blocks are copied to a list first, since resolving ends may add members to
            // blocks of this chart.
            IEnumerable<(XElement, string)> blockEnds = chart.BlockElements.ToList()
                .SelectMany(entry => EnumerateMembers(entry.Value).Select(m => (m.Item1, chart.ChartPath + "/" + ObjectPath.QuoteIfNeeded(entry.Key) + "." + m.Item2)));
            IEnumerable<(XElement, string)> interfaceEnds;
            // When the chart path has at most one separator, its interface pins are not taken as
            // connection ends. For nested charts, each interface pin is an end named chart.Pin.
            if (ObjectPath.CountSeparators(chart.ChartPath) <= 1)
            {
                interfaceEnds = Enumerable.Empty<(XElement, string)>();
            }
            else
            {
                interfaceEnds = GetInterfacePins(chart.ChartElement).Select(p => (p, chart.ChartPath + "." + (string)p.Attribute("Name")));
            }
            // The ends are copied before iterating, because AddAssignment and ResolveConnectionEnd
            // change the same XML trees.
            foreach ((XElement end, string endPath) in blockEnds.Concat(interfaceEnds).ToList())
            {
                XElement assignments = end.Element(ChartXmlWriter.Name("ObjectList"));
                if (assignments == null)
                {
                    continue;
                }
                foreach (XElement input in assignments.Elements(ChartXmlWriter.Name("InputAssignment")).ToList())
                {
                    string source = ((string)input.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Source")) ?? "").Trim();
                    ChartContext targetChart;
                    XElement target = ResolveConnectionEnd(chart, source, charts, input, ids, out targetChart);
                    // An output that already lists this end as its Sink, compared after
                    // normalizing, is not written again. This keeps a second run from adding
                    // duplicates.
                    if (target != null && targetChart != null && !HasAssignment(target, "OutputAssignment", "Sink", endPath))
                    {
                        AddAssignment(target, "OutputAssignment", "Sink", endPath, ids[targetChart.ChartFile]);
                        // The count goes to the file that received the new element, which may
                        // differ from this chart's file.
                        written[targetChart.ChartFile]++;
                    }
                }
                foreach (XElement output in assignments.Elements(ChartXmlWriter.Name("OutputAssignment")).ToList())
                {
                    string sink = ((string)output.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Sink")) ?? "").Trim();
                    ChartContext targetChart;
                    XElement target = ResolveConnectionEnd(chart, sink, charts, output, ids, out targetChart);
                    if (target != null && targetChart != null)
                    {
                        List<XElement> inputs = target.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("InputAssignment")).ToList() ?? new List<XElement>();
                        // An input the other end already takes from this end is left alone.
                        if (!inputs.Any(i => ObjectPath.Normalize(GetSource(i)) == endPath))
                        {
                            // An input holds one connection. An input already fed from elsewhere
                            // gives an error on this chart's output, and nothing is written.
                            if (inputs.Count > 0)
                            {
                                chart.ChartFile.AddError("Connection " + endPath + " -> " + sink + ": the input " + sink + " has a connection from " + GetSource(inputs[0]) + " already (an input takes one connection).", output);
                            }
                            else
                            {
                                AddAssignment(target, "InputAssignment", "Source", endPath, ids[targetChart.ChartFile]);
                                written[targetChart.ChartFile]++;
                            }
                        }
                    }
                }
            }
        }

        private static IEnumerable<XElement> GetInterfacePins(XElement chart)
        {
            // IOVariables of every Program-type IOVarDeclaration. Empty when the chart has no
            // ObjectList.
            return chart.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("IOVarDeclaration"))
                .Where(d => (string)d.Attribute("Type") == "Program")
                .SelectMany(d => d.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("IOVariable")) ?? Enumerable.Empty<XElement>())
                ?? Enumerable.Empty<XElement>();
        }

        private static string GetSource(XElement assignment)
        {
            return ((string)assignment.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Source")) ?? "").Trim();
        }

        /// <summary>
        /// Dotted member paths relative to the block, for example IN and IN.a.
        /// </summary>
        private static IEnumerable<(XElement, string)> EnumerateMembers(XElement block)
        {
            return EnumerateVariablePaths(block, "");
        }

        /// <summary>
        /// The element a connection path names in a chart of this import - a block pin (its members
        /// created as needed) or an interface pin of a nested chart - and the chart holding it.
        /// </summary>
        private static XElement ResolveConnectionEnd(ChartContext chart, string text, Dictionary<string, ChartContext> charts, XElement assignment, Dictionary<ChartFile, IdGenerator> ids, out ChartContext node)
        {
            // Null on any failure, and node is then null too, so callers must check both.
            node = null;
            ObjectPath path;
            if (!ObjectPath.TryParse(text, out path))
            {
                return null;
            }
            // Symbolic references are reported as warnings and ordinary connections as errors,
            // through Report below.
            bool isSymbolic = (string)assignment.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("ConnectionType")) == "SymbolicReference";

            void Report(string message)
            {
                if (isSymbolic)
                {
                    chart.ChartFile.AddWarning(message + " (a symbolic reference - TIA Portal keeps it open)", assignment);
                    return;
                }
                chart.ChartFile.AddError(message, assignment);
            }

            string container = path.ContainerPath();
            string blockName = path.ObjectName();
            string[] parts = path.PropertyNames().ToArray();
            // A container that is not a chart of this import is silently skipped, unless its first
            // segment is such a chart: then the nested chart it names is missing and is reported.
            if (!charts.TryGetValue(container, out node))
            {
                string root = ObjectPath.JoinPath(path.Segments().Take(1));
                if (charts.ContainsKey(root))
                {
                    Report("Connection " + text + ": the chart " + path.Segments()[0] + " of this import has no nested chart " + string.Join("/", path.Segments().Skip(1)) + ".");
                }
                return null;
            }
            XElement block;
            if (!node.BlockElements.TryGetValue(blockName, out block))
            {
                ChartContext nested;
                // With exactly one property, a name that is not a block may be a nested chart, and
                // the property one of its interface pins. The owning chart returned is then the
                // nested one.
                if (parts.Length == 1 && charts.TryGetValue(container + "/" + ObjectPath.QuoteIfNeeded(blockName), out nested))
                {
                    XElement interfacePin = GetInterfacePins(nested.ChartElement).FirstOrDefault(p => (string)p.Attribute("Name") == parts[0]);
                    if (interfacePin == null)
                    {
                        Report("Connection " + text + ": the nested chart " + blockName + " has no interface pin " + parts[0] + ".");
                        node = null;
                        return null;
                    }
                    node = nested;
                    return interfacePin;
                }
                Report("Connection " + text + ": chart " + container.TrimStart('/') + " has no block " + blockName + ".");
                node = null;
                return null;
            }
            BlockType type = GetBlockType(node, block);
            // A block without a type was already reported by CheckChart, so nothing more is said
            // here.
            if (type == null)
            {
                node = null;
                return null;
            }
            int index;
            // FindPin lets numbered pins like IN3 of an extensible block resolve. The member
            // created below keeps the written name IN3, not the stem.
            PinDefinition pinDefinition = FindPin(type, parts[0], out index);
            if (pinDefinition == null)
            {
                Report("Connection " + text + ": block " + blockName + " (" + type.DisplayName + ") has no pin " + parts[0] + ".");
                node = null;
                return null;
            }
            XElement current = block;
            for (int step = 0; step < parts.Length; step++)
            {
                // Segments after the first must be struct members of the pin type found so far.
                if (step > 0 && !pinDefinition.Members.TryGetValue(parts[step], out pinDefinition))
                {
                    Report("Connection " + text + ": pin " + string.Join(".", parts.Take(step)) + " of block " + blockName + " has no member " + parts[step] + ".");
                    node = null;
                    return null;
                }
                string segment = parts[step];
                XElement members = current.Element(ChartXmlWriter.Name("ObjectList"));
                XElement member = members?.Elements(ChartXmlWriter.Name("VariableMember")).FirstOrDefault(m => (string)m.Attribute("Name") == segment);
                if (member == null)
                {
                    if (members == null)
                    {
                        members = new XElement(ChartXmlWriter.Name("ObjectList"));
                        current.Add(members);
                    }
                    member = new XElement(ChartXmlWriter.Name("VariableMember"), new XAttribute("Name", segment), new XAttribute("ID", ids[node.ChartFile].NextId()));
                    XElement firstOther = members.Elements().FirstOrDefault(e => e.Name != ChartXmlWriter.Name("VariableMember"));
                    if (firstOther != null)
                    {
                        firstOther.AddBeforeSelf(member);
                    }
                    else
                    {
                        members.Add(member);
                    }
                }
                current = member;
            }
            // The deepest member named by the path, which is where the other end's assignment is
            // written.
            return current;
        }

        private static bool HasAssignment(XElement target, string kind, string attribute, string value)
        {
            XElement list = target.Element(ChartXmlWriter.Name("ObjectList"));
            if (list == null)
            {
                return false;
            }
            // Compares both sides after ObjectPath.Normalize, so spelling differences that
            // normalize away do not count as new connections.
            return list.Elements(ChartXmlWriter.Name(kind)).Any(a => ObjectPath.Normalize((string)a.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name(attribute))) == ObjectPath.Normalize(value));
        }

        private static void AddAssignment(XElement target, string kind, string attribute, string value, IdGenerator ids)
        {
            XElement list = target.Element(ChartXmlWriter.Name("ObjectList"));
            if (list == null)
            {
                list = new XElement(ChartXmlWriter.Name("ObjectList"));
                target.Add(list);
            }
            var attributes = new XElement(ChartXmlWriter.Name("AttributeList"));
            // Input assignments get Negation False ahead of their Source. Output assignments carry
            // only the Sink.
            if (kind == "InputAssignment")
            {
                attributes.Add(new XElement(ChartXmlWriter.Name("Negation"), "False"));
            }
            attributes.Add(new XElement(ChartXmlWriter.Name(attribute), value));
            list.Add(new XElement(ChartXmlWriter.Name(kind), new XAttribute("ID", ids.NextId()), attributes));
        }

        /// <summary>
        /// The run sequence entry of a chart must name a task of the file; its InsertPosition is pointed
        /// at the chart's first run order entry when it names none.
        /// </summary>
        private static void CheckRunSequence(ChartFile file, IdGenerator ids)
        {
            // Root is used without a null check here. The file reached this point only without
            // errors.
            XElement resource = file.Document.Root.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"));
            // The chart's run sequence entry is the Statement whose Name equals the chart name.
            // Only the first such entry is checked.
            XElement statement = resource?.Element(ChartXmlWriter.Name("RunSequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Statement")).FirstOrDefault(s => (string)s.Attribute("Name") == file.GetChartName());
            if (statement == null)
            {
                file.AddInfo("Chart " + file.GetChartName() + ": no run sequence entry (RunSequence/Statement) - TIA Portal puts the chart into its default task.", null);
                return;
            }
            var knownIds = new HashSet<string>(file.Document.Root.DescendantsAndSelf().Select(e => (string)e.Attribute("ID")).Where(v => v != null), StringComparer.Ordinal);
            XElement link = statement.Element(ChartXmlWriter.Name("LinkList"));
            XElement task = link?.Element(ChartXmlWriter.Name("AssociatedTask"));
            string taskId = ((string)task?.Attribute("TargetID") ?? "").TrimStart('#');
            List<XElement> tasks = resource.Element(ChartXmlWriter.Name("Tasks"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Task")).ToList() ?? new List<XElement>();
            // The AssociatedTask must point, with # stripped, at the ID of a Task in the same
            // Resource. A task that is present implies that link is present, which the later steps
            // rely on.
            if (task == null || tasks.All(t => (string)t.Attribute("ID") != taskId))
            {
                file.AddError("Chart " + file.GetChartName() + ": the run sequence entry must name a task of the file (LinkList/AssociatedTask -> Tasks/Task).", statement);
                return;
            }
            XElement position = link.Element(ChartXmlWriter.Name("InsertPosition"));
            string positionId = ((string)position?.Attribute("TargetID") ?? "").TrimStart('#');
            List<XElement> entries = file.Chart.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Sequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().ToList() ?? new List<XElement>();
            // A chart with no run order entries cannot be a target, so any InsertPosition is
            // removed.
            if (entries.Count == 0)
            {
                position?.Remove();
                return;
            }
            // The position is kept only when it names an ID of the file that is also an entry of
            // the chart's top-level Sequence. Otherwise it is pointed at the first entry.
            if (position == null || !knownIds.Contains(positionId) || entries.All(e => (string)e.Attribute("ID") != positionId))
            {
                XElement first = entries[0];
                string id = (string)first.Attribute("ID");
                if (id == null)
                {
                    id = ids.NextId();
                    first.SetAttributeValue("ID", id);
                }
                if (position == null)
                {
                    link.Add(new XElement(ChartXmlWriter.Name("InsertPosition"), new XAttribute("TargetID", "#" + id)));
                    return;
                }
                position.SetAttributeValue("TargetID", "#" + id);
            }
        }

        /// <summary>
        /// Keeps the connections into charts that are not part of this export: the output assignments
        /// of the exported chart whose sink lies in another chart are written back into the file.
        /// </summary>
        internal static void PreserveForeignConnections(ChartFile file, XDocument info, ISet<string> charts)
        {
            if (file.HasErrors())
            {
                return;
            }
            // Only the first program element of the exported info is used as the exported chart.
            XElement exported = ChartExporter.SelectProgramElements(info).FirstOrDefault();
            if (exported == null)
            {
                return;
            }
            var ids = new IdGenerator { IdPrefix = "k" };
            // The file's charts by path, built as in ImportCharts, so each exported chart or
            // nested chart can be paired with the same path here.
            Dictionary<string, XElement> current = EnumerateCharts(file.Chart, ObjectPath.JoinPath(new[] { file.GetChartName() }))
                .ToDictionary(c => c.Item2, c => c.Item1, StringComparer.Ordinal);
            int kept = 0;
            foreach ((XElement exportedChart, string path) in EnumerateCharts(exported, ObjectPath.JoinPath(new[] { file.GetChartName() })))
            {
                XElement chart;
                if (!current.TryGetValue(path, out chart))
                {
                    continue;
                }
                // Blocks of the file's chart by name. Exported blocks without a counterpart are
                // skipped.
                Dictionary<string, XElement> blocks = chart.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("VarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableRoot")).ToDictionary(b => (string)b.Attribute("Name") ?? "", StringComparer.Ordinal) ?? new Dictionary<string, XElement>(StringComparer.Ordinal);
                foreach (XElement exportedBlock in exportedChart.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("VarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableRoot")) ?? Enumerable.Empty<XElement>())
                {
                    XElement block;
                    if (!blocks.TryGetValue((string)exportedBlock.Attribute("Name") ?? "", out block))
                    {
                        continue;
                    }
                    foreach ((XElement member, string memberPath) in EnumerateMembers(exportedBlock).ToList())
                    {
                        foreach (XElement output in member.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("OutputAssignment")) ?? Enumerable.Empty<XElement>())
                        {
                            string sink = ((string)output.Element(ChartXmlWriter.Name("AttributeList"))?.Element(ChartXmlWriter.Name("Sink")) ?? "").Trim();
                            ObjectPath sinkPath;
                            if (ObjectPath.TryParse(sink, out sinkPath))
                            {
                                // A sink whose first segment is not in the set of charts is taken
                                // as belonging to a chart outside the export, and its connection
                                // is copied.
                                string root = sinkPath.Segments()[0];
                                if (!charts.Contains(root))
                                {
                                    // Recreates the same member path in the file's block, creating
                                    // members as needed, since the file's block may lack them.
                                    XElement dest = FindOrCreateMember(block, memberPath.Split('.'), true, ids);
                                    // Already present connections are not counted or added twice.
                                    if (!HasAssignment(dest, "OutputAssignment", "Sink", sink))
                                    {
                                        AddAssignment(dest, "OutputAssignment", "Sink", sink, ids);
                                        kept++;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (kept > 0)
            {
                file.AddInfo($"Kept {kept} connection(s) into charts that are not part of this export (they are owned by those charts).", null);
            }

            // Runs even when no connections were kept.
            RestoreRunSequence(file, info, ids);
        }

        /// <summary>
        /// A file without a run sequence entry for its chart gets one again, in the task the exported
        /// chart ran in.
        /// </summary>
        private static void RestoreRunSequence(ChartFile file, XDocument info, IdGenerator ids)
        {
            XElement resource = file.Document.Root.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"));
            if (resource == null)
            {
                return;
            }
            XElement sequence = resource.Element(ChartXmlWriter.Name("RunSequence"));
            // An existing Statement for the chart is left as it is, and CheckRunSequence deals
            // with it.
            if (sequence?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Statement")).Any(s => (string)s.Attribute("Name") == file.GetChartName()) == true)
            {
                return;
            }
            string taskName;
            // The task name comes from the exported info under the chart path plus |task. Without
            // a non-empty name nothing is restored.
            if (!ChartComparer.ExtractChart(info).TryGetValue(ObjectPath.JoinPath(new[] { file.GetChartName() }) + "|task", out taskName) || taskName.Length == 0)
            {
                return;
            }
            XElement tasks = resource.Element(ChartXmlWriter.Name("Tasks"));
            if (tasks == null)
            {
                tasks = new XElement(ChartXmlWriter.Name("Tasks"), new XAttribute("Type", "IntermediateFolder"), new XAttribute("ID", ids.NextId()));
                // A new Tasks folder goes before the Charts folder when there is one, and
                // otherwise at the end of the Resource.
                XElement chartsFolder = resource.Element(ChartXmlWriter.Name("Charts"));
                if (chartsFolder != null)
                {
                    chartsFolder.AddBeforeSelf(tasks);
                }
                else
                {
                    resource.Add(tasks);
                }
            }
            XElement pool = tasks.Element(ChartXmlWriter.Name("ObjectList"));
            if (pool == null)
            {
                pool = new XElement(ChartXmlWriter.Name("ObjectList"));
                tasks.Add(pool);
            }
            // An existing task with the same name is reused, and only a missing one is created.
            XElement task = pool.Elements(ChartXmlWriter.Name("Task")).FirstOrDefault(t => (string)t.Attribute("Name") == taskName);
            if (task == null)
            {
                task = new XElement(ChartXmlWriter.Name("Task"), new XAttribute("Name", taskName), new XAttribute("ID", ids.NextId()));
                pool.Add(task);
            }
            if (sequence == null)
            {
                sequence = new XElement(ChartXmlWriter.Name("RunSequence"), new XAttribute("Type", "IntermediateFolder"), new XAttribute("ID", ids.NextId()));
                resource.Add(sequence);
            }
            XElement run = sequence.Element(ChartXmlWriter.Name("ObjectList"));
            if (run == null)
            {
                run = new XElement(ChartXmlWriter.Name("ObjectList"));
                sequence.Add(run);
            }
            var link = new XElement(ChartXmlWriter.Name("LinkList"), new XElement(ChartXmlWriter.Name("AssociatedTask"), new XAttribute("TargetID", "#" + (string)task.Attribute("ID"))));
            XElement source = file.Chart.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Sequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().FirstOrDefault();
            // InsertPosition is added only when the chart's first run order entry already has an
            // ID. No ID is made here.
            if (source?.Attribute("ID") != null)
            {
                link.Add(new XElement(ChartXmlWriter.Name("InsertPosition"), new XAttribute("TargetID", "#" + (string)source.Attribute("ID"))));
            }
            run.Add(new XElement(ChartXmlWriter.Name("Statement"), new XAttribute("Name", file.GetChartName()), new XAttribute("Type", "Cfc"), new XAttribute("ID", ids.NextId()), link));
            file.AddInfo("Chart " + file.GetChartName() + ": no run sequence entry in the file - kept its task " + taskName + " from TIA Portal.", null);
        }

        /// <summary>
        /// The VariableMember a dotted path names below a block, created on the way if asked to.
        /// </summary>
        private static XElement FindOrCreateMember(XElement root, string[] path, bool make, IdGenerator ids)
        {
            // Descends one path segment at a time. With make false, a missing member leaves the
            // walk where it is, so the result may be an ancestor of the named member.
            XElement at = root;
            foreach (string segment in path)
            {
                XElement pool = at.Element(ChartXmlWriter.Name("ObjectList"));
                XElement member = pool?.Elements(ChartXmlWriter.Name("VariableMember")).FirstOrDefault(m => (string)m.Attribute("Name") == segment);
                if (member == null & make)
                {
                    if (pool == null)
                    {
                        pool = new XElement(ChartXmlWriter.Name("ObjectList"));
                        at.Add(pool);
                    }
                    // New members go before the first child that is not a VariableMember, as in
                    // ResolveConnectionEnd.
                    member = new XElement(ChartXmlWriter.Name("VariableMember"), new XAttribute("Name", segment), new XAttribute("ID", ids.NextId()));
                    XElement firstOther = pool.Elements().FirstOrDefault(e => e.Name != ChartXmlWriter.Name("VariableMember"));
                    if (firstOther != null)
                    {
                        firstOther.AddBeforeSelf(member);
                    }
                    else
                    {
                        pool.Add(member);
                    }
                }
                at = member ?? at;
            }
            return at;
        }

        private static void InsertSection(XElement objectList, XElement section)
        {
            // The fixed order of the sections of a chart's ObjectList. Children with other names
            // are ignored when finding the place.
            string[] order = { "Partitions", "VarDeclaration", "IOVarDeclaration", "NestedPrograms", "TextBlocks", "Sequence" };
            int index = Array.IndexOf(order, section.Name.LocalName);
            // The last existing section whose rank is not after the new one. Inserting
            // IOVarDeclaration into Partitions, VarDeclaration, NestedPrograms, Sequence puts it
            // after VarDeclaration.
            XElement before = objectList.Elements().LastOrDefault(e =>
            {
                int position = Array.IndexOf(order, e.Name.LocalName);
                return position >= 0 && position <= index;
            });
            if (before != null)
            {
                before.AddAfterSelf(section);
                return;
            }
            // With no earlier-ranked section present, the new section goes first.
            objectList.AddFirst(section);
        }

        internal static string GetNameAttribute(XElement element)
        {
            // Null when the element has no Name attribute.
            return (string)element.Attribute("Name");
        }

        /// <summary>
        /// Depth-first: each member is yielded before its own members, with the prefix joined by
        /// dots, for example IN, IN.a, IN.a.b.
        /// </summary>
        internal static IEnumerable<(XElement, string)> EnumerateVariablePaths(XElement element, string prefix)
        {
            foreach (XElement member in element.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableMember")) ?? Enumerable.Empty<XElement>())
            {
                string path = prefix + (string)member.Attribute("Name");
                yield return (member, path);
                foreach (var nested in EnumerateVariablePaths(member, path + "."))
                {
                    yield return nested;
                }
            }
        }
    }
}
