/*
 * Defines the JSON shapes that report a CFC chart export, check and import, with per-chart entries
 * and analyzer findings nested in their lists. Each JsonProperty attribute fixes the camelCase key
 * that Newtonsoft.Json writes and reads, whatever the C# property is called. Strings start empty
 * and lists start as new empty lists, so a result serialized before anything is filled in writes
 * "" and [] rather than null. The nullable Error properties are the exception.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TiaOpennessWrapper.Models
{
    /// <summary>One chart as an exported ZIP.</summary>
    public class CfcChartFileInfo
    {
        /// <summary>
        /// JSON readers see the key in the attribute, not the property name, so renaming the
        /// property leaves the output alone but changing the string changes it.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("folderPath")]
        public string FolderPath { get; set; } = "";

        [JsonProperty("filePath")]
        public string FilePath { get; set; } = "";

        [JsonProperty("status")]
        public string Status { get; set; } = "";

        /// <summary>
        /// Counts that are never set serialize as 0.
        /// </summary>
        [JsonProperty("nestedCharts")]
        public int NestedCharts { get; set; }

        [JsonProperty("instances")]
        public int Instances { get; set; }
    }

    /// <summary>The outcome of the export.</summary>
    public class CfcChartExportResult
    {
        /// <summary>
        /// False until set, so a result returned early without setting it reports failure.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Nullable, unlike the other strings, so under Newtonsoft's default null handling it is
        /// written as null when no error was set.
        /// </summary>
        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; } = "";

        [JsonProperty("plc")]
        public string Plc { get; set; } = "";

        [JsonProperty("mode")]
        public string Mode { get; set; } = "";

        [JsonProperty("chartsDirectory")]
        public string ChartsDirectory { get; set; } = "";

        /// <summary>
        /// By default Newtonsoft.Json fills an existing list rather than replacing it, so
        /// deserializing adds the JSON items to this initialized empty list.
        /// </summary>
        [JsonProperty("charts")]
        public List<CfcChartFileInfo> Charts { get; set; } = new List<CfcChartFileInfo>();

        [JsonProperty("orphans")]
        public List<string> Orphans { get; set; } = new List<string>();

        [JsonProperty("missingCharts")]
        public List<string> MissingCharts { get; set; } = new List<string>();

        [JsonProperty("written")]
        public int Written { get; set; }

        [JsonProperty("unchanged")]
        public int Unchanged { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; } = "";

        [JsonProperty("messages")]
        public List<ExportMessage> Messages { get; set; } = new List<ExportMessage>();

        [JsonProperty("exportMs")]
        public long ExportMs { get; set; }

        [JsonProperty("totalMs")]
        public long TotalMs { get; set; }
    }

    /// <summary>One analyzer finding on a chart file.</summary>
    public class CfcChartIssueInfo
    {
        [JsonProperty("severity")]
        public string Severity { get; set; } = "";

        /// <summary>
        /// Zero when absent from the JSON, since an int has no empty state.
        /// </summary>
        [JsonProperty("line")]
        public int Line { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; } = "";
    }

    /// <summary>One chart on the PLC and its state against a file.</summary>
    public class CfcChartImportInfo
    {
        /// <summary>
        /// Shared by the check and import results, so a change to its keys changes both outputs.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("folderPath")]
        public string FolderPath { get; set; } = "";

        [JsonProperty("filePath")]
        public string FilePath { get; set; } = "";

        [JsonProperty("status")]
        public string Status { get; set; } = "";

        /// <summary>
        /// Starts empty rather than null, so readers of the JSON can walk the issues and
        /// differences without a null check.
        /// </summary>
        [JsonProperty("issues")]
        public List<CfcChartIssueInfo> Issues { get; set; } = new List<CfcChartIssueInfo>();

        [JsonProperty("differences")]
        public List<string> Differences { get; set; } = new List<string>();
    }

    /// <summary>The outcome of the check.</summary>
    public class CfcChartCheckResult
    {
        /// <summary>
        /// Has no device key, unlike the export and import results.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("plc")]
        public string Plc { get; set; } = "";

        [JsonProperty("blockTypesChecked")]
        public bool BlockTypesChecked { get; set; }

        [JsonProperty("valid")]
        public int Valid { get; set; }

        [JsonProperty("invalid")]
        public int Invalid { get; set; }

        [JsonProperty("withWarnings")]
        public int WithWarnings { get; set; }

        [JsonProperty("charts")]
        public List<CfcChartImportInfo> Charts { get; set; } = new List<CfcChartImportInfo>();

        [JsonProperty("message")]
        public string Message { get; set; } = "";

        [JsonProperty("messages")]
        public List<ExportMessage> Messages { get; set; } = new List<ExportMessage>();
    }

    /// <summary>The outcome of the import.</summary>
    public class CfcChartImportResult
    {
        /// <summary>
        /// Follows the same success and error pattern as the export result: false and null until
        /// set.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string? Error { get; set; }

        [JsonProperty("device")]
        public string Device { get; set; } = "";

        [JsonProperty("plc")]
        public string Plc { get; set; } = "";

        /// <summary>
        /// Counters that are never set appear as 0 in the JSON, which looks the same as a real
        /// count of zero.
        /// </summary>
        [JsonProperty("created")]
        public int Created { get; set; }

        [JsonProperty("updated")]
        public int Updated { get; set; }

        [JsonProperty("unchanged")]
        public int Unchanged { get; set; }

        [JsonProperty("skipped")]
        public int Skipped { get; set; }

        [JsonProperty("failed")]
        public int Failed { get; set; }

        [JsonProperty("invalid")]
        public int Invalid { get; set; }

        [JsonProperty("withDifferences")]
        public int WithDifferences { get; set; }

        /// <summary>
        /// Chart entries use the same CfcChartImportInfo shape as the check result.
        /// </summary>
        [JsonProperty("charts")]
        public List<CfcChartImportInfo> Charts { get; set; } = new List<CfcChartImportInfo>();

        [JsonProperty("newBlockTypes")]
        public List<string> NewBlockTypes { get; set; } = new List<string>();

        [JsonProperty("message")]
        public string Message { get; set; } = "";

        [JsonProperty("messages")]
        public List<ExportMessage> Messages { get; set; } = new List<ExportMessage>();

        /// <summary>
        /// Millisecond timings are held as long, the same type ChartExportResult uses for its
        /// summed export time.
        /// </summary>
        [JsonProperty("importMs")]
        public long ImportMs { get; set; }

        [JsonProperty("totalMs")]
        public long TotalMs { get; set; }
    }
}
