using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.MultiLingual;

/// <summary>
/// Condenses multi-line compiler output into a short message: drops a leading
/// paragraph that mentions <c>GenerateBlocksFromSource</c>, breaks the rest into
/// segments, and pulls out the <c>Row N: …</c> and
/// <c>Generating "X"... …</c> fragments so callers can show them as one line.
/// </summary>
static class CompileMessageFormatter
{
    private static readonly Regex BlankLineBlockSplitter = new(
        "\\r?\\n\\s*\\r?\\n",
        RegexOptions.Compiled);

    /// <summary>
    /// A CRLF counts as two whitespace characters and so splits fragments, while a lone LF between
    /// words does not.
    /// </summary>
    private static readonly Regex InlineWhitespaceCollapser = new(
        "\\s{2,}",
        RegexOptions.Compiled);

    /// <summary>
    /// Leading zeros are dropped, e.g. "Row 007: bad type" becomes "line 7: bad type". The pattern
    /// is anchored at both ends, so the fragment must be only the row entry.
    /// </summary>
    private static readonly Regex RowPattern = new(
        "^Row\\s+0*(\\d+)\\s*:\\s*(.+)$",
        RegexOptions.Compiled);

    /// <summary>
    /// There is no start anchor, so text may precede "Generating". An empty body after the dots
    /// adds nothing.
    /// </summary>
    private static readonly Regex PerNetPattern = new(
        "Generating [^\"]*\"[^\"]*\"\\.\\.\\.\\s*(.*)$",
        RegexOptions.Compiled);

    private static readonly Regex AllWhitespace = new(
        "\\s+",
        RegexOptions.Compiled);

    internal static string FormatMessage(string? message)
    {
        var normalised = (message ?? string.Empty).Trim();
        if (normalised.Length == 0)
        {
            return string.Empty;
        }

        var afterPreamble = normalised;
        // Paragraphs are split on a blank or whitespace-only line. They are rejoined with two
        // spaces so the next split keeps them apart.
        var preambleSplit = BlankLineBlockSplitter.Split(normalised);
        if (preambleSplit.Length > 1 &&
            preambleSplit[0].IndexOf("GenerateBlocksFromSource", StringComparison.Ordinal) >= 0)
        {
            // First paragraph is the preface; everything after it is the
            // diagnostic content.
            afterPreamble = string.Join("  ", preambleSplit.Skip(1));
        }

        // Split on runs of two or more whitespace characters so each
        // fragment can be matched on its own.
        var blocks = InlineWhitespaceCollapser.Split(afterPreamble);
        var extracted = new List<string>();

        // Fragments matching neither pattern are discarded. They surface only through the fallback
        // when nothing matched.
        foreach (var rawBlock in blocks)
        {
            var block = rawBlock.Trim();
            if (block.Length == 0)
            {
                continue;
            }

            var rowMatch = RowPattern.Match(block);
            if (rowMatch.Success)
            {
                // "Row 00022: <body>" — render as a clean 1-line bullet.
                extracted.Add("line " + rowMatch.Groups[1].Value + ": " + rowMatch.Groups[2].Value.Trim());
                continue;
            }

            var perNetMatch = PerNetPattern.Match(block);
            if (perNetMatch.Success)
            {
                // "Generating "X"... <body>" — only the body matters.
                var body = perNetMatch.Groups[1].Value.Trim();
                if (body.Length > 0)
                {
                    extracted.Add(body);
                }

                continue;
            }
        }

        if (extracted.Count == 0)
        {
            // No structured error found — fall back to the post-preamble
            // body collapsed onto one line.
            return AllWhitespace.Replace(afterPreamble, " ").Trim();
        }

        return string.Join("; ", extracted);
    }
}
