/*
 * Carries the project's language settings to the front end as JSON: the editing and reference
 * language, plus one TiaLanguageInfo entry per language.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TiaOpennessWrapper.Models
{
    /// <summary>
    /// The project's languages with its editing and reference language.
    /// </summary>
    public class TiaProjectLanguageSettings
    {
        [JsonProperty("editingLanguage")]
        public string EditingLanguage { get; set; }

        [JsonProperty("referenceLanguage")]
        public string ReferenceLanguage { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so a project with no languages serializes as
        /// an empty array.
        /// </summary>
        [JsonProperty("languages")]
        public List<TiaLanguageInfo> Languages { get; set; } = new List<TiaLanguageInfo>();
    }

    public class TiaLanguageInfo
    {
        [JsonProperty("culture")]
        public string Culture { get; set; } = "";

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = "";

        [JsonProperty("isActive")]
        public bool IsActive { get; set; }
    }
}
