/*
 * Handles CFC charts for a named device. Validation runs on a worker thread and can also check the
 * charts' blocks in the device's PLC. Import goes to a new CfcChartImporter and export to a new
 * CfcChartExporter, and each returns its own task.
 */
using System.Threading.Tasks;
using FunctionChartExport;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        /// <summary>Checks chart files; with a device the FBs / FCs the charts use are checked in its PLC too.</summary>
        public Task<object> ValidateCfcChartsAsync(string[] paths, string deviceName)
        {
            return Task.Run<object>(() =>
            {
                // Without a device name, only the chart files are checked and no PLC is looked up.
                if (string.IsNullOrEmpty(deviceName)) return CfcChartChecker.CheckCfcCharts(paths, null);
                var (plc, _, error) = PlcSoftwareLocator.FindDeviceAndPlc(this, Project, deviceName);
                // When the device or PLC lookup fails, its error object is returned in place of a
                // check result. Otherwise the callback stamps the PLC name and the block-type flag
                // on the result before it adds the problems of changed blocks.
                return error ?? CfcChartChecker.CheckCfcChartsWith(paths, (charts, result) =>
                {
                    result.Plc = plc.Name;
                    result.BlockTypesChecked = true;
                    CfcChartImporter.AddChangedBlockProblems(plc, charts, false);
                }, null);
            });
        }

        public Task<object> ImportCfcChartsAsync(string deviceName, string[] paths, bool overwrite, bool compileBlocks, bool compare)
        {
            return new CfcChartImporter(this).Import(Project, deviceName, paths, overwrite, compileBlocks, null, compare);
        }

        public Task<object> ExportCfcChartsAsync(string deviceName, string exportPath, string[] charts)
        {
            return new CfcChartExporter(this).ExportChartsAsync(Project, deviceName, exportPath, charts);
        }
    }
}
