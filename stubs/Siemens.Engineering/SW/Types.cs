// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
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
}
