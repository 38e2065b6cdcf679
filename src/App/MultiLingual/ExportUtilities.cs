/*
 * Helpers for exporting a named item as name.xml plus a companion "name files" folder. They read
 * texts from a file or a folder tree, make names usable as file names, and keep the names that
 * appear quoted in given texts. They also copy an export into a target folder only when its
 * content differs. The comparison ignores the first Created element in the XML and checks the
 * companion folder's top-level files byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
namespace App.MultiLingual
{
    internal static class ExportUtilities
    {
        /// <summary>
        /// The source and the target both use this folder name, e.g. "Pump" gives "Pump files".
        /// </summary>
        internal static string ToFilesLabel(string name) => $"{name} files";
        /// <summary>
        /// The texts of the file that <paramref name="path"/> names, or of every file in the folder
        /// it names and its subfolders; nothing when neither exists.
        /// </summary>
        internal static IEnumerable<string> EnumerateStrings(string path)
        {
            // A folder wins over a file of the same path, and its search covers every subfolder; a
            // path that names neither yields an empty sequence.
            IEnumerable<string> files = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories) : File.Exists(path) ? new[] { path } : Enumerable.Empty<string>();
            return files.Select(File.ReadAllText);
        }
        /// <summary>
        /// Each invalid character becomes '_', and trailing dots and spaces are trimmed. For
        /// example, "a/b. " gives "a_b", and a name that trims to nothing gives "_".
        /// </summary>
        internal static string SanitizeFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(name.Length);
            foreach (char c in name)
                builder.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            string result = builder.ToString().TrimEnd('.', ' ');
            return result.Length != 0 ? result : "_";
        }
        /// <summary>
        /// Keeps the non-empty names that occur as a quoted span in any text, matching
        /// case-insensitively. Each name is kept once, in its first-seen order.
        /// </summary>
        internal static List<string> DistinctFileNames(IEnumerable<string> names, IEnumerable<string> texts)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string text in texts) CollectQuotedNames(text, seen);
            return names.Where(name => !string.IsNullOrEmpty(name) && seen.Contains(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        internal static void CollectQuotedNames(string text, ISet<string> names)
        {
            // The opening and closing quotes need not be the same kind. Text between one span's
            // closing quote and the next opening quote counts as a span too: 'a' "b" yields "a", "
            // " and "b".
            int start = -1;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c is not '"' and not '\'' and not '`') continue;
                if (start >= 0)
                {
                    int length = i - start;
                    // A backslash just before the closing quote is dropped, so the text ab\"
                    // yields "ab".
                    if (length > 0 && text[i - 1] == '\\') length--;
                    if (length is > 0 and <= 256) names.Add(text.Substring(start, length));
                }
                start = i + 1;
            }
        }
        /// <summary>
        /// Throws if the source XML is missing. Returns false and changes nothing when the target
        /// already matches; otherwise it replaces the target and returns true.
        /// </summary>
        internal static bool CopyExportIfChanged(string sourceDirectory, string targetDirectory, string name)
        {
            string sourceXml = Path.Combine(sourceDirectory, name + ".xml");
            if (!File.Exists(sourceXml))
                throw new IOException("The export did not write " + name + ".xml");
            string sourceFiles = Path.Combine(sourceDirectory, ToFilesLabel(name));
            string targetXml = Path.Combine(targetDirectory, name + ".xml");
            string targetFiles = Path.Combine(targetDirectory, ToFilesLabel(name));
            if (ExportMatches(sourceXml, sourceFiles, targetXml, targetFiles))
                return false;
            // The old companion folder is deleted before the copy, so no stale files remain. If
            // the source has no folder, the target ends up without one.
            Directory.CreateDirectory(targetDirectory);
            if (Directory.Exists(targetFiles))
                Directory.Delete(targetFiles, recursive: true);
            if (File.Exists(targetXml))
                File.Delete(targetXml);
            if (Directory.Exists(sourceFiles))
                CopyDirectory(sourceFiles, targetFiles);
            File.Copy(sourceXml, targetXml);
            return true;
        }
        /// <summary>
        /// Copies without overwriting, which relies on the target folder having just been deleted.
        /// </summary>
        static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (string directory in Directory.GetDirectories(source))
                CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
        /// <summary>
        /// Elements are matched by local name, so namespaces are ignored. The result is null when
        /// the graphic, its attribute list or its name is absent or blank.
        /// </summary>
        internal static string? ReadGraphicName(string path)
        {
            string? name = XDocument.Load(path).Descendants()
                .FirstOrDefault(element => element.Name.LocalName == "Hmi.Globalization.MultiLingualGraphic")
                ?.Elements().FirstOrDefault(element => element.Name.LocalName == "AttributeList")
                ?.Elements().FirstOrDefault(element => element.Name.LocalName == "Name")
                ?.Value.Trim();
            return !string.IsNullOrEmpty(name) ? name : null;
        }
        /// <summary>
        /// Sorting the file names case-insensitively first lets the two lists be compared pairwise
        /// before the bytes of each same-named file are compared.
        /// </summary>
        static bool ExportMatches(string sourceXml, string sourceFiles, string targetXml, string targetFiles)
        {
            if (!File.Exists(targetXml) || StripCreated(File.ReadAllText(sourceXml)) != StripCreated(File.ReadAllText(targetXml))) return false;
            List<string> left = Directory.Exists(sourceFiles) ? Directory.GetFiles(sourceFiles).Select(Path.GetFileName).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            List<string> right = Directory.Exists(targetFiles) ? Directory.GetFiles(targetFiles).Select(Path.GetFileName).OrderBy(file => file, StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            if (!left.SequenceEqual(right, StringComparer.OrdinalIgnoreCase)) return false;
            return left.All(file => File.ReadAllBytes(Path.Combine(sourceFiles, file)).SequenceEqual(File.ReadAllBytes(Path.Combine(targetFiles, file))));
        }
        /// <summary>
        /// Removes the text from the first opening Created tag through the next closing tag, e.g.
        /// "a&lt;Created&gt;x&lt;/Created&gt;b" gives "ab". If either tag is missing, the text is
        /// returned unchanged.
        /// </summary>
        static string StripCreated(string text) => text.IndexOf("<Created>", StringComparison.Ordinal) is int start && start >= 0 && text.IndexOf("</Created>", start, StringComparison.Ordinal) is int end && end >= 0 ? text.Substring(0, start) + text.Substring(end + "</Created>".Length) : text;
    }
}
