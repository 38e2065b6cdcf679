/*
 * Scans import log lines for ones that report problems and for the device names those lines skip,
 * and counts device entries under a Devices: heading. Both methods are stateless and work line by
 * line, keyed on fixed keywords and on what stands in the first column.
 */
namespace App.MultiLingual
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    #endregion


    /// <summary>
    /// Reads problem lines and device entries out of device import logs.
    /// </summary>
    internal static class DeviceLogParser
    {
        #region Fields

        /// <summary>
        /// Case-sensitive and anchored: "Device 'PLC_1' skipped by import" yields PLC_1, while a
        /// line starting with lower-case "device" reaches only the issue list, through the
        /// "skipped" keyword.
        /// </summary>
        private static readonly Regex SkippedDevicePattern =
            new Regex("^Device '(.+?)' skipped", RegexOptions.CultureInvariant);

        /// <summary>
        /// Plain substring keywords matched ignoring case, so "Errors" or "FAILED" also match.
        /// </summary>
        private static readonly Regex IssuePattern = new Regex(
            "not supported|skipped|error|failed|could not|cannot|only possible|invalid|missing",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Regex DeviceEntryPattern =
            new Regex("^- Name:", RegexOptions.Multiline | RegexOptions.CultureInvariant);

        #endregion


        #region Methods

        /// <summary>
        /// Returns the trimmed problem lines and the names of the skipped devices.
        /// </summary>
        internal static (List<String>, List<String>) ExtractIssueLines(IEnumerable<String?> lines)
        {
            List<String> issues = new List<String>();
            List<String> skippedDevices = new List<String>();
            foreach (String? line in lines)
            {
                String? trimmed = line?.Trim();
                if (String.IsNullOrEmpty(trimmed))
                {
                    continue;
                }

                // A skipped-device line is added to the issues here once, and the else branch
                // keeps the keyword check from adding it again.
                Match match = SkippedDevicePattern.Match(trimmed);
                if (match.Success)
                {
                    skippedDevices.Add(match.Groups[1].Value);
                    issues.Add(trimmed);
                }
                else if (IssuePattern.IsMatch(trimmed))
                {
                    issues.Add(trimmed);
                }
            }

            return (issues, skippedDevices);
        }


        /// <summary>
        /// Counts the "- Name:" entries of the top-level "Devices:" section.
        /// </summary>
        internal static Int32 CountDevices(String text)
        {
            Int32 count = 0;
            Boolean inDevices = false;
            foreach (String line in text.Split('\n'))
            {
                // Blank, indented and '#' lines leave the section state as it is, so indented
                // fields under an entry do not close the Devices section; an indented "- Name:" is
                // never counted.
                if (line.TrimEnd('\r').Length == 0 || line[0] == ' ' || line[0] == '#')
                {
                    continue;
                }

                // Any other column-0 line that is not an entry starts a new section. For the lines
                // "Devices:", "- Name: A", "  ip: x", "- Name: B", "Other:", "- Name: C" the count
                // is 2.
                if (line[0] != '-')
                {
                    inDevices = line.TrimEnd('\r').TrimEnd() == "Devices:";
                }
                else if (inDevices && DeviceEntryPattern.IsMatch(line))
                {
                    count++;
                }
            }

            return count;
        }

        #endregion
    }
}
