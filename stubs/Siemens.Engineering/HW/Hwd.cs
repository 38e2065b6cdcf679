// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Text.Json;

namespace Siemens.Engineering.HW;

public enum HwdDocumentResultState { Success, HasWarnings, Cancelled }
public enum HwdImportDocumentOptions { None }

public sealed record HwdDocumentResultMessage(string Message);
public sealed record HwdDocumentExportResult(HwdDocumentResultState State, IList<HwdDocumentResultMessage> Messages);
public sealed record HwdDocumentImportResult(HwdDocumentResultState State, IList<HwdDocumentResultMessage> Messages);

/// <summary>
/// Hardware documents: NAME.yml lists the project's devices ("Devices:", a "- Name:" entry per device
/// with the names and type identifiers of its items, a blank line after each, in Windows line ends), NAME.tia.lock.json
/// the document and its device names.
/// </summary>
public class HwdProvider : EngineeringObject
{
    Project Project => (Project)Parent!;

    public HwdDocumentExportResult ExportAsDocuments(DirectoryInfo directory, string name)
    {
        var devices = Project.Descendants().OfType<Device>().ToList();
        var lines = new List<string> { "Devices:" };
        foreach (var device in devices)
        {
            lines.AddRange(["- Name: " + device.Name, "  Items:"]);
            foreach (var item in device.DeviceItems) lines.AddRange(["  - Name: " + item.Name, "    TypeIdentifier: " + item.TypeIdentifier]);
            lines.Add("");
        }
        File.WriteAllText(Path.Combine(directory.FullName, name + ".yml"), string.Join("\r\n", lines) + "\r\n");
        File.WriteAllText(Path.Combine(directory.FullName, name + ".tia.lock.json"), JsonSerializer.Serialize(new { Document = name + ".yml", Devices = devices.Select(d => d.Name) }));
        return new(HwdDocumentResultState.Success, []);
    }

    /// <summary>Creates the devices the document lists; a device whose name the project has already is skipped with a warning.</summary>
    public HwdDocumentImportResult ImportFromDocuments(DirectoryInfo directory, string name, HwdImportDocumentOptions options)
    {
        var path = Path.Combine(directory.FullName, name + ".yml");
        if (!File.Exists(path)) return new(HwdDocumentResultState.Cancelled, [new($"The document {name}.yml was not found")]);
        var messages = new List<HwdDocumentResultMessage>();
        Device? device = null;
        foreach (var line in File.ReadAllLines(path))
        {
            if (line.StartsWith("- Name: "))
            {
                device = Project.Descendants().OfType<Device>().Any(d => d.Name == line[8..]) ? null : Project.Devices.Create(line[8..]);
                if (device == null) messages.Add(new($"Device '{line[8..]}' skipped: the project has a device of that name"));
            }
            else if (line.StartsWith("  - Name: ")) device?.DeviceItems.Add(new DeviceItem { Name = line[10..] });
            else if (line.StartsWith("    TypeIdentifier: ") && device != null) device.DeviceItems[^1].TypeIdentifier = line[20..] is { Length: > 0 } type ? type : null;
        }
        return new(messages.Count > 0 ? HwdDocumentResultState.HasWarnings : HwdDocumentResultState.Success, messages);
    }
}
