// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.Units;

/// <summary>A service of PlcSoftware; in the project file &lt;PlcUnitProvider&gt;&lt;UnitGroup&gt;&lt;PlcUnit Name="Line1"/&gt;&lt;/UnitGroup&gt;&lt;/PlcUnitProvider&gt;.</summary>
public class PlcUnitProvider : EngineeringObject
{
    public PlcUnitGroup UnitGroup => field ??= Own(new PlcUnitGroup());
}

public class PlcUnitGroup : EngineeringObject
{
    public Composition<PlcUnit> Units => field ??= new(this);
    public Composition<SafetyUnit> SafetyUnits => field ??= new(this);
}

/// <summary>A software unit: its own block, type, tag table and external source groups.</summary>
public abstract class SoftwareUnit : EngineeringObject
{
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Comment { get; set; } = "";
    public string NamespacePreset { get; set; } = "";
    public PlcBlockGroup BlockGroup => field ??= Own(new PlcBlockGroup());
    public PlcTypeGroup TypeGroup => field ??= Own(new PlcTypeGroup());
    public PlcTagTableGroup TagTableGroup => field ??= Own(new PlcTagTableGroup());
    public PlcExternalSourceSystemGroup ExternalSourceGroup => field ??= Own(new PlcExternalSourceSystemGroup());
}

public class PlcUnit : SoftwareUnit;
public class SafetyUnit : SoftwareUnit;
