// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Xml.Linq;

namespace Siemens.Engineering.SW.Tags;

public class PlcTagTableGroup : EngineeringObject
{
    public Composition<PlcTagTable> TagTables => field ??= new(this);
    public Composition<PlcTagTableUserGroup> Groups => field ??= new(this);
}

public class PlcTagTableUserGroup : PlcTagTableGroup
{
    public string Name { get; set; } = "";
}

public class PlcTagTable : EngineeringObject
{
    public string Name { get; set; } = "";
    public Composition<PlcTag> Tags => field ??= new(this);

    /// <summary>The tags, each with its attributes, in the table's ObjectList.</summary>
    protected internal override void WriteContent(XElement root)
    {
        root.Element("ObjectList")?.Remove();
        root.Add(new XElement("ObjectList", Tags.Select(tag => new XElement(tag.DocumentElement,
            new XElement("AttributeList", tag.GetAttributes(AttributeAccessOptions.ReadWrite).Select(a => new XElement(a.Key, a.Value)))))));
    }

    protected internal override void ReadContent(XElement root)
    {
        foreach (var attributes in root.Elements("ObjectList").Elements().Elements("AttributeList"))
        {
            var tag = Tags.Create((string)attributes.Element("Name")!);
            foreach (var attribute in attributes.Elements()) tag.SetAttribute(attribute.Name.LocalName, attribute.Value);
        }
    }
}

public class PlcTag : EngineeringObject
{
    public string Name { get; set; } = "";
    public string DataTypeName { get; set; } = "";
    public string LogicalAddress { get; set; } = "";
}
