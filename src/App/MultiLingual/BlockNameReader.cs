using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.MultiLingual;

/// <summary>
/// Reads the quoted name from <c>FUNCTION_BLOCK</c> / <c>ORGANIZATION_BLOCK</c> / <c>DATA_BLOCK</c> /
/// <c>FUNCTION</c> / <c>TYPE</c> heads in SCL, after stripping <c>(* … *)</c> comments.
/// </summary>
public static class BlockNameReader
{
    /// <summary>
    /// Group 1 is the quoted name. Multiline lets ^ match after each newline, so the keyword must
    /// open a line. A name cannot span lines or contain a double quote.
    /// </summary>
    private static readonly Regex BlockHeaderRegex = new(
        """
        ^[ \t]*(?:FUNCTION_BLOCK|ORGANIZATION_BLOCK|DATA_BLOCK|FUNCTION|TYPE)[ \t]+"([^"\r\n]+)"
        """,
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The lazy .*? stops at the first closing *), so each comment is removed on its own rather
    /// than everything from the first opener to the last closer.
    /// </summary>
    private static readonly Regex BlockCommentRegex = new(
        """(?s)\(\*.*?\*\)""",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Drop each <c>(* … *)</c> block so names inside comments are not taken for a block head.
    /// </summary>
    public static string? ExtractBlockName(string? sclText)
    {
        if (string.IsNullOrEmpty(sclText))
        {
            return null;
        }

        // Comments must go first, because Match returns the earliest hit and a commented-out head
        // above the real one would win.
        var withoutBlockComments = BlockCommentRegex.Replace(sclText, string.Empty);

        var match = BlockHeaderRegex.Match(withoutBlockComments);
        if (!match.Success)
        {
            return null;
        }

        // A name of only spaces trims to empty and counts as no name.
        var name = match.Groups[1].Value.Trim();
        return name.Length == 0 ? null : name;
    }

    /// <summary>
    /// <see cref="ExtractBlockName"/> after reading the file as text.
    /// </summary>
    public static string? ReadBlockNameFromFile(string sclPath)
    {
        // Only I/O, access and bad-path errors become null. Any other exception still propagates.
        try
        {
            return ExtractBlockName(File.ReadAllText(sclPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the first <c>AttributeList</c> <c>Name</c> below the first <c>SW.Blocks.*</c> element
    /// of a TIA XML export.
    /// </summary>
    public static string? ReadBlockNameFromXml(string xmlPath)
    {
        try
        {
            var doc = System.Xml.Linq.XDocument.Load(xmlPath);
            // Elements are matched by local name, so namespaces are ignored. Only the first
            // SW.Blocks.* element in document order is searched.
            var sectionContract = doc.Descendants()
                .FirstOrDefault(
                    static element => element.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal));
            var nameElement = sectionContract?.Descendants()
                .FirstOrDefault(
                    static element => element.Name.LocalName == "Name" &&
                                      element.Parent?.Name.LocalName == "AttributeList");
            var raw = nameElement?.Value;
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                       System.Xml.XmlException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ordered name candidates: the name read from the file first, then the declared name only when it
    /// differs ignoring case.
    /// </summary>
    public static IReadOnlyList<string> ListBlockNames(string sclPath, string? declaredName)
    {
        // The list holds zero, one or two entries. A file without a readable name is skipped, and
        // "Motor" after "MOTOR" adds nothing.
        var candidates = new List<string>(capacity: 2);

        var nameInFile = ReadBlockNameFromFile(sclPath);
        if (!string.IsNullOrEmpty(nameInFile))
        {
            candidates.Add(nameInFile);
        }

        if (!string.IsNullOrWhiteSpace(declaredName) &&
            !candidates.Any(existing => string.Equals(existing, declaredName, StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add(declaredName);
        }

        return candidates;
    }
}
