// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
namespace Siemens.Engineering.Compiler;

public interface ICompilable
{
    CompilerResult Compile();
}

public enum CompilerResultState { Success, Warning, Error }

public class CompilerResult : EngineeringObject
{
    public CompilerResultState State { get; internal set; }
    public CompilerResultMessageComposition Messages => field ??= new(this);
}

public class CompilerResultMessage : EngineeringObject
{
    public string Description { get; internal set; } = "";
    public CompilerResultMessageComposition Messages => field ??= new(this);
}

public class CompilerResultMessageComposition(EngineeringObject owner) : Composition<CompilerResultMessage>(owner);

/// <summary>The compile service of a block: compiling makes the block consistent.</summary>
public class BlockCompiler : EngineeringObject, ICompilable
{
    public CompilerResult Compile()
    {
        var block = (EngineeringObject)Parent!;
        block.SetMember("IsConsistent", true);
        var result = new CompilerResult { State = CompilerResultState.Success };
        result.Messages.Add(new CompilerResultMessage { Description = block.ObjectName + " was compiled." });
        return result;
    }
}
