/*
 * Handles PLC-side transfers for a device: alarm text lists, technology objects, SimaticML files
 * or folders, and tag table workbooks. Each goes through a new service that is given this object
 * as its device locator.
 */
using System.IO;
using System.Threading.Tasks;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> ExportPlcAlarmTextListsAsync(string deviceName, string exportPath)
        {
            return new PlcAlarmTextListExporter(this).ExportTextListsAsync(Project, deviceName, exportPath);
        }

        public Task<object> ExportTechnologyObjectsAsync(string deviceName, string exportPath, bool overwriteExisting, bool deleteOrphanedFolders)
        {
            // Only the overwrite and orphan-deletion options are set. Format, tag table list and
            // thread count keep their property defaults, so ReadThreads stays 1.
            var options = new TiaExportOptions { OverwriteExisting = overwriteExisting, DeleteOrphanedFolders = deleteOrphanedFolders };
            return new TechnologyObjectExporter(this).ExportTechnologyObjectsAsync(Project, deviceName, exportPath, options);
        }

        /// <summary>A file or a folder; below a folder, subfolders name the user groups.</summary>
        public Task<object> ImportXmlToTiaAsync(string deviceName, string path, bool recursive, bool overwrite)
        {
            // Verbose keeps the info messages, and SkipUnchanged lets an overwrite skip objects
            // whose export already matches the file. SourceFolder is set only when the path is an
            // existing folder, so a single file gets no subtree root to derive a group from.
            var options = new FolderImportOptions { Verbose = true, Recursive = recursive, SkipUnchanged = true, Overwrite = overwrite, SourceFolder = Directory.Exists(path) ? path : null };
            return new XmlExportToTia(this).ImportFolderAsync(Project, deviceName, null, null, path, options);
        }

        public Task<object> ImportXlsxFileToTiaAsync(string deviceName, string xlsxFilePath, bool overwrite)
        {
            // A single workbook is imported with verbose on, which gives one message per tag. No
            // unit, kind or tag folder is passed, so no group path is taken from the file's
            // location.
            return new XlsxTagTableImporter(this).ImportAsync(Project, deviceName, xlsxFilePath, true, overwrite, null, null, null);
        }

        public Task<object> ImportXlsxFolderToTiaAsync(string deviceName, string folderPath, bool overwrite)
        {
            return new XlsxTagTableImporter(this).ImportFolderAsync(Project, deviceName, folderPath, overwrite);
        }
    }
}
