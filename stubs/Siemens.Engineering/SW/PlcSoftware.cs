// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
namespace Siemens.Engineering.SW;

public class PlcSoftware : EngineeringObject
{
    public string Name { get; set; } = "";
}
