// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW.Types;

public class PlcTypeGroup : EngineeringObject
{
    public Composition<PlcType> Types => field ??= new(this);
    public Composition<PlcTypeUserGroup> Groups => field ??= new(this);
}

public class PlcTypeUserGroup : PlcTypeGroup
{
    public string Name { get; set; } = "";
}

/// <summary>A PLC data type; one generated from an external source keeps its TYPE … END_TYPE text.</summary>
public class PlcType : EngineeringObject, IGenerateSource
{
    public string Name { get; set; } = "";
    internal string? Source { get; set; }

    static readonly Regex Member = new("^[ \t]*(\\w+)[ \t]*:[ \t]*([^;\r\n]+);", RegexOptions.Multiline);

    /// <summary>The members of its source (NAME : TYPE;) in the Interface of its AttributeList.</summary>
    protected internal override void WriteContent(XElement root)
    {
        var list = root.Element("AttributeList")!;
        list.Element("Interface")?.Remove();
        list.AddFirst(new XElement("Interface", new XElement("Sections", new XElement("Section", new XAttribute("Name", "None"),
            Member.Matches(Source ?? "").Select(m => new XElement("Member", new XAttribute("Name", m.Groups[1].Value), new XAttribute("Datatype", m.Groups[2].Value.Trim())))))));
    }

    protected internal override void ReadContent(XElement root) =>
        Source = $"TYPE \"{Name}\"\n   STRUCT\n{string.Concat(root.Descendants("Member").Select(m => $"      {m.Attribute("Name")!.Value} : {m.Attribute("Datatype")!.Value};\n"))}   END_STRUCT;\n\nEND_TYPE\n";
}
