// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.Hmi.Globalization;

namespace Siemens.Engineering.Hmi
{
    /// <summary>A project service: the project graphics.</summary>
    public class GraphicsProvider : EngineeringObject
    {
        public MultiLingualGraphicComposition Graphics => field ??= new(this);
    }
}

namespace Siemens.Engineering.Hmi.Globalization
{
    /// <summary>Exported as "Hmi.Globalization.MultiLingualGraphic"; an imported one keeps its document and "NAME files" folder.</summary>
    public class MultiLingualGraphic : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    public class MultiLingualGraphicComposition(EngineeringObject owner) : Composition<MultiLingualGraphic>(owner);
}
