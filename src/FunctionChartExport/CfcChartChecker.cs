/*
 * Checks the CFC chart files under the given paths and reports each loaded chart as an import
 * entry and as export messages, with an optional PLC check. Paths are expanded into files. When
 * there are none, the result carries an error. Otherwise all files are loaded, and the callback,
 * or else the note, runs first. Each chart is then summarized and the counts and summary text are
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TiaOpennessWrapper.Models;

namespace FunctionChartExport
{
    internal static class CfcChartChecker
    {
        internal const string CfcChartLabel = "CFC chart";

        /// <summary>Checks the CFC chart files under <paramref name="paths"/> without a PLC.</summary>
        internal static CfcChartCheckResult CheckCfcCharts(IReadOnlyList<string> paths, string note)
        {
            // No callback is passed, so the note, if not null, is the one reported.
            return CheckCfcChartsWith(paths, null, note);
        }

        /// <summary>Checks the CFC chart files under <paramref name="paths"/>. When
        /// <paramref name="checkPlc"/> is given it gets the loaded charts and the result to report
        /// on; otherwise <paramref name="note"/>, if any, is reported.</summary>
        internal static CfcChartCheckResult CheckCfcChartsWith(
            IReadOnlyList<string> paths,
            Action<List<ChartFile>, CfcChartCheckResult>? checkPlc,
            string? note)
        {
            var result = new CfcChartCheckResult();

            var files = ChartFiles.ExpandPaths(paths);
            // Returns early with Error set and one error message; Charts and the counts stay as
            // the new result has them.
            if (files.Count == 0)
            {
                result.Error = "No CFC chart files (*.cfc.xml) in " + string.Join(", ", paths) + ".";
                result.Messages.Add(ExportMessage.Error("CFC", CfcChartLabel, result.Error, null, null));
                return result;
            }

            var charts = ChartFiles.LoadAll(files);
            // The callback runs before the loop, so errors it records on the charts mark them
            // "invalid" below. The note is used only when there is no callback.
            if (checkPlc != null)
                checkPlc(charts, result);
            else if (note != null)
                result.Messages.Add(ExportMessage.Info("CFC", CfcChartLabel, note));

            foreach (var file in charts)
            {
                var info = new CfcChartImportInfo
                {
                    Name = file.GetChartName().Length > 0 ? file.GetChartName() : Path.GetFileName(file.GetFullPath()),
                    FolderPath = file.GetChartGroup(),
                    FilePath = file.GetFullPath(),
                    Status = file.HasErrors() ? "invalid" : "valid",
                    Issues = file.GetMessages().Select(i => new CfcChartIssueInfo
                    {
                        Severity = i.GetSeverity(),
                        Message = i.GetText(),
                        Line = i.GetLine()
                    }).ToList()
                };
                result.Charts.Add(info);
                // Info issues are kept in Issues but get no message. Any severity other than
                // "error" is reported as a warning.
                foreach (var issue in info.Issues.Where(i => i.Severity != "info"))
                {
                    var message = (issue.Line > 0 ? $"line {issue.Line}: " : "") + issue.Message;
                    result.Messages.Add(issue.Severity == "error"
                        ? ExportMessage.Error(info.Name, CfcChartLabel, message, null, file.GetFullPath())
                        : ExportMessage.Warning(info.Name, CfcChartLabel, message, null, file.GetFullPath()));
                }
            }

            result.Valid = result.Charts.Count(c => c.Status == "valid");
            result.Invalid = result.Charts.Count - result.Valid;
            // Only valid charts count here. With 3 charts, one invalid and one valid with a
            // warning, the summary reads "3 CFC chart file(s) checked: 2 valid, 1 with errors, 1
            // with warnings".
            result.WithWarnings = result.Charts.Count(c => c.Status == "valid" && c.Issues.Any(i => i.Severity == "warning"));
            result.Success = true;
            result.Message = $"{result.Charts.Count} CFC chart file(s) checked: {result.Valid} valid"
                + (result.Invalid > 0 ? $", {result.Invalid} with errors" : "")
                + (result.WithWarnings > 0 ? $", {result.WithWarnings} with warnings" : "")
                + (result.BlockTypesChecked
                    ? " - FBs / FCs checked in " + result.Plc
                    : " - FBs / FCs not checked (no PLC of a connected project)");
            return result;
        }
    }
}
