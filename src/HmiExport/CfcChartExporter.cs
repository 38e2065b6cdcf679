/*
 * Exports the CFC charts of one PLC in a TIA Portal project into a folder on a background task,
 * and returns a result object listing the files, messages and timings. A run finds the device and
 * PLC, creates and validates a capability object, and cleans up the requested names. If any name
 * is left, the run is selective; otherwise it is complete. LicenseGuard checks run before the
 * export, and in complete mode once more after it. Charts go to a fresh temp directory, are
 * written to the target folder, and the temp directory is deleted on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FunctionChartExport;
using Licensing;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using TiaOpennessWrapper.Models;
using ChartExporter = Licensing.ChartExporter;

namespace HmiExport
{
    public class CfcChartExporter
    {
        private const string ChartCategory = "CFC chart";

        /// <summary>
        /// Used only to find the device and its PLC software at the start of each run.
        /// </summary>
        private readonly DeviceLocator deviceLocator;

        public CfcChartExporter(DeviceLocator devices)
        {
            deviceLocator = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        /// <summary>
        /// The return type is object because a run can also return the error object from the
        /// locator or the guard instead of a result. Null charts become an empty list, which means
        /// a complete export.
        /// </summary>
        public Task<object> ExportChartsAsync(Project project, string deviceName, string exportFolder, string[] charts)
        {
            return Task.Run(() => RunExport(project, deviceName, exportFolder, charts ?? Array.Empty<string>()));
        }

        private object RunExport(Project project, string deviceName, string exportFolder, string[] requestedCharts)
        {
            var exportStopwatch = Stopwatch.StartNew();

            // A device error comes back unchanged before any result exists, so it carries no
            // device or PLC names.
            var (plcSoftware, device, deviceError) = PlcSoftwareLocator.FindDeviceAndPlc(deviceLocator, project, deviceName);
            if (deviceError != null) return deviceError;

            var result = new CfcChartExportResult
            {
                Device = device.Name,
                Plc = plcSoftware.Name
            };

            // A null capability means the PLC cannot be exported, and skipReason becomes the
            // result's error.
            var capability = BlockValidator.Create(plcSoftware, out var skipReason);
            if (capability == null) return Fail(result, skipReason);

            var capabilityError = BlockValidator.Validate(plcSoftware);
            if (capabilityError != null) return Fail(result, capabilityError);

            // Blank names are dropped, the rest are trimmed, and duplicates are removed
            // case-sensitively: [" A", "A", "a", ""] becomes ["A", "a"].
            var selectedCharts = requestedCharts.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()).Distinct(StringComparer.Ordinal).ToArray();
            var selective = selectedCharts.Length > 0;

            var fullExportPath = Path.GetFullPath(exportFolder);
            result.Mode = selective ? "selective" : "complete";
            result.ChartsDirectory = fullExportPath;

            // In selective mode the guard is given the number of requested names. In complete mode
            // it is given the number of chart files already in the target folder, and it is only
            // called when ReserveQuota accepts that count.
            if (selective)
            {
                var firstGroupError = LicenseGuard.ExecuteOperation(() => selectedCharts.Length);
                if (firstGroupError != null) return firstGroupError;
            }
            else
            {
                var existingCount = CountChartFiles(fullExportPath);
                if (LicenseGuard.ReserveQuota(existingCount))
                {
                    var chartGroupError = LicenseGuard.ExecuteOperation(() => existingCount);
                    if (chartGroupError != null) return chartGroupError;
                }
            }

            // Each run gets its own directory from a new GUID, so runs running at the same time do
            // not share scratch files.
            var exportRoot = Path.Combine(Path.GetTempPath(), "tia-import-cfc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(exportRoot);

            try
            {
                var exportedExport = selective
                    ? ChartExporter.ExportCharts(capability, selectedCharts, exportRoot)
                    : ChartExporter.ExportAllCharts(capability, exportRoot);

                result.ExportMs = exportedExport.GetTotalMs();
                AddTiaMessages(result, exportedExport.GetMessages(), exportedExport.GetNotes());
                result.MissingCharts.AddRange(exportedExport.GetMissingCharts());
                // Each missing name gets its own error. Because Fail only adds a generic error
                // when none exists yet, these errors replace it.
                foreach (var missing in result.MissingCharts)
                    result.Messages.Add(ExportMessage.Error(missing, ChartCategory, "TIA Portal has no CFC chart \"" + missing + "\" - the names are case-sensitive; export all charts to see the existing ones."));

                if (exportedExport.Error != null) return Fail(result, exportedExport.Error);
                // Only reached when nothing was exported at all. In a selective run this means
                // none of the names matched, so the error lists every missing name; in a complete
                // run the PLC has no chart.
                if (exportedExport.GetDistinctNames().Count == 0)
                    return Fail(result, selective ? "TIA Portal has no CFC chart " + string.Join(", ", result.MissingCharts.Select(name => "\"" + name + "\"")) + " - the names are case-sensitive; export all charts to see the existing ones."
                        : "TIA Portal has no CFC chart in " + plcSoftware.Name + ".");

                if (!selective)
                {
                    // A complete run checks the guard again, this time with the number of charts
                    // actually exported.
                    var pendingCount = exportedExport.CountCharts();
                    var chartOutputError = LicenseGuard.ExecuteOperation(() => pendingCount);
                    if (chartOutputError != null) return chartOutputError;
                }

                // The last argument is true only for complete runs.
                var written = ChartWriter.WriteChartFiles(exportedExport.GetAllItems(), fullExportPath, !selective);

                foreach (var chart in written.Files)
                {
                    result.Charts.Add(new CfcChartFileInfo
                    {
                        Name = chart.Name,
                        FolderPath = chart.Folder,
                        FilePath = chart.FullPath,
                        Status = chart.Status,
                        NestedCharts = chart.ProgramCount,
                        Instances = chart.VariableCount
                    });
                    // Unchanged files get no success message. Only the first five outside
                    // references are listed in the warning.
                    if (chart.Status == "written")
                        result.Messages.Add(ExportMessage.Success(chart.Name, ChartCategory, chart.FullPath, "Exported CFC chart " + chart.Name));
                    if (chart.References.Count > 0)
                        result.Messages.Add(ExportMessage.Warning(chart.Name, ChartCategory, "The chart refers to objects that are not in its file: " + string.Join(", ", chart.References.Take(5)), null, chart.FullPath));
                }

                result.Written = written.WrittenFiles.Count;
                result.Unchanged = written.UnchangedFiles.Count;
                // Stale files are reported as orphans with a warning each and stay in the folder.
                result.Orphans.AddRange(written.StaleFiles);
                foreach (var orphan in written.StaleFiles)
                    result.Messages.Add(ExportMessage.Warning(Path.GetFileName(orphan), ChartCategory, "No chart of this file in TIA Portal any more (deleted or renamed there) - the file was kept.", null, orphan));

                result.Success = true;
                // With 3 files, 2 written, 1 unchanged and 1 orphan, the text reads "3 CFC
                // chart(s) of PLC_1: 2 written, 1 unchanged, 1 file(s) without chart in TIA".
                result.Message = string.Format("{0} CFC chart(s) of {1}: {2} written, {3} unchanged", written.Files.Count, plcSoftware.Name, result.Written, result.Unchanged)
                    + (result.Orphans.Count > 0 ? string.Format(", {0} file(s) without chart in TIA", result.Orphans.Count) : "")
                    + (result.MissingCharts.Count > 0 ? string.Format(", {0} name(s) not found", result.MissingCharts.Count) : "");
                result.TotalMs = exportStopwatch.ElapsedMilliseconds;
                return result;
            }
            finally
            {
                try
                {
                    // This runs after every return inside the try, including the early Fail
                    // returns, and after exceptions.
                    Directory.Delete(exportRoot, recursive: true);
                }
                catch
                { // The scratch directory is a temp directory - a file the exporter still holds is not a run error.
                }
            }
        }

        /// <summary>
        /// Marks the result as failed and keeps the message as Error. A generic error entry naming
        /// the PLC is added only when the list has no error yet, so there is at most one such entry
        /// and earlier specific errors are not repeated.
        /// </summary>
        private static CfcChartExportResult Fail(CfcChartExportResult result, string message)
        {
            result.Success = false;
            result.Error = message;
            if (result.Messages.All(existing => existing.Type != "error"))
                result.Messages.Add(ExportMessage.Error(result.Plc, ChartCategory, message));
            return result;
        }

        /// <summary>
        /// Only errors and warnings are copied, and missing-object log entries are left out, since
        /// missing charts are reported on their own. Notes become errors that say TIA Portal showed
        /// a message which was closed.
        /// </summary>
        private static void AddTiaMessages(CfcChartExportResult result, IReadOnlyList<LogMessage> messages, IReadOnlyList<string> unavailableMessages)
        {
            foreach (var message in messages.Where(entry => (entry.IsError || entry.IsWarning) && !LogReader.IsMissingObject(entry)))
            {
                // An empty target or the "---" placeholder falls back to the PLC name as the
                // message source.
                var source = message.Target.Length > 0 && message.Target != "---" ? message.Target : result.Plc;
                result.Messages.Add(message.IsError
                    ? ExportMessage.Error(source, ChartCategory, "TIA Portal: " + message.Message, message.Category)
                    : ExportMessage.Warning(source, ChartCategory, "TIA Portal: " + message.Message, message.Category));
            }
            // Notes matching IsRootAdapter are skipped, and repeated note texts are reported once.
            foreach (var message in unavailableMessages.Where(text => !ChartExporter.IsRootAdapter(text)).Distinct())
                result.Messages.Add(ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal showed the message \"" + message + "\" - the add-on closed it (OK)."));
        }

        // The CFC XMLs under a directory tree.
        internal static int CountChartFiles(string chartsDirectory)
        {
            try
            {
                // A folder that does not exist yet counts as 0. Any enumeration failure, such as
                // denied access in a subfolder, also returns 0 instead of stopping the run.
                return Directory.Exists(chartsDirectory) ? Directory.EnumerateFiles(chartsDirectory, "*.cfc.xml", SearchOption.AllDirectories).Count() : 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
