/*
 * Handles WinCC Unified work for a device. Folder cleanup and folder creation go to
 * HmiFolderCleaner, and widget binding goes to WidgetBinder. An objects file is written back on a
 * worker thread by one ObjectImporter: the file's kind chooses the target object, and the items
 * are wrapped in a one-entry composition first. The result reports the importer's counters and its
 * issues as text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> DeleteOrphanedHmiObjectsAsync(string deviceName, string folder, bool previewOnly)
        {
            return new HmiFolderCleaner(this).DeleteHmiObjectsAsync(Project, deviceName, folder, previewOnly);
        }

        public Task<object> CreateHmiFoldersAsync(string deviceName, string[] folders, bool previewOnly)
        {
            return new HmiFolderCleaner(this).CreateFoldersAsync(Project, deviceName, folders, previewOnly);
        }

        public Task<object> BindSvgHmiWidgetAsync(string deviceName, string widgetFilePath, ImportSettings settings)
        {
            return new WidgetBinder(this).BindAsync(Project, deviceName, widgetFilePath, settings);
        }

        /// <summary>
        /// Writes an objects file (ObjectFiles) back into the device's WinCC Unified software: a tag
        /// table's tags into that table (found, or created in its groups), runtime settings onto the
        /// software's settings, any other kind into the software's composition of that name.
        /// </summary>
        public Task<object> ImportUnifiedHmiFileAsync(string deviceName, string filePath)
        {
            return Task.Run<object>(() =>
            {
                // A device that is not found and a device without Unified software give the same
                // error result, because software stays null in both cases.
                var device = FindDevice(deviceName);
                var software = device == null ? null : HmiLookup.FindHmiSoftware(device);
                if (software == null)
                    return new { success = false, error = "Device '" + deviceName + "' has no WinCC Unified HMI software" };
                var envelope = ObjectFiles.ReadObjectsFile(filePath);
                string kind = ObjectFiles.Kind(envelope);
                var items = ObjectFiles.GetItems(envelope);
                var importer = new ObjectImporter();
                // Runtime settings items are imported one at a time onto the settings object. A
                // tag table's items go under "Tags" into the table found or created at the file's
                // group path. Any other kind is wrapped under its own kind name and imported into
                // the software, with the device name as the path.
                if (kind == ObjectFiles.RuntimeSettingsKind)
                    items.ForEach(item => importer.Import(software.RuntimeSettings, item, kind, null));
                else if (kind == ObjectFiles.TagTableKind)
                    importer.Import(HmiLookup.FindOrCreateTagTable(software, ObjectFiles.GetGroupPath(envelope), ObjectFiles.Name(envelope)),
                        Composition("Tags", items), ObjectFiles.Name(envelope), null);
                else
                    importer.Import(software, Composition(kind, items), deviceName, null);
                // success is true only when the importer recorded no issues. Each issue becomes
                // text of the form "path (kind): message".
                return new
                {
                    success = importer.GetIssueCount() == 0,
                    kind,
                    objectsCreated = importer.GetObjectsCreated(),
                    attributesWritten = importer.GetAttributesWritten(),
                    attributesUnchanged = importer.GetAttributesUnchanged(),
                    issueCount = importer.GetIssueCount(),
                    issues = importer.GetIssues().Select(issue => issue.GetPath() + " (" + issue.GetKind() + "): " + issue.GetMessage()).ToList()
                };
            });
        }

        /// <summary>
        /// Wraps the items as {"comp": {name: items}}. For example, a tag table's items become
        /// {"comp": {"Tags": items}}, which is the shape the importer receives for a composition.
        /// </summary>
        private static Dictionary<string, object> Composition(string name, object items)
        {
            return new Dictionary<string, object> { ["comp"] = new Dictionary<string, object> { [name] = items } };
        }
    }
}
