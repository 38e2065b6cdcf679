// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.SW.Alarm;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.TechnologicalObjects;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW;

/// <summary>In the project file the groups are elements named after these properties, e.g. &lt;BlockGroup&gt;&lt;FB Name="Motor"/&gt;&lt;/BlockGroup&gt;.</summary>
public class PlcSoftware : EngineeringObject
{
    public PlcSoftware()
    {
        AddService(new CfcChartProvider());
        AddService(new SCADAExporter.ScadaExportProvider());
        AddService(new Units.PlcUnitProvider());
    }
    public string Name { get; set; } = "";
    public PlcBlockGroup BlockGroup => field ??= Own(new PlcBlockGroup());
    public PlcTypeGroup TypeGroup => field ??= Own(new PlcTypeGroup());
    public PlcTagTableGroup TagTableGroup => field ??= Own(new PlcTagTableGroup());
    public PlcExternalSourceSystemGroup ExternalSourceGroup => field ??= Own(new PlcExternalSourceSystemGroup());
    public TechnologicalInstanceDBGroup TechnologicalObjectGroup => field ??= Own(new TechnologicalInstanceDBGroup());
    public PlcAlarmTextlistGroup PlcAlarmTextlistGroup => field ??= Own(new PlcAlarmTextlistGroup());
}
