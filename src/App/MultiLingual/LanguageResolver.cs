using System;

namespace App.MultiLingual
{
    /// <summary>
    /// Buckets the free-text programming-language strings metadata readers
    /// emit (FBD, LAD, CFC, FBD_IEC, …) into three families.
    /// </summary>
    public static class LanguageResolver
    {
        /// <summary>
        /// Resolve the family for a raw language string.
        /// </summary>
        /// <param name="value">
        /// Programming language label, e.g. <c>"SCL"</c>,
        /// <c>"FBD"</c>, <c>"CFC"</c>, <c>"F_SCL"</c>.
        /// </param>
        /// <param name="ofCfc">
        /// When true the result is <see cref="ReportFormat.Csv"/> whatever
        /// <paramref name="value"/> holds.
        /// </param>
        public static ReportFormat ResolveLanguage(string? value, bool ofCfc)
        {
            // The CFC flag wins over the label, so a null or unknown label still maps to Csv when
            // it is set.
            if (ofCfc)
            {
                return ReportFormat.Csv;
            }

            // Null becomes empty and falls through to Text. Surrounding spaces are ignored for
            // both the prefix test and the switch.
            var trimmed = (value ?? string.Empty).Trim();
            // Labels with the "F_" prefix fall into the same family as CFC.
            if (trimmed.StartsWith("F_", StringComparison.OrdinalIgnoreCase))
            {
                return ReportFormat.Csv;
            }

            // Case-insensitive match on the known language set.
            switch (trimmed.ToUpperInvariant())
            {
                case "CFC":
                case "FCP":
                    return ReportFormat.Csv;
                case "FBD":
                case "LAD":
                case "SFC":
                case "LAD_IEC":
                case "FBD_IEC":
                case "GRAPH":
                    return ReportFormat.TextAlt;
                // Any label not listed, including an empty one, lands in Text.
                default:
                    return ReportFormat.Text;
            }
        }
    }
}
