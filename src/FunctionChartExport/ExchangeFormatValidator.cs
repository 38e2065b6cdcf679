using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport;

/// <summary>
/// Checks an exported CFC diagram against the CFC exchange format of TIA Portal.
/// The CFC export writes the XML by hand; a single child element in the wrong place kills the whole
/// import - with no further hint which element is meant.
/// <para/>
/// Checked are the <b>namespace</b>, the <b>parent/child nesting</b> (<c>ObjectList</c>/<c>LinkList</c> below their owner),
/// the <b>attributes</b>, the entries of each <c>AttributeList</c> and the <b>reference structure</b>
/// (every <c>TargetID</c> points to an <c>ID</c> of the file - otherwise "the command failed because of wrong
/// parameters").
/// </summary>
internal static class ExchangeFormatValidator
{
    /// <summary>parentKey → the child element <i>names</i> allowed there (an <c>ObjectList</c>/<c>LinkList</c> is keyed as <c>Owner/List</c>).</summary>
    internal static readonly Dictionary<string, string[]> ChildElementRules = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Alarm"] = ["AttributeList", "LinkList"],
        ["Alarm/LinkList"] = ["AlarmClass"],
        ["AlarmClass"] = ["AttributeList"],
        ["Alarms"] = ["ObjectList"],
        ["Alarms/ObjectList"] = ["Alarm"],
        ["Blocktypes"] = ["ObjectList"],
        ["Blocktypes/ObjectList"] = ["Function", "FunctionBlock"],
        ["Charts"] = ["ObjectList"],
        ["Charts/ObjectList"] = ["Program"],
        ["Document"] = ["DocumentInfo", "FunctionChartsFolder"],
        ["FbInvocation"] = ["AttributeList", "LinkList"],
        ["FbInvocation/LinkList"] = ["AssociatedTasks", "MainTask"],
        ["FcInvocation"] = ["AttributeList", "LinkList"],
        ["FcInvocation/LinkList"] = ["AssociatedTasks", "MainTask"],
        ["Function"] = ["AttributeList", "ObjectList"],
        ["Function/ObjectList"] = ["IOVarDeclaration"],
        ["FunctionBlock"] = ["AttributeList", "ObjectList"],
        ["FunctionBlock/ObjectList"] = ["IOVarDeclaration", "TypeAlarms"],
        ["FunctionChartsFolder"] = ["ObjectList"],
        ["FunctionChartsFolder/ObjectList"] = ["Resource", "UsedAlarmClasses"],
        ["IOVarDeclaration"] = ["ObjectList"],
        ["IOVarDeclaration/ObjectList"] = ["IOVariable"],
        ["IOVariable"] = ["AttributeList", "ObjectList"],
        ["IOVariable/ObjectList"] = ["IOVariable", "InputAssignment", "OutputAssignment"],
        ["InputAssignment"] = ["AttributeList"],
        ["NestedPrograms"] = ["ObjectList"],
        ["NestedPrograms/ObjectList"] = ["Program"],
        ["OutputAssignment"] = ["AttributeList"],
        ["Partitions"] = ["ObjectList"],
        ["Partitions/ObjectList"] = ["CfcPartition"],
        ["Program"] = ["AttributeList", "ObjectList"],
        ["Program/ObjectList"] = ["IOVarDeclaration", "NestedPrograms", "Partitions", "Sequence", "TextBlocks", "VarDeclaration"],
        ["ProgramInclusion"] = ["LinkList"],
        ["ProgramInclusion/LinkList"] = ["AssociatedTask", "InsertPosition"],
        ["Resource"] = ["ObjectList"],
        ["Resource/ObjectList"] = ["Blocktypes", "Charts", "RunSequence", "Tasks"],
        ["RunSequence"] = ["ObjectList"],
        ["RunSequence/ObjectList"] = ["Statement"],
        ["Sequence"] = ["ObjectList"],
        ["Sequence/ObjectList"] = ["FbInvocation", "FcInvocation", "ProgramInclusion"],
        ["Statement"] = ["LinkList"],
        ["Statement/LinkList"] = ["AssociatedTask", "InsertPosition"],
        ["Tasks"] = ["ObjectList"],
        ["Tasks/ObjectList"] = ["Task"],
        ["TextBlock"] = ["AttributeList"],
        ["TextBlocks"] = ["ObjectList"],
        ["TextBlocks/ObjectList"] = ["TextBlock"],
        ["TypeAlarms"] = ["ObjectList"],
        ["TypeAlarms/ObjectList"] = ["Alarm"],
        ["UsedAlarmClasses"] = ["ObjectList"],
        ["UsedAlarmClasses/ObjectList"] = ["AlarmClass"],
        ["VarDeclaration"] = ["ObjectList"],
        ["VarDeclaration/ObjectList"] = ["VariableRoot"],
        ["VariableMember"] = ["AttributeList", "ObjectList"],
        ["VariableMember/ObjectList"] = ["InputAssignment", "OutputAssignment", "VariableMember"],
        ["VariableRoot"] = ["AttributeList", "LinkList", "ObjectList"],
        ["VariableRoot/LinkList"] = ["TypeObject"],
        ["VariableRoot/ObjectList"] = ["Alarms", "VariableMember"],
    };

    /// <summary>Which entries the <c>AttributeList</c> of an element may hold - every other entry (e.g. a misspelled one) is reported.</summary>
    internal static readonly Dictionary<string, string[]> AttributeListRules = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Alarm"] = ["Acknowledgement", "AcknowledgementGroup", "AlarmClass", "Attribute", "DisplayClass", "IsInfoReport", "Priority", "ReadOnlyForUser", "Report"],
        ["AlarmClass"] = ["Acknowledgement", "Priority"],
        ["FbInvocation"] = ["SuppressMainTask"],
        ["FcInvocation"] = ["SuppressMainTask"],
        ["Function"] = ["Family", "InstructionCategory", "InstructionName", "Version"],
        ["FunctionBlock"] = ["Family", "Version"],
        ["IOVariable"] = ["Assignable", "Attribute", "DataType", "ForTest", "Invisible", "Parameterizable", "SectionType", "Value"],
        ["InputAssignment"] = ["ConnectionType", "Negation", "Source"],
        ["OutputAssignment"] = ["ConnectionType", "Sink"],
        ["Program"] = [
            "Attribute", "Author", "Columns", "FolderPath", "LocationX", "LocationY", "MarginLines",
            "MarginMode", "MarginSize", "Optimizable", "PageSize", "Partition", "Phase", "Reduction",
            "Rows", "SizeHeight", "SizeWidth", "Version",
        ],
        ["TextBlock"] = [
            "Alignment", "Attribute", "AutoWrap", "BackColor", "Background", "Font", "FontSize",
            "LineColor", "LineWidth", "LocationX", "LocationY", "Partition", "SizeHeight", "SizeWidth",
            "TextColor", "WallpaperGamma",
        ],
        ["VariableMember"] = ["Attribute", "ForTest", "ForceValue", "ForcingEnabled", "Invisible", "Unit", "Value"],
        ["VariableRoot"] = ["Attribute", "Cardinality", "LocationX", "LocationY", "Partition", "SizeHeight", "SizeWidth"],
    };

    /// <summary>Which XML attributes each known CFC element may carry - every other attribute is reported.</summary>
    internal static readonly Dictionary<string, string[]> ElementAttributeRules = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Alarm"] = ["ID", "Name"],
        ["AlarmClass"] = ["ID", "Name", "TargetID"],
        ["Alarms"] = ["ID", "Type"],
        ["AssociatedTask"] = ["TargetID"],
        ["AssociatedTasks"] = ["TargetID"],
        ["Blocktypes"] = ["ID", "Type"],
        ["CfcPartition"] = ["ID", "Name"],
        ["Charts"] = ["ID", "Type"],
        ["Document"] = [],
        ["DocumentInfo"] = ["Created", "FormatVersion", "Tool", "UserName"],
        ["FbInvocation"] = ["ID", "Name"],
        ["FcInvocation"] = ["ID", "Name"],
        ["Function"] = ["ID", "Name"],
        ["FunctionBlock"] = ["ID", "Name"],
        ["FunctionChartsFolder"] = ["ExportScope", "ID", "Name", "SelectedObjects"],
        ["IOVarDeclaration"] = ["ID", "Type"],
        ["IOVariable"] = ["ID", "Name", "Type"],
        ["InputAssignment"] = ["ID"],
        ["InsertPosition"] = ["TargetID"],
        ["LinkList"] = [],
        ["MainTask"] = ["TargetID"],
        ["NestedPrograms"] = ["ID", "Type"],
        ["ObjectList"] = [],
        ["OutputAssignment"] = ["ID"],
        ["Partitions"] = ["ID", "Type"],
        ["Program"] = ["ID", "Name", "Type"],
        ["ProgramInclusion"] = ["ID", "Name"],
        ["Resource"] = ["ID"],
        ["RunSequence"] = ["ID", "Type"],
        ["Sequence"] = ["ID", "Type"],
        ["Statement"] = ["ID", "Name", "Type"],
        ["Task"] = ["ID", "Name"],
        ["Tasks"] = ["ID", "Type"],
        ["TextBlock"] = ["ID"],
        ["TextBlocks"] = ["ID", "Type"],
        ["TypeAlarms"] = ["ID", "Type"],
        ["TypeObject"] = ["TargetID"],
        ["UsedAlarmClasses"] = ["ID", "Type"],
        ["VarDeclaration"] = ["ID"],
        ["VariableMember"] = ["ID", "Name"],
        ["VariableRoot"] = ["ID", "Name"],
    };

    /// <summary>Checks an exported CFC document and adds every finding to the messages of the chart file.</summary>
    internal static void Validate(ChartFile chartFile)
    {
        // Without a parsed document or a root element there is nothing to check, so no finding is
        // added at all.
        XElement? root = chartFile.Document?.Root;
        if (root == null) return;

        /* structural findings: equal messages are merged and counted, the first node is kept. */
        Dictionary<string, (XObject, int)> issues = new Dictionary<string, (XObject, int)>(StringComparer.Ordinal);
        // The dictionary key is the message text, so the first node that triggers a message is the
        // one reported, and later hits only raise the count used in the "(n times)" suffix.
        void AddIssue(string message, XObject node) { issues[message] = issues.TryGetValue(message, out (XObject, int) c) ? (c.Item1, c.Item2 + 1) : (node, 1); }
        // The root gets no parent key, so its own name is never checked against a nesting rule;
        // only the namespace and its attributes are checked.
        ValidateElement(root, null, AddIssue);

        /* every ID must be unique and every reference (TargetID attribute) must point to an existing ID - a dangling reference is the classic origin of "the command failed because of wrong parameters". */
        Dictionary<string, XElement> ids = new Dictionary<string, XElement>(StringComparer.Ordinal);
        // The whole tree is collected first, so a TargetID can point to an element that comes
        // later in the file; elements in a foreign namespace or a misplaced subtree still count
        // here.
        foreach (XElement element in root.DescendantsAndSelf())
        {
            // Only the first element with a given ID is kept, and each further duplicate is
            // reported as an error against the element that repeats it.
            string? id = (string?)element.Attribute("ID");
            if (id == null) continue;
            if (ids.ContainsKey(id)) chartFile.AddError($"The ID \"{id}\" is used twice in the file - every ID must be unique (references point to it).", element);
            else ids[id] = element;
        }
        foreach (XElement element in root.Descendants())
        {
            // A missing TargetID and one of only spaces both become empty and are skipped, so only
            // non-blank references are resolved.
            string targetId = ((string?)element.Attribute("TargetID") ?? "").Trim();
            // One leading '#' or several are removed before the lookup, so both "#12" and "12"
            // resolve to the ID "12".
            if (targetId.Length == 0 || ids.ContainsKey(targetId.TrimStart('#'))) continue;
            /* an InsertPosition that points to nothing is only a warning: the export points it to the first entry of the run order. */
            if (element.Name.LocalName == "InsertPosition")
                chartFile.AddWarning($"InsertPosition TargetID=\"{targetId}\" points to no ID of the file - the export points it to the first entry of the run order.", element);
            else chartFile.AddError($"<{element.Name.LocalName} TargetID=\"{targetId}\"> points to no ID of the file (a reference is TargetID=\"#<ID>\").", element);
        }

        // Structural findings are written only after all ID errors, and always as warnings, with
        // the count added only when the same message occurred more than once.
        foreach (KeyValuePair<string, (XObject, int)> issue in issues) chartFile.AddWarning($"{issue.Key}{(issue.Value.Item2 > 1 ? $" ({issue.Value.Item2} times)" : "")}", issue.Value.Item1);
    }

    /// <summary>Walks one element: namespace, allowed parent/child pair, attributes, then recursion.</summary>
    private static void ValidateElement(XElement element, string? parentKey, Action<string, XObject> report)
    {
        string name = element.Name.LocalName;
        // The namespace is compared exactly, so an element without a namespace fails here as well.
        if (element.Name.Namespace != ChartXmlWriter.Namespace)
        {
            report($"<{element.Name.LocalName}> is not in the SimaticML namespace ({ChartXmlWriter.Namespace.NamespaceName}) - TIA Portal ignores it.", element);
            // Returning here also leaves out the nesting and attribute checks for this element.
            return; // the whole subtree lives in a foreign namespace - no child rules apply
        }

        /* element nesting: below parentKey only these children are allowed; a misplaced element is not walked further. */
        if (parentKey != null && ChildElementRules.TryGetValue(parentKey, out string[]? allowedChildren) && Array.IndexOf(allowedChildren, name) < 0)
        {
            // A parent key without a rule allows any child, so only the pairs listed in
            // ChildElementRules are enforced.
            report($"<{name}> below <{parentKey}> is not in the CFC exchange format of TIA Portal ({string.Join(", ", allowedChildren)}) - check the spelling and the place.", element);
            return;
        }

        /* attributes of <b>known</b> CFC elements: only the allowed ones; elements without a rule are not checked. */
        if (ElementAttributeRules.TryGetValue(name, out string[]? allowedAttributes))
            foreach (XAttribute attribute in element.Attributes().Where(static (XAttribute a) => !a.IsNamespaceDeclaration))
                if (Array.IndexOf(allowedAttributes, attribute.Name.LocalName) < 0)
                    report($"The attribute {attribute.Name.LocalName}=\"...\" of <{name}> is not in the CFC exchange format ({(allowedAttributes.Length != 0 ? string.Join(", ", allowedAttributes) : "none")}).", attribute);

        // The attributes of the AttributeList element itself were checked above, but only if
        // ElementAttributeRules has an entry for it.
        if (name == "AttributeList")
        {
            /* an AttributeList holds the entries of the element it belongs to; its children are not walked further. */
            string owner = parentKey ?? "";
            // When the owner has no entry in AttributeListRules, its entries are not checked at
            // all; an entry in a foreign namespace is reported even if its local name is allowed.
            if (AttributeListRules.TryGetValue(owner, out string[]? allowedEntries))
                foreach (XElement entry in element.Elements())
                    if (entry.Name.Namespace != ChartXmlWriter.Namespace || Array.IndexOf(allowedEntries, entry.Name.LocalName) < 0)
                        report($"<{entry.Name.LocalName}> in the AttributeList of <{owner}> is not in the CFC exchange format ({string.Join(", ", allowedEntries)}) - TIA Portal ignores it.", entry);
            // Entries are leaf values, so they are never walked as elements, even when they have
            // children.
            return;
        }

        /* children: ObjectList/LinkList get their parent element; everything else recurses with its own name. */
        string? childKey = name == "ObjectList" || name == "LinkList" ? (parentKey ?? "").Split('/')[0] + "/" + name : name;
        // Example: an ObjectList below the key "Program" passes down "Program/ObjectList"; a
        // LinkList nested in an ObjectList keyed "Program/ObjectList" would get
        // "Program/LinkList".
        foreach (XElement child in element.Elements()) ValidateElement(child, childKey, report);
    }
}
