/*
 * Sends network export and import, hardware document transfers and the WinCC tag export to their
 * services, together with the open project. Each call builds a new service and returns that
 * service's task unchanged.
 */
using System.Threading.Tasks;
using App.MultiLingual;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> ExportNetworkAsync(string filePath)
        {
            return new NetworkTransferService().ExportNetworkAsync(Project, filePath);
        }

        public Task<object> ImportNetworkAsync(string filePath, bool dryRun)
        {
            return new NetworkTransferService().ImportNetworkAsync(Project, filePath, dryRun);
        }

        public Task<object> ExportHwdDocumentsAsync(string saveDirectory, string documentName)
        {
            // The document service receives a function that returns Project rather than the
            // project itself. It therefore reads the Project property each time it calls that
            // function.
            return new HwdDocumentService(() => Project).StartExport(saveDirectory, documentName);
        }

        public Task<object> ImportHwdDocumentsAsync(string documentPath)
        {
            return new HwdDocumentService(() => Project).StartImport(documentPath);
        }

        public Task<object> ExportWinccTagsAsync(string deviceName, string exportFilePath)
        {
            return new WinCcTagExporter(this).ExportAsync(Project, deviceName, exportFilePath);
        }
    }
}
