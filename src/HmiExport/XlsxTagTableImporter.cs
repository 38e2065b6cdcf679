/*
 * Loads PLC tag tables from .xlsx workbooks, either one file per call or every workbook below a
 * folder. ImportAsync locates the PLC and picks the root tag table group, which is the unit's
 * group or else the PLC's. It reads every row into memory and only then replaces any existing
 * table with a new one. ImportFolderAsync calls it file by file and totals the per-file results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using ClosedXML.Excel;
using FunctionChartExport;
using Siemens.Engineering;
using Siemens.Engineering.SW.Tags;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Imports a PLC tag table from an .xlsx: the table takes the file's name, and the first sheet
    /// lists its tags below a header row naming the columns "Name", "Data Type" and "Logical Address".
    /// The table goes into the user group that the file's folder below tagFolder names.
    /// </summary>
    public class XlsxTagTableImporter
    {
        private readonly DeviceLocator devices;

        public XlsxTagTableImporter(DeviceLocator devices)
        {
            this.devices = devices;
        }

        /// <summary>An existing table is kept unless <paramref name="overwrite"/>; the table goes into the software unit (unitName, kind) when it is found.</summary>
        public Task<object> ImportAsync(Project project, string deviceName, string xlsxFile, bool verbose, bool overwrite, string unitName, string kind, string tagFolder)
        {
            return Task.Run<object>(() =>
            {
                var messages = new List<ExportMessage>();
                string fileName = Path.GetFileName(xlsxFile);
                string tableName = Path.GetFileNameWithoutExtension(xlsxFile);
                try
                {
                    var (plc, _, error) = PlcSoftwareLocator.FindDeviceAndPlc(devices, project, deviceName);
                    if (error != null) return error;
                    // The path between tagFolder and the file names the user group. Without
                    // tagFolder the table goes to the root group.
                    string folder = tagFolder == null ? null : OrphanDeleter.GetRelativeSubfolder(xlsxFile, tagFolder);
                    // When no unit is found, the PLC's own tag table group is the root.
                    PlcTagTableGroup root = UnitLookup.FindUnit(plc, unitName, UnitLookup.ParseKind(kind))?.TagTableGroup() ?? plc.TagTableGroup;
                    // The table is searched for in the whole tree. When it is found, its parent
                    // group is reused, so a re-import keeps the table where it already is,
                    // whatever folder the file now sits in.
                    PlcTagTable existing = OrphanDeleter.FindInTree(root, tableName);
                    PlcTagTableGroup group = existing?.Parent as PlcTagTableGroup ?? (string.IsNullOrEmpty(folder) ? root : OrphanDeleter.ResolveGroup(root, folder));
                    // The skip happens before the workbook is opened, so a kept table's file is
                    // never read. The result counts as both success and skipped.
                    if (existing != null && !overwrite)
                    {
                        messages.Add(ExportMessage.Info(fileName, "TagTable", ExistenceRules.BuildExistsMessage("Tag table", tableName)));
                        return new { success = true, skipped = true, error = (string)null, messages };
                    }
                    List<(string Name, string DataType, string Address)> tags;
                    using (var book = new XLWorkbook(xlsxFile))
                    {
                        var sheet = book.Worksheets.First();
                        // Header text is trimmed and compared ignoring case, so "data type " still
                        // finds the "Data Type" column. Two header cells with the same trimmed
                        // text make ToDictionary throw. A missing column throws when the first
                        // data row is read. Both end in the catch below.
                        var columns = sheet.Row(1).CellsUsed().ToDictionary(cell => cell.GetString().Trim(), cell => cell.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
                        // Every used row after row 1 becomes one tag, in sheet order. The header
                        // must therefore sit in row 1.
                        tags = sheet.RowsUsed().Where(row => row.RowNumber() > 1)
                            .Select(row => (row.Cell(columns["Name"]).GetString(), row.Cell(columns["Data Type"]).GetString(), row.Cell(columns["Logical Address"]).GetString())).ToList();
                    }
                    // The old table is deleted only after the workbook has been read fully, so a
                    // failure to read it leaves the old table in place.
                    existing?.Delete();
                    PlcTagTable table = group.TagTables.Create(tableName);
                    foreach (var (name, dataType, address) in tags)
                    {
                        PlcTag tag = table.Tags.Create(name);
                        // The data type and address are set to the cell strings exactly as read,
                        // with no conversion here.
                        tag.DataTypeName = dataType;
                        tag.LogicalAddress = address;
                        if (verbose) messages.Add(ExportMessage.Info(name, "PlcTag", dataType + " " + address));
                    }
                    // The message counts the created tags. For example, three data rows give "with
                    // 3 tag(s)".
                    messages.Add(ExportMessage.Success(fileName, "TagTable", xlsxFile, "Imported tag table '" + tableName + "' with " + tags.Count + " tag(s) to " + plc.Name));
                    return new { success = true, skipped = false, error = (string)null, messages };
                }
                catch (Exception ex)
                {
                    // Any exception during lookup, reading or creation becomes a failed result
                    // that carries the exception message and the formatted exception.
                    messages.Add(ExportMessage.Error(fileName, "TagTable", "Failed to import tag table '" + tableName + "'", ExceptionFormatter.Format(ex), xlsxFile));
                    return new { success = false, skipped = false, error = ex.Message, messages };
                }
            });
        }

        /// <summary>Every .xlsx below <paramref name="folder"/>, its subfolders naming the user groups.</summary>
        public async Task<object> ImportFolderAsync(Project project, string deviceName, string folder, bool overwrite)
        {
            // The device and PLC are checked once up front, so a wrong device name returns one
            // error instead of one failure per file. ImportAsync checks them again for each file.
            var located = PlcSoftwareLocator.FindDeviceAndPlc(devices, project, deviceName);
            if (located.Error != null) return located.Error;
            var results = new List<dynamic>();
            // Ordinal order of the full paths fixes the import order; upper-case letters sort
            // before lower-case ones. Verbose is off here, so no per-tag messages are collected.
            foreach (string file in Directory.GetFiles(folder, "*.xlsx", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                results.Add(await ImportAsync(project, deviceName, file, false, overwrite, null, null, folder));
            // Skipped results are also successes, so successCount leaves them out. For example,
            // five files with one failure and one skip give 3, 1 and 1. success is true even when
            // some files failed.
            return new
            {
                success = true,
                successCount = results.Count(r => r.success && !r.skipped),
                skippedCount = results.Count(r => r.skipped),
                errorCount = results.Count(r => !r.success),
                messages = results.SelectMany(r => (List<ExportMessage>)r.messages).ToList()
            };
        }
    }
}
