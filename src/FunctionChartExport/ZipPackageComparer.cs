/*
 * Puts a newly written package at its destination unless an equivalent file is already there. To
 * compare, both archives are opened and their core-properties parts are dropped. The entry names
 * must then match exactly, and each entry must be byte-equal or, for .rels parts, equal after
 * normalization. Any read or XML failure counts as "different", so the destination is replaced
 * rather than kept.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace FunctionChartExport;

/// <summary>
/// Places a freshly written package at its destination, keeping the existing
/// file untouched when its content is the same: compare candidate vs existing
/// entries and discard the candidate when equal, otherwise replace the
/// destination (delete + move).
/// </summary>
internal static class ZipPackageComparer
{
    private const string CorePropertiesFolder = "package/services/metadata/core-properties/";

    /// <summary>
    /// Returns Created when there was no destination, Unchanged when the candidate was discarded,
    /// and Replaced when the old file was overwritten.
    /// </summary>
    internal static PackageReplaceResult ReplaceIfChanged(string candidatePath, string targetPath)
    {
        if (!File.Exists(targetPath))
        {
            File.Move(candidatePath, targetPath);
            return PackageReplaceResult.Created;
        }

        // When the contents are equal, the existing file and its timestamps stay as they are, and
        // only the candidate is removed.
        if (AreArchivesEqual(candidatePath, targetPath))
        {
            File.Delete(candidatePath);
            return PackageReplaceResult.Unchanged;
        }

        // File.Move without an overwrite flag throws if the destination exists, so the old file is
        // deleted first.
        File.Delete(targetPath);
        File.Move(candidatePath, targetPath);
        return PackageReplaceResult.Replaced;
    }

    internal static bool AreArchivesEqual(string candidatePath, string targetPath)
    {
        try
        {
            using ZipArchive candidate = ZipFile.OpenRead(candidatePath);
            using ZipArchive existing = ZipFile.OpenRead(targetPath);

            System.Collections.Generic.Dictionary<string, ZipArchiveEntry> cand = ReadEntries(candidate);
            System.Collections.Generic.Dictionary<string, ZipArchiveEntry> exist = ReadEntries(existing);
            // Counts are compared after the core-properties filter, so a differently named .psmdcp
            // part on each side does not cause a mismatch.
            if (cand.Count != exist.Count)
                return false;

            // With equal counts and unique ordinal keys, every candidate name being present means
            // the two name sets are identical.
            if (System.Linq.Enumerable.Any(cand.Keys, name => !exist.ContainsKey(name)))
                return false;

            // The lookup exist[kv.Key] cannot miss, because of the name check above. An
            // XmlException from NormalizeRelations is thrown inside this try.
            return System.Linq.Enumerable.All(cand, kv =>
                AreEntriesEqual(kv.Key, kv.Value, exist[kv.Key]));
        }
        catch (Exception ex) when (ex is IOException or System.IO.InvalidDataException or UnauthorizedAccessException or XmlException)
        {
            // Unreadable, corrupt or locked archives are treated as unequal, which makes
            // ReplaceIfChanged replace the destination.
            return false;
        }
    }

    /// <summary>
    /// The core-properties parts carry metadata that changes on every write;
    /// they are left out of the comparison.
    /// </summary>
    internal static bool IsCorePropertiesPart(string partName)
    {
        // Matches both the docProps/core.xml location and a psmdcp part under
        // package/services/metadata/core-properties/, with or without a leading slash.
        return string.Equals(partName, "docProps/core.xml", StringComparison.OrdinalIgnoreCase)
            || CorePropertiesPattern.IsMatch(partName);
    }

    private static System.Collections.Generic.Dictionary<string, ZipArchiveEntry> ReadEntries(ZipArchive archive) =>
        System.Linq.Enumerable.ToDictionary(
            System.Linq.Enumerable.Where(archive.Entries, e => !IsCorePropertiesPart(e.FullName)),
            e => e.FullName,
            StringComparer.Ordinal);

    private static bool AreEntriesEqual(string partName, ZipArchiveEntry candidateEntry, ZipArchiveEntry existingEntry)
    {
        byte[] left = ReadAllBytes(candidateEntry);
        byte[] right = ReadAllBytes(existingEntry);
        if (System.Linq.Enumerable.SequenceEqual(left, right))
            return true;
        // Only relationship parts get a second, semantic comparison. Any other byte difference
        // means unequal.
        return partName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)
            && NormalizeRelations(left) == NormalizeRelations(right);
    }

    internal static string NormalizeRelations(byte[] content)
    {
        // A leading U+FEFF left by the byte-level UTF-8 decode is removed so that the text starts
        // with the markup.
        System.Collections.Generic.IEnumerable<System.Xml.Linq.XElement>? rels = System.Xml.Linq.XDocument.Parse(
                System.Text.Encoding.UTF8.GetString(content).TrimStart('\uFEFF'))
            .Root?.Elements();
        System.Collections.Generic.IEnumerable<string> relNames = System.Linq.Enumerable.OrderBy(
            System.Linq.Enumerable.Select(rels ?? System.Linq.Enumerable.Empty<System.Xml.Linq.XElement>(), rel =>
            {
                string target = (string?)rel.Attribute("Target") ?? "";
                // For example, "/package/services/metadata/core-properties/abc.psmdcp" becomes the
                // bare folder, so packages whose psmdcp parts have different random names still
                // compare equal.
                if (CorePropertiesPattern.IsMatch(target))
                    target = CorePropertiesFolder;
                // Each relationship becomes "Type Target TargetMode". The Id is left out, so
                // renumbered Ids do not count, and a missing attribute adds empty text.
                return (string?)rel.Attribute("Type") + " " + target + " " + (string?)rel.Attribute("TargetMode");
            }),
            r => r,
            StringComparer.Ordinal);
        // Ordinal sorting makes element order and attribute order irrelevant to the result.
        return string.Join("\n", relNames);
    }

    private static byte[] ReadAllBytes(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using MemoryStream buffer = new();
        // The whole entry is buffered in memory, so the comparison needs about as much memory as
        // the largest entry on each side.
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// A core-properties part name or relationship target:
    /// /package/services/metadata/core-properties/&lt;id&gt;.psmdcp
    /// (matched anchored, case-insensitively).
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex CorePropertiesPattern = new(
        "^/?" + System.Text.RegularExpressions.Regex.Escape(CorePropertiesFolder)
              + @"[^/]+\.psmdcp$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase
        | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

/// <summary>
/// Outcome of ReplaceIfChanged. It tells whether the destination file was newly created, left as it
/// was, or overwritten.
/// </summary>
internal enum PackageReplaceResult
{
    Created,
    Unchanged,
    Replaced
}
