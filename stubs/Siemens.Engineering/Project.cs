// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Globalization;
using Siemens.Engineering.HW;
using Siemens.Engineering.Hmi;

namespace Siemens.Engineering;

public abstract class ProjectBase : EngineeringObject
{
    protected ProjectBase()
    {
        AddService(new ValidateAndRepairService());
        AddService(new GraphicsProvider());
        AddService(new HwdProvider());
    }

    public string Name { get; internal set; } = "";
    public FileInfo? Path { get; internal set; }
    public LanguageSettings LanguageSettings => field ??= Own(new LanguageSettings());
    public DeviceComposition Devices => field ??= new(this);
}

public partial class Project : ProjectBase
{
    public DeviceUserGroupComposition DeviceGroups => field ??= new(this);
    public DeviceSystemGroup? UngroupedDevicesGroup { get; internal set; }
    public Composition<TextCategory> TextCategories => field ??= new(this);

    /// <summary>Closes the project: it leaves the portal's projects; nothing is saved.</summary>
    public void Close() => Container?.Remove(this);
}

public class TextCategory : EngineeringObject
{
    public string Name { get; set; } = "";
}

public class Language : EngineeringObject
{
    public Language() { }
    public Language(string culture) => Culture = CultureInfo.GetCultureInfo(culture);
    public CultureInfo Culture { get; internal set; } = CultureInfo.InvariantCulture;
}

public class LanguageComposition(EngineeringObject owner) : Composition<Language>(owner)
{
    public Language? Find(CultureInfo culture) => this.FirstOrDefault(l => l.Culture.Equals(culture));
}

/// <summary>In the project file: &lt;Language Culture="de-DE"/&gt; children, and &lt;ActiveLanguages&gt; holding the active ones.</summary>
public class LanguageSettings : EngineeringObject
{
    public LanguageComposition Languages => field ??= new(this);
    public LanguageComposition ActiveLanguages => field ??= new(this);
    public Language? EditingLanguage { get; set; }
    public Language? ReferenceLanguage { get; set; }
}

public class MultilingualText : EngineeringObject
{
    public MultilingualTextItemComposition Items => field ??= new(this);
}

public class MultilingualTextItemComposition(EngineeringObject owner) : Composition<MultilingualTextItem>(owner)
{
    public MultilingualTextItem? Find(Language language) => this.FirstOrDefault(i => i.Language.Culture.Equals(language.Culture));
}

public class MultilingualTextItem : EngineeringObject
{
    public Language Language { get; internal set; } = new();
    public string Text { get; set; } = "";
}

public enum ValidateAndRepairMode { None }
public enum ProjectSaveMode { None }
public enum ValidationResultState { Errorless, Information, Error }

public sealed record ValidateAndRepairResult(ValidationResultState ValidationState, int ValidationIssueCount);

/// <summary>
/// Checks the project's objects: a name used twice in one composition is an issue that a repair
/// could fix (Information); an object without a name is one it cannot (Error).
/// </summary>
public class ValidateAndRepairService : EngineeringObject
{
    public ValidateAndRepairResult ValidateAndRepair(ValidateAndRepairMode mode, ProjectSaveMode saveMode)
    {
        var objects = ((EngineeringObject)Parent!).Descendants().Where(o => o != this).ToList();
        int duplicates = objects.SelectMany(o => o.Properties().Select(p => p.GetValue(o)).OfType<IEngineeringComposition>())
            .Sum(c => c.OfType<EngineeringObject>().Where(i => i.ObjectName != null).GroupBy(i => i.ObjectName).Sum(g => g.Count() - 1));
        int unnamed = objects.Count(o => o.GetType().GetProperty("Name")?.PropertyType == typeof(string) && string.IsNullOrWhiteSpace(o.ObjectName));
        var state = unnamed > 0 ? ValidationResultState.Error : duplicates > 0 ? ValidationResultState.Information : ValidationResultState.Errorless;
        return new ValidateAndRepairResult(state, duplicates + unnamed);
    }
}
