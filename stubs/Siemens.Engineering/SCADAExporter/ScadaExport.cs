// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Xml.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Tags;

namespace Siemens.Engineering.SCADAExporter;

/// <summary>The SCADA export of a PLC (a service of its PlcSoftware): Export writes the PLC's tags, with their tag tables, as XML.</summary>
public class ScadaExportProvider : EngineeringObject
{
    public void Export(FileInfo file)
    {
        var software = (PlcSoftware)Parent!;
        new XDocument(new XElement("ScadaExport", new XAttribute("Plc", software.Name),
            software.TagTableGroup.Descendants().OfType<PlcTagTable>().SelectMany(table => table.Tags.Select(tag => new XElement("Tag", new XAttribute("Name", tag.Name),
                new XAttribute("DataType", tag.DataTypeName), new XAttribute("Address", tag.LogicalAddress), new XAttribute("TagTable", table.Name)))))).Save(file.FullName);
    }
}
