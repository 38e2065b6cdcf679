/*
 * Flattens a function-chart XML document into a dictionary of string keys and values, then
 * compares two such dictionaries and turns the differences into readable messages. ExtractChart
 * indexes every element by ID and starts from the first program element. AddProgram then walks
 * that program and its nested programs, passing pins to AddPin, interface variables to
 * AddInterfaceConnections and any other XML to AddElement. Keys start with the chart path and are
 * separated by '|'; connection keys instead start with "conn|" and read "sink<-source".
 * CompareCharts runs ExtractChart on both documents, lists the keys that are missing or differ,
 * and can also list keys found only in the exported document, up to a cap.
 */
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    internal static class ChartComparer
    {
        /// <summary>
        /// Marker value stored for connections seen only from their output side; ValuesMatch treats
        /// it as matching anything, QuoteSuffix prints nothing for it and FormatActual prints "it".
        /// </summary>
        private const System.String Unconnected = "\x01";

        /// <summary>
        /// Returns an empty dictionary when the document has no program element; otherwise only the
        /// first program and its nested programs are read, and all keys compare ordinally.
        /// </summary>
        internal static System.Collections.Generic.Dictionary<System.String, System.String> ExtractChart(System.Xml.Linq.XDocument source)
        {
            var root = ChartExporter.SelectProgramElements(source).FirstOrDefault();
            var output = new System.Collections.Generic.Dictionary<System.String, System.String>(System.StringComparer.Ordinal);
            if (root == null) return output;
            // The ID index lets TargetID references anywhere in the document be resolved; when an
            // ID repeats, the first element in document order wins.
            var elementsById = source.Root.DescendantsAndSelf()
                .Where(element => element.Attribute("ID") != null)
                .GroupBy(element => (System.String)element.Attribute("ID"), System.StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), System.StringComparer.Ordinal);
            var name = (System.String)root.Attribute("Name") ?? "";
            AddProgram(output, elementsById, root, ObjectPath.JoinPath(new[] { name }));
            // Follows a fixed element path down to the run sequence and picks the statement whose
            // Name equals the program name; any missing step makes the whole chain null, so no
            // task key is written.
            var runStatement = source.Root.Element(ChartXmlWriter.Name("FunctionChartsFolder"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Element(ChartXmlWriter.Name("Resource"))?.Element(ChartXmlWriter.Name("ObjectList"))?
                .Element(ChartXmlWriter.Name("RunSequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Statement")).FirstOrDefault(statement => (System.String)statement.Attribute("Name") == name);
            var task = ResolveTarget(elementsById, runStatement?.Element(ChartXmlWriter.Name("LinkList"))?.Element(ChartXmlWriter.Name("AssociatedTask")));
            // The task key is written only when the AssociatedTask reference resolves, and its
            // value is the task element's Name.
            if (task != null) output[ObjectPath.JoinPath(new[] { name }) + "|task"] = (System.String)task.Attribute("Name") ?? "";
            return output;
        }

        // Resolves a TargetID reference ("#id") to the element that carries that ID.
        private static System.Xml.Linq.XElement ResolveTarget(System.Collections.Generic.Dictionary<System.String, System.Xml.Linq.XElement> elementsById, System.Xml.Linq.XElement reference)
        {
            // A null reference or a missing TargetID gives an empty id, and leading '#' characters
            // are stripped, so "#17" looks up "17"; an empty or unknown id returns null.
            var id = ((System.String)reference?.Attribute("TargetID") ?? "").TrimStart('#');
            return id.Length > 0 && elementsById.TryGetValue(id, out var member) ? member : null;
        }

        /// <summary>
        /// Yields (key, value) pairs from an attribute list and yields nothing for a null list.
        /// Each Attribute element gives one pair per non-blank Value, keyed Name[Lang]: an
        /// Attribute named Comment with a Value in Lang en-US holding " x " gives
        /// ("Comment[en-US]", "x"). Any other child without child elements gives its local name and
        /// trimmed text, even when that text is empty. Other children that have child elements are
        /// skipped.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<(System.String, System.String)> ReadAttributes(System.Xml.Linq.XElement e)
        {
            if (e == null) yield break;
            foreach (var attr in e.Elements())
            {
                if (attr.Name == ChartXmlWriter.Name("Attribute"))
                {
                    var key = (System.String)attr.Attribute("Name") ?? "Attribute";
                    foreach (var value in attr.Elements(ChartXmlWriter.Name("Value")).Where(value => value.Value.Trim().Length > 0))
                        yield return (key + "[" + (System.String)value.Attribute("Lang") + "]", value.Value.Trim());
                }
                else if (!attr.HasElements)
                {
                    yield return (attr.Name.LocalName, attr.Value.Trim());
                }
            }
        }

        /// <summary>
        /// Writes every key for one program under path and then recurses into its nested programs
        /// with a longer path, so each chart in the tree gets its own path prefix.
        /// </summary>
        private static void AddProgram(System.Collections.Generic.Dictionary<System.String, System.String> output, System.Collections.Generic.Dictionary<System.String, System.Xml.Linq.XElement> elementsById, System.Xml.Linq.XElement program, System.String path)
        {
            foreach (var (k, v) in ReadAttributes(program.Element(ChartXmlWriter.Name("AttributeList"))))
            {
                output[path + "|attr|" + k] = v;
            }
            var objectList = program.Element(ChartXmlWriter.Name("ObjectList"));
            if (objectList == null) return;
            // Partitions are stored with an empty value, so only their presence or absence is
            // compared.
            foreach (var partition in objectList.Element(ChartXmlWriter.Name("Partitions"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("CfcPartition")) ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
                output[path + "|partition|" + (System.String)partition.Attribute("Name")] = "";
            // Each VariableRoot is a block, and its value is the resolved type's element name and
            // Name. An unresolved type gives "?", so a changed type shows up as a differing value
            // and not as a missing key.
            foreach (var block in objectList.Element(ChartXmlWriter.Name("VarDeclaration"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("VariableRoot")) ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                var name = (System.String)block.Attribute("Name") ?? "";
                var type = ResolveTarget(elementsById, block.Element(ChartXmlWriter.Name("LinkList"))?.Element(ChartXmlWriter.Name("TypeObject")));
                var prefix = path + "|block|" + name;
                output[prefix] = type == null ? "?" : type.Name.LocalName + " " + (System.String)type.Attribute("Name");
                foreach (var (k, v) in ReadAttributes(block.Element(ChartXmlWriter.Name("AttributeList"))))
                {
                    output[prefix + "|attr|" + k] = v;
                }
                foreach (var attr in block.Element(ChartXmlWriter.Name("ObjectList"))?.Elements() ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
                {
                    // VariableMember children become pins, with connection endpoints written in
                    // chart-path form (path, "/", quoted block name, "."). Other children are
                    // flattened generically under the block's "|x|" prefix.
                    if (attr.Name == ChartXmlWriter.Name("VariableMember")) AddPin(output, attr, prefix, path + "/" + ObjectPath.QuoteIfNeeded(name) + ".", "");
                    else AddElement(output, elementsById, attr, prefix + "|x|");
                }
            }
            // Only IOVarDeclaration elements whose Type is "Program" contribute interface keys.
            foreach (var ioDeclaration in objectList.Elements(ChartXmlWriter.Name("IOVarDeclaration")).Where(element => (System.String)element.Attribute("Type") == "Program"))
            {
                foreach (var ioVariable in ioDeclaration.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("IOVariable")) ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
                {
                    foreach (var (k, v) in ReadAttributes(ioVariable.Element(ChartXmlWriter.Name("AttributeList"))))
                    {
                        output[path + "|interface|" + (System.String)ioVariable.Attribute("Name") + "|" + k] = v;
                    }
                    // Interface connections are recorded only when ObjectPath.CountSeparators
                    // finds more than one separator in the path; the endpoint is the chart path, a
                    // dot and the variable name.
                    if (ObjectPath.CountSeparators(path) > 1) AddInterfaceConnections(output, ioVariable, path + "." + (System.String)ioVariable.Attribute("Name"));
                }
            }
            // Identical texts at the same cell are distinguished by occurrence number.
            var textOccurrences = new System.Collections.Generic.Dictionary<System.String, System.Int32>(System.StringComparer.Ordinal);
            foreach (var text in objectList.Element(ChartXmlWriter.Name("TextBlocks"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("TextBlock")) ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                var attrs = ReadAttributes(text.Element(ChartXmlWriter.Name("AttributeList"))).ToDictionary(pair => pair.Item1, pair => pair.Item2, System.StringComparer.Ordinal);
                attrs.TryGetValue("Partition", out var layoutPartition);
                attrs.TryGetValue("LocationX", out var layoutX);
                attrs.TryGetValue("LocationY", out var layoutY);
                // The text's value is its CommentDictionary entries sorted by key and joined with
                // " / ", so de-DE "a" and en-US "b" give "a / b". A missing partition or location
                // leaves that part of the cell key empty.
                var layout = System.String.Join(" / ", attrs.Where(pair => pair.Key.StartsWith("CommentDictionary[", System.StringComparison.Ordinal)).OrderBy(pair => pair.Key, System.StringComparer.Ordinal).Select(pair => pair.Value));
                var cell = path + "|text|" + layoutPartition + "@" + layoutX + "," + layoutY;
                // The first text at a cell keeps the plain key and later ones get "#2", "#3" and
                // so on, so two texts at P1@10,20 become "…@10,20" and "…@10,20#2".
                textOccurrences[cell] = textOccurrences.TryGetValue(cell, out var count) ? count + 1 : 1;
                output[cell + (textOccurrences[cell] > 1 ? "#" + textOccurrences[cell] : "")] = layout;
            }
            // The run order is the Name of each ObjectList child in document order, joined with ",
            // ", and a missing Name becomes an empty entry. The key is written only when the
            // Sequence list exists.
            var sequence = objectList.Element(ChartXmlWriter.Name("Sequence"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements().Select(element => (System.String)element.Attribute("Name") ?? "");
            if (sequence != null) output[path + "|sequence"] = System.String.Join(", ", sequence);
            foreach (var child in objectList.Element(ChartXmlWriter.Name("NestedPrograms"))?.Element(ChartXmlWriter.Name("ObjectList"))?.Elements(ChartXmlWriter.Name("Program")) ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                // The child path uses the quoted name, while the nested marker key uses the raw
                // name.
                var childPath = path + "/" + ObjectPath.QuoteIfNeeded((System.String)child.Attribute("Name") ?? "");
                output[path + "|nested|" + (System.String)child.Attribute("Name")] = "";
                AddProgram(output, elementsById, child, childPath);
            }
        }

        /// <summary>
        /// Records one pin, its attributes and its connections, and recurses into sub-members with
        /// a dotted container prefix. blockPrefix builds the dictionary keys and block builds the
        /// chart-path connection endpoints. For a pin "In" with a member "x" this gives the keys
        /// prefix|pin|In and prefix|pin|In.x, and the endpoint block + "In.x".
        /// </summary>
        private static void AddPin(System.Collections.Generic.Dictionary<System.String, System.String> output, System.Xml.Linq.XElement variable, System.String blockPrefix, System.String block, System.String containerPrefix)
        {
            var ioVar = containerPrefix + (System.String)variable.Attribute("Name");
            var pin = blockPrefix + "|pin|" + ioVar;
            // A pin without a connection is still present and visible in the exported XML; storing its
            // presence is what catches optional pins appearing or disappearing.
            output[pin] = "";
            foreach (var (k, v) in ReadAttributes(variable.Element(ChartXmlWriter.Name("AttributeList"))))
            {
                output[pin + "|" + k] = v;
            }
            var inBlock = block + ioVar;
            foreach (var element in variable.Element(ChartXmlWriter.Name("ObjectList"))?.Elements() ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                if (element.Name == ChartXmlWriter.Name("VariableMember")) AddPin(output, element, blockPrefix, block, ioVar + ".");
                else
                {
                    var attrs = ReadAttributes(element.Element(ChartXmlWriter.Name("AttributeList"))).ToDictionary(pair => pair.Item1, pair => pair.Item2, System.StringComparer.Ordinal);
                    if (element.Name == ChartXmlWriter.Name("InputAssignment"))
                    {
                        attrs.TryGetValue("Source", out var source);
                        attrs.TryGetValue("Negation", out var negation);
                        attrs.TryGetValue("ConnectionType", out var connectionType);
                        // An input connection is keyed "this pin <- source" with the value
                        // "negation;connectionType". A missing Negation defaults to "False" and a
                        // missing ConnectionType leaves the part after ';' empty, which
                        // ValuesMatch then accepts against any type.
                        output["conn|" + inBlock + "<-" + ObjectPath.Normalize(source)] = (negation ?? "False") + ";" + connectionType;
                    }
                    else if (element.Name == ChartXmlWriter.Name("OutputAssignment"))
                    {
                        attrs.TryGetValue("Sink", out var sink);
                        var key = "conn|" + ObjectPath.Normalize(sink) + "<-" + inBlock;
                        // An output assignment builds the same key that the sink's InputAssignment
                        // would build, with the ends swapped. It writes the marker only when the
                        // key is absent, and an InputAssignment always overwrites, so the detailed
                        // value wins whichever side is read first.
                        if (!output.ContainsKey(key)) output[key] = Unconnected;
                    }
                }
            }
        }

        /// <summary>
        /// Works like the connection part of AddPin, with the interface variable's path as the
        /// endpoint; no sub-members are followed here.
        /// </summary>
        private static void AddInterfaceConnections(System.Collections.Generic.Dictionary<System.String, System.String> output, System.Xml.Linq.XElement interfaceVar, System.String path)
        {
            foreach (var element in interfaceVar.Element(ChartXmlWriter.Name("ObjectList"))?.Elements() ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>())
            {
                var attrs = ReadAttributes(element.Element(ChartXmlWriter.Name("AttributeList"))).ToDictionary(pair => pair.Item1, pair => pair.Item2, System.StringComparer.Ordinal);
                if (element.Name == ChartXmlWriter.Name("InputAssignment"))
                {
                    attrs.TryGetValue("Source", out var source);
                    attrs.TryGetValue("Negation", out var negation);
                    attrs.TryGetValue("ConnectionType", out var connectionType);
                    output["conn|" + path + "<-" + ObjectPath.Normalize(source)] = (negation ?? "False") + ";" + connectionType;
                }
                else if (element.Name == ChartXmlWriter.Name("OutputAssignment"))
                {
                    attrs.TryGetValue("Sink", out var sink);
                    var key = "conn|" + ObjectPath.Normalize(sink) + "<-" + path;
                    if (!output.ContainsKey(key)) output[key] = Unconnected;
                }
            }
        }

        /// <summary>
        /// Generic flattening of any element into keys: the key is prefix, local name and "[Name]"
        /// (or "[Lang]" when there is no Name). A TargetID stores the resolved element's kind and
        /// Name, or the raw TargetID text when it does not resolve. A leaf without TargetID stores
        /// its trimmed text. Children recurse under "item/".
        /// </summary>
        private static void AddElement(System.Collections.Generic.Dictionary<System.String, System.String> output, System.Collections.Generic.Dictionary<System.String, System.Xml.Linq.XElement> elementsById, System.Xml.Linq.XElement element, System.String prefix)
        {
            var name = (System.String)element.Attribute("Name") ?? (System.String)element.Attribute("Lang");
            var item = prefix + element.Name.LocalName + (name != null ? "[" + name + "]" : "");
            var targetAttribute = element.Attribute("TargetID");
            if (targetAttribute != null)
            {
                var member = ResolveTarget(elementsById, element);
                output[item] = member == null ? targetAttribute.Value : member.Name.LocalName + " " + (System.String)member.Attribute("Name");
            }
            var children = element.Elements().ToList();
            if (children.Count == 0)
            {
                if (targetAttribute == null) output[item] = element.Value.Trim();
                return;
            }
            var seen = new System.Collections.Generic.Dictionary<System.String, System.Int32>(System.StringComparer.Ordinal);
            foreach (var child in children)
            {
                // Children with a Name or Lang attribute are already distinguished in the key by
                // "[name]" or "[lang]", so they are not numbered.
                if ((System.String)child.Attribute("Name") == null && (System.String)child.Attribute("Lang") == null)
                {
                    // Unnamed siblings are counted per local name, and the first keeps the plain
                    // key so that single children stay stable. Two unnamed Point children give
                    // ".../Point" and ".../2:Point".
                    seen[child.Name.LocalName] = seen.TryGetValue(child.Name.LocalName, out var n) ? n + 1 : 1;
                    if (seen[child.Name.LocalName] > 1) { AddElement(output, elementsById, child, item + "/" + seen[child.Name.LocalName] + ":"); continue; }
                }
                AddElement(output, elementsById, child, item + "/");
            }
        }

        /// <summary>
        /// The source document is the expected side and exportedFile the actual side. Keys are
        /// walked in ordinal order so the messages come out in a stable order. Reading stops once
        /// maximum messages exist (12 by default), a limit shared by both passes.
        /// </summary>
        internal static System.Collections.Generic.IReadOnlyList<System.String> CompareCharts(System.Xml.Linq.XDocument source, System.Xml.Linq.XDocument exportedFile, System.Boolean reportMissing, System.Int32 maximum = 12)
        {
            var program = ExtractChart(source);
            var exported = ExtractChart(exportedFile);
            var result = new System.Collections.Generic.List<System.String>();
            foreach (var item in program.OrderBy(pair => pair.Key, System.StringComparer.Ordinal))
            {
                if (!exported.TryGetValue(item.Key, out var after))
                {
                    result.Add(DescribeDifference(item.Key, item.Value) + ": not in TIA Portal");
                }
                else if (!ValuesMatch(item.Value, after))
                {
                    result.Add(DescribeDifference(item.Key, item.Value) + ": TIA Portal has " + FormatActual(after));
                }
                if (result.Count >= maximum) return result;
            }
            // Keys that exist only in the exported document are reported only on request, and
            // IsReportable filters them.
            if (!reportMissing) return result;
            foreach (var item in exported.OrderBy(pair => pair.Key, System.StringComparer.Ordinal))
            {
                if (!program.ContainsKey(item.Key) && IsReportable(item.Key, program))
                {
                    result.Add(DescribeDifference(item.Key, item.Value) + ": only in TIA Portal");
                    if (result.Count >= maximum) break;
                }
            }
            return result;
        }

        /// <summary>
        /// Every connection is reportable, and so are the top-level block, partition, text and
        /// nested keys. A pin's Value attribute counts only when the expected side has the same
        /// pin, so "/A|block|B1|pin|IN|Value" needs "/A|block|B1|pin|IN". Other keys, such as
        /// attributes and interface entries, are never reported as extra.
        /// </summary>
        private static System.Boolean IsReportable(System.String key, System.Collections.Generic.Dictionary<System.String, System.String> program)
        {
            if (key.StartsWith("conn|", System.StringComparison.Ordinal)) return true;
            var parts = key.Split('|');
            if (parts.Length == 3) return parts[1] == "block" || parts[1] == "partition" || parts[1] == "text" || parts[1] == "nested";
            return parts.Length == 6 && parts[1] == "block" && parts[3] == "pin" && parts[5] == "Value" && program.ContainsKey(System.String.Join("|", parts.Take(5)));
        }

        private static System.Boolean ValuesMatch(System.String before, System.String after)
        {
            // The output-only marker on either side means a connection was seen without its
            // details, so any value counts as a match.
            if (before == Unconnected || after == Unconnected) return true;
            var b = before.Split(';');
            var a = after.Split(';');
            // Two-part "negation;type" values compare the negation without regard to case and the
            // type only when both sides have one, so "False;" matches "false;Data". Any other
            // value containing exactly one ';' also goes through this rule.
            if (b.Length == 2 && a.Length == 2) return System.String.Equals(b[0], a[0], System.StringComparison.OrdinalIgnoreCase)
                && (b[1].Length == 0 || a[1].Length == 0 || b[1] == a[1]);
            // All other values match when their trimmed texts are equal without regard to case.
            return System.String.Equals(before.Trim(), after.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        private static System.String FormatActual(System.String after)
        {
            return after == Unconnected ? "it" : "\"" + after + "\"";
        }

        internal static System.String DescribeDifference(System.String key, System.String value)
        {
            if (key.StartsWith("conn|", System.StringComparison.Ordinal))
            {
                // "conn|X<-Y" is shown with the source first, as "connection Y -> X".
                var connectionParts = key.Substring(5);
                var index = connectionParts.IndexOf("<-", System.StringComparison.Ordinal);
                if (index >= 0) return "connection " + connectionParts.Substring(index + 2) + " -> " + connectionParts.Substring(0, index);
                return "connection " + connectionParts;
            }
            var parts = key.Split('|');
            // Leading slashes are dropped from the chart path for display.
            var path = parts[0].TrimStart('/');
            if (parts.Length >= 3)
            {
                switch (parts[1])
                {
                    case "block":
                        // A bare block key shows its type, the stored value, in parentheses.
                        if (parts.Length == 3) return "chart " + path + ": block " + parts[2] + " (" + value + ")";
                        if (parts.Length >= 5 && parts[3] == "attr")
                            return "chart " + path + ": block " + parts[2] + " " + parts[4] + QuoteSuffix(value);
                        if (parts.Length == 5 && parts[3] == "pin")
                            return "chart " + path + ": block " + parts[2] + " pin " + parts[4];
                        if (parts.Length >= 6 && parts[3] == "pin")
                            return "chart " + path + ": block " + parts[2] + " pin " + parts[4] + " " + parts[5] + QuoteSuffix(value);
                        // Catches the generic "|x|" subtree keys and any other block key shapes by
                        // joining the remaining parts with spaces.
                        return "chart " + path + ": block " + parts[2] + " " + System.String.Join(" ", parts.Skip(3)) + QuoteSuffix(value);
                    case "partition":
                        return "chart " + path + ": partition " + parts[2];
                    case "text":
                        return "chart " + path + ": text" + QuoteSuffix(value) + " at " + parts[2];
                    case "nested":
                        return "chart " + path + ": nested chart " + parts[2];
                    case "attr":
                        return "chart " + path + ": " + parts[2] + QuoteSuffix(value);
                    case "interface":
                        return "chart " + path + ": interface " + System.String.Join(" ", parts.Skip(2)) + QuoteSuffix(value);
                }
            }
            if (parts.Length == 2 && parts[1] == "sequence") return "chart " + path + ": run order" + QuoteSuffix(value);
            if (parts.Length == 2 && parts[1] == "task") return "chart " + path + ": task" + QuoteSuffix(value);
            // Keys that match no known shape are shown as the raw key.
            return key + QuoteSuffix(value);
        }

        internal static System.String QuoteSuffix(System.String value)
        {
            // Quotes the value after a leading space, and returns an empty string for the
            // output-only marker so no placeholder shows up in messages.
            return value == Unconnected ? "" : " \"" + value + "\"";
        }

    }
}
