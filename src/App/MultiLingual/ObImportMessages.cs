/*
 * Builds user-facing texts for organization block imports. It detects a program cycle OB 1 from
 * its type name, detects an ORGANIZATION_BLOCK header in source text, and composes the
 * not-imported message and the program-cycle warning. The cycle time appears in the message only
 * when it converts to a positive count of microseconds.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace App.MultiLingual
{
    internal static class ObImportMessages
    {
        internal const string CycleObName = "ProgramCycle";

        /// <summary>
        /// The type name is compared ignoring case. Any OB number other than 1 with that type gives
        /// false.
        /// </summary>
        internal static bool IsProgramCycleOb(string type, int obNumber)
        {
            if (string.Equals(type, CycleObName, StringComparison.OrdinalIgnoreCase))
            {
                return obNumber == 1;
            }
            return false;
        }
        /// <summary>
        /// Matches the keyword at the start of any line, after optional spaces or tabs, followed by
        /// blanks and a double quote. Null or empty text gives false.
        /// </summary>
        internal static bool HasOrganizationBlockHeader(string xml)
        {
            if (!string.IsNullOrEmpty(xml))
            {
                return ObHeaderPattern.IsMatch(xml);
            }
            return false;
        }
        internal static string BuildNotImportedMessage(string obName, string tiaType, string secondaryType, int obNumber, object cyclicTime)
        {
            // An empty secondary type gives "an OB"; otherwise the text reads "a <type> OB".
            string obKind = (string.IsNullOrEmpty(secondaryType) ? "an OB" : ("a " + secondaryType + " OB"));
            return string.Format("{0} was not imported: '{1}' is {2} (OB{3}{4}) in TIA Portal, and a ", obName, tiaType, obKind, obNumber, FormatCycleTime(cyclicTime)) + "SIMATIC SD document (.s7dcl) carries no OB type, number or cycle time - TIA Portal would turn it into a program cycle OB 1. The OB in TIA Portal is unchanged. Import it again from TIA Portal (OBs are written as SimaticML XML), change that .xml file and export it to TIA Portal.";
        }
        internal static string BuildProgramCycleWarning(string obName, string tiaType)
        {
            return "OB '" + obName + "' was created as a program cycle OB - " + tiaType + " carries no OB type, number or cycle time. If it is an interrupt, startup or error OB, create it in TIA Portal or export it from a SimaticML XML file.";
        }

        /// <summary>
        /// Example: 100000 gives ", cycle 100 ms" and 1500 gives ", cycle 1.5 ms". Null, zero,
        /// negative or unconvertible values give an empty string, so the label has no cycle part.
        /// </summary>
        private static string FormatCycleTime(object cyclicTime)
        {
            long microseconds;
            try
            {
                microseconds = Convert.ToInt64(cyclicTime ?? 0, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return "";
            }
            if (microseconds <= 0)
            {
                return "";
            }
            return ", cycle " + (microseconds / 1000.0).ToString("0.###", CultureInfo.InvariantCulture) + " ms";
        }

        private static readonly Regex ObHeaderPattern = new Regex("^[ \\t]*ORGANIZATION_BLOCK[ \\t]+\"", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
    }
}
