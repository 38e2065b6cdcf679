using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.MultiLingual;
using ClosedXML.Excel;
using Siemens.Engineering.SW.Tags;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>Exports the tag tables of a tag table group (seen from TIA's side, hence the name) to files in folders.</summary>
    public class TagTableImportService
    {
        /// <summary>
        /// Writes each table to NAME.xml, with <paramref name="generateXlsx"/> also NAME.xlsx in the shape
        /// XlsxTagTableImporter reads (rewritten with the table, or when missing); user groups become subfolders. Totals as ExportSettings.ExportTypeFiles.
        /// </summary>
        public void ExportTagTables(PlcTagTableGroup group, string dir, List<ExportMessage> messages, ValueTotals totals, bool generateXlsx)
        {
            foreach (PlcTagTable table in group.TagTables)
            {
                string path = Path.Combine(dir, BlockNameIndex.SanitizeFileName(table.Name) + ".xml");
                bool? written = BlockImportService.ExportFile(table.Name, path, true, "TagTable", file => table.Export(file, Siemens.Engineering.ExportOptions.WithDefaults), messages);
                if (written == true) totals.succeeded++;
                else if (written == false) totals.skipped++;
                else totals.failed++;
                if (generateXlsx && (written == true || written == false && !File.Exists(Path.ChangeExtension(path, ".xlsx"))))
                {
                    using var book = new XLWorkbook();
                    book.Worksheets.Add("PLC Tags").Cell(1, 1).InsertData(table.Tags.Select(tag => new[] { tag.Name, tag.DataTypeName, tag.LogicalAddress }).Prepend(new[] { "Name", "Data Type", "Logical Address" }));
                    book.SaveAs(Path.ChangeExtension(path, ".xlsx"));
                }
            }
            foreach (PlcTagTableUserGroup sub in group.Groups)
            {
                ExportTagTables(sub, Path.Combine(dir, BlockNameIndex.SanitizeFileName(sub.Name)), messages, totals, generateXlsx);
            }
        }
    }
}
