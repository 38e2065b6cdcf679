using System.Collections.Generic;

namespace HmiExport
{
    /// <summary>
    /// The options of an export, filled by the routes from their parameters: replace existing files
    /// or keep them, delete folders and files of objects the project no longer has, the file formats,
    /// an .xlsx beside each tag table, the tag tables to export (all when empty) and the threads that
    /// read objects.
    /// </summary>
    public class TiaExportOptions
    {
        public bool OverwriteExisting { get; set; }
        public bool DeleteOrphanedFolders { get; set; }
        public string Format { get; set; }
        public string UdtExportFormat { get; set; }
        public bool GenerateXlsx { get; set; }
        public List<string> TagTables { get; set; }
        public int ReadThreads { get; set; } = 1;
    }
}
