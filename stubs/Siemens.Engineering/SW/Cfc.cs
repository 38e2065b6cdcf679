// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.IO.Compression;
using System.Xml.Linq;

namespace Siemens.Engineering.SW;

/// <summary>
/// The CFC charts of a PLC (a service of its PlcSoftware), kept as one chart document of the exchange
/// format: exported and imported as charts.xml.zip holding Data.xml.
/// </summary>
public class CfcChartProvider : EngineeringObject
{
    static readonly XNamespace Cfc = "urn:simaticml:cfc";
    static readonly string[] SharedFolders = ["UsedAlarmClasses", "Blocktypes", "Tasks"];
    static readonly string[] ChartFolders = ["Charts", "RunSequence"];

    readonly XDocument charts = new(new XElement(Cfc + "Document", new XElement(Cfc + "FunctionChartsFolder", new XElement(Cfc + "ObjectList",
        Folder("UsedAlarmClasses"), new XElement(Cfc + "Resource", new XElement(Cfc + "ObjectList", Folder("Blocktypes"), Folder("Tasks"), Folder("Charts"), Folder("RunSequence")))))));
    int imports;

    static XElement Folder(string name) => new(Cfc + name, new XAttribute("Type", "IntermediateFolder"), new XElement(Cfc + "ObjectList"));

    static IEnumerable<XElement> Items(XDocument document, string folder) =>
        document.Root?.Descendants(Cfc + folder).FirstOrDefault()?.Element(Cfc + "ObjectList")?.Elements() ?? [];

    static string? Name(XElement element) => (string?)element.Attribute("Name");

    /// <summary>Writes all charts, or those of the given names (the others are left out), with the shared objects.</summary>
    public void ExportCharts(FileInfo zipFile, IEnumerable<string>? names)
    {
        var document = new XDocument(charts);
        if (names != null)
            foreach (var folder in ChartFolders)
                Items(document, folder).Where(e => !names.Contains(Name(e))).ToList().ForEach(e => e.Remove());
        if (zipFile.Exists) zipFile.Delete();
        using var zip = ZipFile.Open(zipFile.FullName, ZipArchiveMode.Create);
        using var stream = zip.CreateEntry("Data.xml").Open();
        document.Save(stream);
    }

    /// <summary>
    /// Takes the charts of an exported document: a chart of a name the PLC has replaces it (only with
    /// <paramref name="overwrite"/>), and the alarm classes, block types and tasks of a name the PLC has are the PLC's.
    /// </summary>
    public void ImportCharts(FileInfo zipFile, bool overwrite)
    {
        XDocument incoming;
        using (var zip = ZipFile.OpenRead(zipFile.FullName))
        using (var stream = (zip.GetEntry("Data.xml") ?? throw new EngineeringException($"'{zipFile.Name}' holds no Data.xml")).Open())
            incoming = XDocument.Load(stream);
        // A reference that names no ID of the document makes TIA Portal refuse it.
        var known = incoming.Descendants().Attributes("ID").Select(a => a.Value).ToHashSet();
        if (incoming.Descendants().Attributes("TargetID").Any(a => !known.Contains(a.Value.TrimStart('#'))))
            throw new EngineeringException("The command failed because of wrong parameters");
        var existing = Items(incoming, "Charts").Select(Name).FirstOrDefault(n => Items(charts, "Charts").Any(c => Name(c) == n));
        if (existing != null && !overwrite) throw new EngineeringException($"The CFC chart '{existing}' exists already");
        // The IDs of every import are kept apart from those of the charts the PLC has.
        string prefix = "i" + ++imports + "_";
        foreach (var attribute in incoming.Descendants().Attributes().Where(a => a.Name == "ID" || a.Name == "TargetID"))
            attribute.Value = (attribute.Name == "TargetID" ? "#" : "") + prefix + attribute.Value.TrimStart('#');
        var ids = new Dictionary<string, string>();
        foreach (var folder in SharedFolders)
            foreach (var item in Items(incoming, folder))
            {
                var have = Items(charts, folder).FirstOrDefault(e => e.Name == item.Name && Name(e) == Name(item));
                if (have != null) ids[(string)item.Attribute("ID")!] = (string)have.Attribute("ID")!;
                else charts.Root!.Descendants(Cfc + folder).First().Element(Cfc + "ObjectList")!.Add(item);
            }
        foreach (var folder in ChartFolders)
            foreach (var item in Items(incoming, folder))
            {
                var have = Items(charts, folder).FirstOrDefault(e => Name(e) == Name(item));
                if (have != null) have.ReplaceWith(item);
                else charts.Root!.Descendants(Cfc + folder).First().Element(Cfc + "ObjectList")!.Add(item);
            }
        foreach (var target in charts.Descendants().Attributes("TargetID"))
            if (ids.TryGetValue(target.Value.TrimStart('#'), out var id)) target.Value = "#" + id;
    }
}
