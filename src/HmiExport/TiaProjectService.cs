/*
 * Opens a project in a portal started without a user interface and serves as the device locator
 * for every service. It finds devices by name and the PLC software below a device. Project-wide
 * text, graphics and validation calls each hand Project to a new service and return that service's
 * task.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FunctionChartExport;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace HmiExport
{
    /// <summary>
    /// The facade the handlers call: holds the portal and its open project, and hands the
    /// project to one service per route, returning that service's own result.
    /// </summary>
    public partial class TiaProjectService : DeviceLocator
    {
        private readonly TiaPortal _portal;

        public TiaProjectService(string projectPath)
        {
            // The portal and the project opened in it are held for the life of this object, and
            // every route of the partial class works on that one project.
            _portal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            Project = _portal.Projects.Open(new FileInfo(projectPath));
        }

        public Project Project { get; }

        public Device FindDevice(string name)
        {
            // Names must match exactly, including case. The first device that Queries.AllDevices
            // yields is returned, or null when none matches.
            return Queries.AllDevices(Project).FirstOrDefault(device => device.Name == name);
        }

        public PlcSoftware GetPlcSoftware(Device device)
        {
            // Walks every top-level device item and all of its descendants, and returns the first
            // software that is a PlcSoftware. Items without a software container yield null and
            // are dropped by OfType. The result is null when no item holds a PLC.
            return device.DeviceItems.SelectMany(Items).Select(item => item.GetService<SoftwareContainer>()?.Software).OfType<PlcSoftware>().FirstOrDefault();
        }

        private static System.Collections.Generic.IEnumerable<DeviceItem> Items(DeviceItem item)
        {
            // Flattens depth first, each item before its children. For example, item A with
            // children B (which has child C) and D yields A, B, C, D.
            return item.DeviceItems.SelectMany(Items).Prepend(item);
        }

        public Task<object> GetProjectLanguagesAsync()
        {
            return new ProjectTextService().GetLanguageSettingsAsync(Project);
        }

        public Task<object> ExportProjectTextsAsync(string exportPath, string sourceLanguage, string[] targetLanguages, bool overwriteExisting)
        {
            return new ProjectTextService().ExportProjectTextsAsync(Project, exportPath, sourceLanguage, targetLanguages, overwriteExisting);
        }

        public Task<object> ImportProjectTextsAsync(string xlsxFilePath, bool updateSourceLanguage)
        {
            return new ProjectTextService().ImportProjectTextsAsync(Project, xlsxFilePath, updateSourceLanguage);
        }

        public Task<object> ExportProjectGraphicsAsync(string exportPath, object referencedBy, string[] names, bool overwriteExisting)
        {
            // referencedBy is passed on only when it is a string. Any other value, including null,
            // becomes null.
            return new ProjectGraphicsExporter().ExportAll(Project, exportPath, names, referencedBy as string, overwriteExisting);
        }

        public Task<object> ImportProjectGraphicsAsync(string path, bool overwriteExisting)
        {
            return new ProjectGraphicImporter().ImportAsync(Project, path, overwriteExisting);
        }

        public Task<object> ValidateProjectAsync()
        {
            return new ProjectValidator().ValidateProjectAsync(Project);
        }
    }
}
