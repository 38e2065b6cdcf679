/*
 * Carries the outcome of an export, serialized by Newtonsoft.Json under the camelCase names in
 * each JsonProperty attribute. The counts default to zero and Messages starts as an empty list.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TiaOpennessWrapper.Models
{
    /// <summary>
    /// Represents the result of an export operation.
    /// </summary>
    public class ExportResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("filePath")]
        public string FilePath { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("itemCount")]
        public int ItemCount { get; set; }

        [JsonProperty("successCount")]
        public int SuccessCount { get; set; }

        [JsonProperty("errorCount")]
        public int ErrorCount { get; set; }

        [JsonProperty("warningCount")]
        public int WarningCount { get; set; }

        [JsonProperty("skippedCount")]
        public int SkippedCount { get; set; }

        /// <summary>
        /// Starts empty, so it serializes as [] unless it is set to null.
        /// </summary>
        [JsonProperty("messages")]
        public List<ExportMessage> Messages { get; set; } = new List<ExportMessage>();
    }
}
