// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Xml.Linq;
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.UI.Base;
using Siemens.Engineering.HmiUnified.UI.Dynamization;
using Siemens.Engineering.HmiUnified.UI.Enum;
using Siemens.Engineering.HmiUnified.UI.Parts;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace Siemens.Engineering.HmiUnified.UI.Screens
{
    /// <summary>
    /// This stub screen has only a name, a size and its items, unlike the Openness HmiScreen, which
    /// has further properties such as its background color.
    /// </summary>
    public class HmiScreen : EngineeringObject
    {
        public string Name { get; set; } = "";
        public uint Width { get; set; }
        public uint Height { get; set; }
        public HmiScreenItemComposition ScreenItems => field ??= new(this);
    }
}

namespace Siemens.Engineering.HmiUnified.UI.ScreenGroup
{
    public class HmiScreenGroup : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<HmiScreen> Screens => field ??= new(this);
        public HmiScreenGroupComposition Groups => field ??= new(this);
    }

    public class HmiScreenGroupComposition(EngineeringObject owner) : Composition<HmiScreenGroup>(owner);
}

namespace Siemens.Engineering.HmiUnified.UI.Base
{
    public abstract class HmiScreenItemBase : EngineeringObject
    {
        public string Name { get; set; } = "";
        public int Left { get; set; }
        public int Top { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
    }

    public class HmiScreenItemComposition(EngineeringObject owner) : Composition<HmiScreenItemBase>(owner)
    {
        public T Create<T>(string name) where T : HmiScreenItemBase => (T)Create(typeof(T), [new("Name", name)]);

        /// <summary>
        /// A dynamic widget: its type must be the name of a widget file (&lt;hmi:self name="..."&gt;) in the
        /// project's UserFiles/SVGControls folder; its interface holds one property per parameter of that file.
        /// </summary>
        public T Create<T>(string name, string containedType) where T : HmiCustomWidgetContainer
        {
            IEngineeringObject project = owner;
            while (project is not Project) project = project.Parent!;
            var folder = Path.Combine(((Project)project).Path!.DirectoryName!, "UserFiles", "SVGControls");
            var self = (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.svg") : [])
                .Select(file => XDocument.Load(file).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "self"))
                .FirstOrDefault(e => (string?)e?.Attribute("name") == containedType)
                ?? throw new EngineeringException("No key exists for given contained type '" + containedType + "'");
            var widget = Create<T>(name);
            widget.ContainedType = containedType;
            foreach (var parameter in self.Elements().Where(e => e.Name.LocalName == "paramDef"))
                widget.Interface.Add(new HmiCustomControlInterface { PropertyName = (string)parameter.Attribute("name")! });
            return widget;
        }
    }

    public class HmiCustomWidgetContainer : HmiScreenItemBase
    {
        public string ContainedType { get; internal set; } = "";
        public Composition<HmiCustomControlInterface> Interface => field ??= new(this);

        /// <summary>An error for each tag dynamization whose tag is not one of the software's.</summary>
        public IList<HmiValidationResult> Validate() =>
            Interface.SelectMany(property => property.Dynamizations.OfType<TagDynamization>()
                .Where(d => HmiSoftware.Of(this)?.Tags.Find(d.Tag) == null)
                .Select(d => new HmiValidationResult(property.PropertyName, ["The tag '" + d.Tag + "' does not exist"], []))).ToList();
    }

    public class HmiScreenWindow : HmiScreenItemBase
    {
        public string Screen { get; set; } = "";
        public HmiScreenWindowAdaption Adaption { get; set; }
        public HmiScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public HmiScrollBarVisibility VerticalScrollBarVisibility { get; set; }

        /// <summary>An error when the window shows a screen the software does not have.</summary>
        public IList<HmiValidationResult> Validate() =>
            HmiSoftware.Of(this)?.Descendants().OfType<HmiScreen>().Any(s => s.Name == Screen) == true
                ? [] : [new(nameof(Screen), ["The screen '" + Screen + "' does not exist"], [])];
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Parts
{
    public class HmiCustomControlInterface : EngineeringObject
    {
        public string PropertyName { get; internal set; } = "";
        public DynamizationComposition Dynamizations => field ??= new(this);
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Dynamization
{
    public abstract class DynamizationBase : EngineeringObject
    {
        public string PropertyName { get; internal set; } = "";
    }

    public class TagDynamization : DynamizationBase
    {
        public string Tag { get; set; } = "";
        public bool ReadOnly { get; set; }
    }

    /// <summary>The dynamizations of a property, found and created by property name.</summary>
    public class DynamizationComposition(EngineeringObject owner) : Composition<DynamizationBase>(owner)
    {
        public new DynamizationBase? Find(string propertyName) => this.FirstOrDefault(d => d.PropertyName == propertyName);
        public T Create<T>(string propertyName) where T : DynamizationBase => (T)Create(typeof(T), [new("PropertyName", propertyName)]);
    }
}

namespace Siemens.Engineering.HmiUnified.UI.Enum
{
    public enum HmiScreenWindowAdaption { None }
    public enum HmiScrollBarVisibility { Auto }
}
