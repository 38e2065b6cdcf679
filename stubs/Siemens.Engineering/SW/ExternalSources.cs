// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Text.RegularExpressions;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.ExternalSources;

public interface IGenerateSource : IEngineeringObject;

public enum GenerateOptions { None }
public enum GenerateBlockOption { None }

public class PlcExternalSourceGroup : EngineeringObject
{
    public PlcExternalSourceComposition ExternalSources => field ??= new(this);

    /// <summary>Writes the source text of each type, one after the other, into <paramref name="path"/>.</summary>
    public void GenerateSource(IEnumerable<IGenerateSource> sources, FileInfo path, GenerateOptions options) =>
        File.WriteAllText(path.FullName, string.Concat(sources.OfType<PlcType>().Select(t => t.Source ?? $"TYPE \"{t.Name}\"\nEND_TYPE\n")));
}

public class PlcExternalSourceSystemGroup : PlcExternalSourceGroup;

public class PlcExternalSourceComposition(EngineeringObject owner) : Composition<PlcExternalSource>(owner)
{
    public PlcExternalSource CreateFromFile(string name, string path)
    {
        var source = Create(name);
        source.Text = File.ReadAllText(path);
        return source;
    }
}

/// <summary>An SCL source; generating it creates a PLC data type for each TYPE "…" … END_TYPE it holds.</summary>
public class PlcExternalSource : EngineeringObject
{
    static readonly Regex TypeBlock = new("^[ \t]*TYPE[ \t]+\"([^\"]+)\".*?^[ \t]*END_TYPE\\b[^\r\n]*", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnoreCase);

    public string Name { get; set; } = "";
    internal string Text { get; set; } = "";

    /// <summary>Into the type group of the PLC (or unit) that holds this source.</summary>
    public IList<IEngineeringObject> GenerateBlocksFromSource(GenerateBlockOption option) => GenerateBlocksFromSource(TypeRoot, option);

    /// <summary>A type of the same name elsewhere in the PLC's type tree is replaced.</summary>
    public IList<IEngineeringObject> GenerateBlocksFromSource(PlcTypeGroup group, GenerateBlockOption option)
    {
        var matches = TypeBlock.Matches(Text);
        if (matches.Count == 0) throw new EngineeringException($"The source '{Name}' holds no TYPE \"…\" … END_TYPE");
        var created = new List<IEngineeringObject>();
        foreach (Match match in matches)
        {
            foreach (var old in TypeRoot.Descendants().OfType<PlcType>().Where(t => t.Name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).ToList()) old.Delete();
            var type = group.Types.Create(match.Groups[1].Value);
            type.Source = match.Value;
            created.Add(type);
        }
        return created;
    }

    /// <summary>The type group of the nearest owner that has one: the PLC software (or a unit).</summary>
    PlcTypeGroup TypeRoot
    {
        get
        {
            for (var node = (EngineeringObject)Parent!; ; node = (EngineeringObject)node.Parent!)
                if (node.GetType().GetProperty("TypeGroup")?.GetValue(node) is PlcTypeGroup group) return group;
        }
    }
}
