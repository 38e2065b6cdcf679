// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
namespace Siemens.Engineering.SW.TechnologicalObjects;

public class TechnologicalInstanceDBGroup : EngineeringObject
{
    public Composition<TechnologicalInstanceDB> TechnologicalObjects => field ??= new(this);
    public Composition<TechnologicalInstanceDBUserGroup> Groups => field ??= new(this);
}

public class TechnologicalInstanceDBUserGroup : TechnologicalInstanceDBGroup
{
    public string Name { get; set; } = "";
}

/// <summary>A technology object, e.g. a PID_Compact (its InstanceOfName).</summary>
public class TechnologicalInstanceDB : EngineeringObject
{
    public string Name { get; set; } = "";
    public string InstanceOfName { get; set; } = "";
}
