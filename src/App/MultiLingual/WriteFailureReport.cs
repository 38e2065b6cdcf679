/*
 * Builds one user-facing text for a rolled-back write, listing up to MaxListedFailures entries
 * with their messages flattened to single lines.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace App.MultiLingual;

/// <summary>
/// Formats the message shown when TIA Portal refused a value and the whole
/// write was rolled back.
/// </summary>
internal static class WriteFailureReport
{
    internal const int MaxListedFailures = 20;

    /// <summary>
    /// Each tuple is printed as "- Item1: Item2 - message", with Item3 passed through
    /// NormalizeMessage. For example, 23 failures give 20 such lines and then "... and 3 more".
    /// </summary>
    internal static string FormatFailures(string subject, IReadOnlyList<(string, string, string)> failures)
    {
        // A null or empty list gives only the short sentence, with no header and no entries.
        if (failures == null || failures.Count == 0)
            return subject + " was not written.";

        StringBuilder text = new();
        text.Append(subject + " was not written - TIA Portal refused a value, so the whole write was rolled back")
            .Append($" (TIA Portal commits nothing after a refused call). Fix these {failures.Count} entries in the file and write it again:");
        foreach ((string, string, string) failure in failures.Take(MaxListedFailures))
            text.Append('\n').Append("- ").Append(failure.Item1).Append(": ").Append(failure.Item2).Append(" - ").Append(NormalizeMessage(failure.Item3));
        if (failures.Count > MaxListedFailures)
            text.Append('\n').Append($"... and {failures.Count - MaxListedFailures} more (see the messages)");
        return text.ToString();
    }

    /// <summary>Joins the non-empty, trimmed lines of a message into one line.</summary>
    internal static string NormalizeMessage(string? message)
    {
        // A null, empty or whitespace-only message becomes "(no message)" so that an entry line
        // never ends in a bare dash.
        if (string.IsNullOrWhiteSpace(message))
            return "(no message)";

        // For example, "  bad value\r\n\r\n  range 0..10 " gives "bad value range 0..10": CR and
        // LF both split, and blank or whitespace-only lines are dropped.
        IEnumerable<string> lines = message!.Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0);
        return string.Join(" ", lines);
    }
}
