// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
namespace Siemens.Engineering.SW.Blocks;

public class PlcBlockGroup : EngineeringObject
{
    public Composition<PlcBlock> Blocks => field ??= new(this);
    public Composition<PlcBlockUserGroup> Groups => field ??= new(this);
}

public class PlcBlockUserGroup : PlcBlockGroup
{
    public string Name { get; set; } = "";
}

/// <summary>A block; its kind is its subclass, whose name gives the SimaticML root (e.g. "SW.Blocks.FB").</summary>
public abstract class PlcBlock : EngineeringObject
{
    public PlcBlock() => AddService(new Compiler.BlockCompiler());
    public string Name { get; set; } = "";
    public bool IsConsistent { get; internal set; } = true;
    public ProgrammingLanguage ProgrammingLanguage { get; internal set; }
}

public enum ProgrammingLanguage { LAD, FBD, STL, SCL, DB, CFC }

public class FB : PlcBlock;
public class FC : PlcBlock;
public class OB : PlcBlock;
public class GlobalDB : PlcBlock;
public class InstanceDB : PlcBlock;
