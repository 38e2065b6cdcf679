/*
 * Handles HMI transfers for a device. The full export runs the static HmiExporter on a worker
 * thread, and the classic file import returns a new HmiImporter's own task.
 */
using System.Threading.Tasks;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> ExportAllHmiAsync(string deviceName, string exportPath)
        {
            return Task.Run<object>(() => HmiExporter.ExportAll(this, deviceName, exportPath));
        }

        public Task<object> ImportClassicHmiFileAsync(string deviceName, string filePath, bool overwriteExisting, bool addOnly, bool compareContent)
        {
            return new HmiImporter(this).ImportAsync(Project, deviceName, filePath, overwriteExisting, addOnly, compareContent);
        }
    }
}
