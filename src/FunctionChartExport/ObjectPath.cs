using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FunctionChartExport;

/// <summary>TIA Portal's path syntax for a CFC object – <c>/Folder/"Part with slashes"/Plant.Block</c>.</summary>
/// <remarks>One name component may be enclosed in <c>"</c>: inside, slash and dot are literal; the last component is the object name plus its dotted parts.</remarks>
internal sealed class ObjectPath
{
    private readonly IReadOnlyList<string> segments;
    private readonly string objectName;
    private readonly IReadOnlyList<string> propertyNames;

    private ObjectPath(IReadOnlyList<string> segments, string objectName, IReadOnlyList<string> propertyNames)
    {
        this.segments = segments;
        this.objectName = objectName;
        this.propertyNames = propertyNames;
    }

    /// <summary>The folder components in tree order (without the last component).</summary>
    internal IReadOnlyList<string> Segments() => this.segments;

    /// <summary>The name of the last component.</summary>
    internal string ObjectName() => this.objectName;

    /// <summary>The dotted parts that follow the name in the last component.</summary>
    internal IReadOnlyList<string> PropertyNames() => this.propertyNames;

    /// <summary>The writer's form: the components joined with <c>/</c>, <c>"</c> placed around names that contain the delimiter or a dot.</summary>
    internal string ContainerPath() => JoinPath(this.Segments());

    /// <summary>One name as a component: quoted when it contains <c>/</c>, <c>.</c> or <c>"</c>.</summary>
    internal static string QuoteIfNeeded(string name)
    {
        if (name.IndexOfAny(QuoteTriggers) < 0) return name;
        // Inner quotes are dropped because the syntax has no escape for them; a name that contains
        // only quotes, such as "a\"b", comes back as "\"ab\"".
        return "\"" + name.Replace("\"", "") + "\"";
    }

    /// <summary>The folder path of the components.</summary>
    internal static string JoinPath(IEnumerable<string> names)
        => "/" + string.Join("/", names.Select(QuoteIfNeeded));

    /// <summary>The number of <c>/</c> separators outside quotes.</summary>
    internal static int CountSeparators(string path)
    {
        int result = 0;
        bool quoted = false;
        // A null path counts as zero separators; an unmatched quote turns off counting for the
        // rest of the string.
        string text = path ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            char c = text![i];
            if (c == '"') quoted = !quoted;
            else if (c == '/' && !quoted) result++;
        }
        return result;
    }

    /// <summary>
    /// TryParse always yields at least one property name, so the result always has a dot after the
    /// object name.
    /// </summary>
    internal string Format() => this.ContainerPath() + "/" + QuoteIfNeeded(this.ObjectName()) + "." + string.Join(".", this.PropertyNames());

    /// <summary>Brings a path into its canonical form; anything that does not parse stays as given, trimmed.</summary>
    internal static string Normalize(string? text) => TryParse(text, out ObjectPath parsed) ? parsed.Format() : (text ?? "").Trim();

    /// <summary>Parses a name into its components; <c>false</c> for anything that is not this syntax.</summary>
    internal static bool TryParse(string? text, out ObjectPath path)
    {
        path = null!;
        // A path must start with '/' after trimming, otherwise parsing fails.
        string trimmed = (text ?? "").Trim();
        if (!trimmed.StartsWith("/", StringComparison.Ordinal)) return false;
        List<string> folders = [];
        StringBuilder currentSegment = new StringBuilder();
        bool quoted = false;
        bool wasQuoted = false;
        List<(string Segment, bool WasQuoted)> components = [];
        // Parsing starts after the leading '/'; quote marks are toggles and are not kept in the
        // folder names.
        for (int i = 1; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (c == '"')
            {
                quoted = !quoted;
                wasQuoted = true;
            }
            else if (c == '/' && !quoted)
            {
                components.Add((currentSegment.ToString(), wasQuoted));
                currentSegment.Clear();
                wasQuoted = false;
            }
            else currentSegment.Append(c);
        }
        // An unbalanced quote makes the whole path invalid.
        if (quoted) return false;
        components.Add((currentSegment.ToString(), wasQuoted));
        // At least one folder is required, and no folder may be empty, so "//x/a.b" and "/a.b" are
        // rejected; the last component may still be empty at this point.
        if (components.Count < 2 || components.Take(components.Count - 1).Any(static ((string Segment, bool WasQuoted) r) => r.Segment.Length == 0)) return false;
        folders.AddRange(components.Take(components.Count - 1).Select(static ((string Segment, bool WasQuoted) r) => r.Segment));
        // The last component is split again from the raw text so that quotes still guard the dots;
        // example: "/F/\"a.b\".c" gives the name "a.b" and the property "c".
        List<string> parts = SplitUnquoted(LastSegment(trimmed), '.');
        // An object name with no dotted part, or any empty dotted part, is rejected, so "/F/a" and
        // "/F/a..b" fail.
        if (parts.Count < 2 || parts.Any(static (string part) => part.Length == 0)) return false;
        path = new ObjectPath(folders, parts[0], parts.Skip(1).ToList());
        return true;
    }

    private static string LastSegment(string text)
    {
        bool quoted = false;
        int start = 1;
        // Scanning starts at 1 to skip the leading slash; start ends just after the last unquoted
        // '/'.
        for (int i = 1; i < text.Length; i++)
        {
            if (text![i] == '"') quoted = !quoted;
            else if (text[i] == '/' && !quoted) start = i + 1;
        }
        return text.Substring(start);
    }

    /// <summary>Splits at the separator outside quotes; the quote marks themselves are dropped.</summary>
    private static List<string> SplitUnquoted(string value, char separator)
    {
        List<string> list = [];
        StringBuilder stringBuilder = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '"') quoted = !quoted;
            else if (c == separator && !quoted)
            {
                list.Add(stringBuilder!.ToString());
                stringBuilder.Clear();
            }
            else stringBuilder.Append(c);
        }
        list.Add(stringBuilder.ToString());
        return list;
    }

    private static readonly char[] QuoteTriggers = ['/', '.', '"'];
}
