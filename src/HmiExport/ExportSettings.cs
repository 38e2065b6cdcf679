using System.Collections.Generic;
using System.IO;
using App.MultiLingual;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exports PLC data types (not FunctionChartExport.ExportSettings, the importers' settings):
    /// each as NAME.xml, or with format "udt" as an NAME.udt source, user groups as subfolders.
    /// </summary>
    public class ExportSettings
    {
        /// <summary>Totals: succeeded counts the files written, failed the failures, skipped the files kept unchanged.</summary>
        public void ExportTypeFiles(PlcSoftware plc, PlcTypeGroup group, string dir, List<ExportMessage> messages, ValueTotals totals, string format)
        {
            bool source = string.Equals(format, "udt", System.StringComparison.OrdinalIgnoreCase);
            foreach (PlcType type in group.Types)
            {
                bool? written = BlockImportService.ExportFile(type.Name, Path.Combine(dir, BlockNameIndex.SanitizeFileName(type.Name) + (source ? ".udt" : ".xml")), true, "UDT",
                    file => { if (source) plc.ExternalSourceGroup.GenerateSource(new List<IGenerateSource> { type }, file, GenerateOptions.None); else type.Export(file, Siemens.Engineering.ExportOptions.WithDefaults); }, messages);
                if (written == true) totals.succeeded++;
                else if (written == false) totals.skipped++;
                else totals.failed++;
            }
            foreach (PlcTypeUserGroup sub in group.Groups)
            {
                ExportTypeFiles(plc, sub, Path.Combine(dir, BlockNameIndex.SanitizeFileName(sub.Name)), messages, totals, format);
            }
        }
    }
}
