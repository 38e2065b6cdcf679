// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
namespace Siemens.Engineering.Hmi
{
    /// <summary>Classic WinCC software (Comfort / Advanced / Professional): in the project file below a device item.</summary>
    public class HmiTarget : EngineeringObject
    {
        public Screen.ScreenFolder ScreenFolder => field ??= Own(new Screen.ScreenFolder());
        public Screen.ScreenTemplateFolder ScreenTemplateFolder => field ??= Own(new Screen.ScreenTemplateFolder());
        public Screen.ScreenPopupFolder ScreenPopupFolder => field ??= Own(new Screen.ScreenPopupFolder());
        public Screen.ScreenSlideinFolder ScreenSlideinFolder => field ??= Own(new Screen.ScreenSlideinFolder());
        public Screen.ScreenGlobalElements ScreenGlobalElements => field ??= Own(new Screen.ScreenGlobalElements());
        public Screen.ScreenOverview ScreenOverview => field ??= Own(new Screen.ScreenOverview());
        public Tag.TagFolder TagFolder => field ??= Own(new Tag.TagFolder());
        public RuntimeScripting.VBScriptFolder VBScriptFolder => field ??= Own(new RuntimeScripting.VBScriptFolder());
        public Composition<Communication.Connection> Connections => field ??= new(this);
        public Composition<Cycle.Cycle> Cycles => field ??= new(this);
        public Composition<TextGraphicList.TextList> TextLists => field ??= new(this);
        public Composition<TextGraphicList.GraphicList> GraphicLists => field ??= new(this);
    }
}

namespace Siemens.Engineering.Hmi.Screen
{
    /// <summary>The system folder of the screens; its user folders derive from it.</summary>
    public class ScreenFolder : EngineeringObject
    {
        public Composition<Screen> Screens => field ??= new(this);
        public Composition<ScreenUserFolder> Folders => field ??= new(this);
    }

    public class ScreenUserFolder : ScreenFolder
    {
        public string Name { get; set; } = "";
    }

    public class Screen : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    public class ScreenTemplateFolder : EngineeringObject
    {
        public Composition<ScreenTemplate> ScreenTemplates => field ??= new(this);
        public Composition<ScreenTemplateUserFolder> Folders => field ??= new(this);
    }

    public class ScreenTemplateUserFolder : ScreenTemplateFolder
    {
        public string Name { get; set; } = "";
    }

    public class ScreenTemplate : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    public class ScreenPopupFolder : EngineeringObject
    {
        public Composition<ScreenPopup> ScreenPopups => field ??= new(this);
        public Composition<ScreenPopupUserFolder> Folders => field ??= new(this);
    }

    public class ScreenPopupUserFolder : ScreenPopupFolder
    {
        public string Name { get; set; } = "";
    }

    public class ScreenPopup : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    public enum SlideinType { Top, Bottom, Left, Right }

    /// <summary>Slide-ins have no user folders and are found by their type.</summary>
    public class ScreenSlideinFolder : EngineeringObject
    {
        public ScreenSlideinComposition ScreenSlideins => field ??= new(this);
    }

    public class ScreenSlideinComposition(EngineeringObject owner) : Composition<ScreenSlidein>(owner)
    {
        public ScreenSlidein? Find(SlideinType type) => this.FirstOrDefault(s => s.SlideinType == type);
    }

    /// <summary>Named by its type, one per type.</summary>
    public class ScreenSlidein : EngineeringObject
    {
        public SlideinType SlideinType { get; set; }
        public string Name => SlideinType.ToString();
    }

    public class ScreenGlobalElements : EngineeringObject { }

    public class ScreenOverview : EngineeringObject { }
}

namespace Siemens.Engineering.Hmi.Tag
{
    public class TagFolder : EngineeringObject
    {
        public Composition<TagTable> TagTables => field ??= new(this);
        public Composition<TagUserFolder> Folders => field ??= new(this);
    }

    public class TagUserFolder : TagFolder
    {
        public string Name { get; set; } = "";
    }

    public class TagTable : EngineeringObject
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.Hmi.RuntimeScripting
{
    public class VBScriptFolder : EngineeringObject
    {
        public Composition<VBScript> VBScripts => field ??= new(this);
        public Composition<VBScriptUserFolder> Folders => field ??= new(this);
    }

    public class VBScriptUserFolder : VBScriptFolder
    {
        public string Name { get; set; } = "";
    }

    public class VBScript : EngineeringObject
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.Hmi.Communication
{
    public class Connection : EngineeringObject
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.Hmi.Cycle
{
    public class Cycle : EngineeringObject
    {
        public string Name { get; set; } = "";
    }
}

namespace Siemens.Engineering.Hmi.TextGraphicList
{
    public class TextList : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    public class GraphicList : EngineeringObject
    {
        public string Name { get; set; } = "";
    }
}
