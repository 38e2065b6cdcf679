// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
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
}

public class PlcTag : EngineeringObject
{
    public string Name { get; set; } = "";
    public string DataTypeName { get; set; } = "";
    public string LogicalAddress { get; set; } = "";
}
