using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace App.MultiLingual
{
    /// <summary>Reading HMI screen YAML: only the screen names and the item count are read, without a YAML
    /// library.</summary>
    internal static class ScreenFiles
    {
        /// <summary>A screen is kept as Name.screen.hmi.yml, its other files as Name.screen.Kind.hmi.yml or
        /// Name.screen.Kind.hmi.js.</summary>
        internal const string ScreenYamlSuffix = ".screen.hmi.yml";

        /// <summary>
        /// The Kind part holds letters only, so a kind with digits or dots does not count as a
        /// layout file.
        /// </summary>
        private static readonly Regex ScreenExtensionPattern = new Regex(@"\.screen\.([A-Za-z]+)\.hmi\.(yml|js)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static bool IsScreenYamlFile(string filePath)
        {
            return filePath.EndsWith(ScreenYamlSuffix, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsScreenLayoutFile(string filePath)
        {
            return ScreenExtensionPattern.IsMatch(Path.GetFileName(filePath));
        }

        /// <summary>The screen a file belongs to, from its file name.</summary>
        internal static string GetScreenName(string filePath)
        {
            string name = Path.GetFileName(filePath);
            if (name.EndsWith(ScreenYamlSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return name.Substring(0, name.Length - ScreenYamlSuffix.Length);
            }
            Match pattern = ScreenExtensionPattern.Match(name);
            // The screen name is the part before the match. For example, Main.screen.Events.hmi.js
            // gives Main; any other file falls back to dropping one extension.
            return pattern.Success ? name.Substring(0, pattern.Index) : Path.GetFileNameWithoutExtension(name);
        }

        /// <summary>The screen YAML file a file belongs to (the file itself when it is one).</summary>
        internal static string GetScreenYamlPath(string filePath)
        {
            return Path.Combine(Path.GetDirectoryName(filePath) ?? "", GetScreenName(filePath) + ScreenYamlSuffix);
        }

        /// <summary>The first key below a top-level 'Screens:' node of a YAML document, null when there is none.</summary>
        internal static string GetFirstScreenName(string yaml)
        {
            bool screens = false;
            foreach (string each in YamlLines(yaml))
            {
                string line = each.TrimStart('\uFEFF');
                // A blank or comment line neither opens nor closes the Screens node.
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                int indent = line.Length - line.TrimStart(' ').Length;
                string node = line.Trim();
                if (indent == 0)
                {
                    // Every top-level key resets the flag, so only keys below Screens: are
                    // returned. Any indented key counts, not just the direct children.
                    screens = node == "Screens:";
                }
                else if (screens && node.EndsWith(":", StringComparison.Ordinal))
                {
                    return Unquote(node.Substring(0, node.Length - 1));
                }
            }
            return null;
        }

        /// <summary>The number of screen items in a screen YAML document - the entries of its 'Items:' nodes; groups
        /// (ObjectType HmiGroup) are counted in groupCount instead. Block scalars and comments are skipped.</summary>
        internal static int CountScreenItems(string yaml, out int groupCount)
        {
            groupCount = 0;
            int itemCount = 0;
            // The stack holds (indent, key) pairs for the open mapping keys that have no inline
            // value; the top entry is the parent of the current node.
            List<KeyValuePair<int, string>> stack = new List<KeyValuePair<int, string>>();
            // This is set while the lines of a block scalar (| or >) are being skipped. It ends at
            // the first non-blank line indented no deeper than the key that opened the block.
            int? skipBelowIndent = null;
            // This is the indent of an item that has been opened under Items: but not yet
            // classified. It stays set until its ObjectType is seen, or until a sibling or
            // shallower key shows that it had none.
            int? itemsRootIndent = null;
            foreach (string each in YamlLines(yaml))
            {
                string line = each.TrimStart('\uFEFF');
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                int indent = line.Length - line.TrimStart(' ').Length;
                if (skipBelowIndent != null)
                {
                    if (indent > skipBelowIndent)
                    {
                        continue;
                    }
                    skipBelowIndent = null;
                }
                string node = line.Trim();
                if (node.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                int colon = YamlNodeColon(node);
                if (colon >= 0)
                {
                    string key = Unquote(node.Substring(0, colon));
                    string value = node.Substring(colon + 1).Trim();
                    // Keys at the same or a deeper indent are closed before the parent is looked
                    // at.
                    while (stack.Count > 0 && stack[stack.Count - 1].Key >= indent)
                    {
                        stack.RemoveAt(stack.Count - 1);
                    }
                    // An open item with no ObjectType before the next key at its own level or
                    // shallower still counts as one screen item, never as a group.
                    if (itemsRootIndent != null && indent <= itemsRootIndent)
                    {
                        itemCount++;
                        itemsRootIndent = null;
                    }
                    string parent = stack.Count > 0 ? stack[stack.Count - 1].Value : "";
                    // Only keys without an inline value open an item, so "Items:" followed by
                    // "Foo: bar" is not counted.
                    if (parent == "Items" && value.Length == 0)
                    {
                        itemsRootIndent = indent;
                    }
                    else if (key == "ObjectType" && itemsRootIndent != null && indent > itemsRootIndent)
                    {
                        if (value == "HmiGroup")
                        {
                            groupCount++;
                        }
                        else
                        {
                            itemCount++;
                        }
                        // This closes the item so that nested ObjectType keys, such as those of
                        // child items, are not counted again for it.
                        itemsRootIndent = null;
                    }
                    if (value.Length == 0)
                    {
                        stack.Add(new KeyValuePair<int, string>(indent, key));
                    }
                    else if (value.StartsWith("|", StringComparison.Ordinal) || value.StartsWith(">", StringComparison.Ordinal))
                    {
                        skipBelowIndent = indent;
                    }
                }
            }
            // The last item of the document may still be open with no ObjectType; it counts as one
            // screen item.
            if (itemsRootIndent != null)
            {
                itemCount++;
            }
            return itemCount;
        }

        /// <summary>Whether two key/text dictionaries hold the same keys (ignoring case) with the same texts, line
        /// endings and trailing whitespace aside.</summary>
        internal static bool SameContent(IDictionary<string, string> first, IDictionary<string, string> second)
        {
            if (first.Count != second.Count)
            {
                return false;
            }
            foreach (KeyValuePair<string, string> each in first)
            {
                // This is a linear search for each key, so it takes quadratic time. Keys are
                // compared ignoring case, so when second holds two keys that differ only in case,
                // the first one found is used.
                KeyValuePair<string, string> other = second.FirstOrDefault(o => string.Equals(o.Key, each.Key, StringComparison.OrdinalIgnoreCase));
                if (other.Key == null || NormalizeText(other.Value) != NormalizeText(each.Value))
                {
                    return false;
                }
            }
            return true;
        }

        internal static string NormalizeText(string yaml)
        {
            // A BOM, CR or CRLF line endings, trailing spaces and trailing blank lines are all
            // ignored. For example, "a \r\nb\r\n\r\n" becomes "a\nb".
            return string.Join("\n", yaml.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(each => each.TrimEnd()))
                .TrimEnd('\n');
        }

        /// <summary>Why a screen was not imported: its items are on no layer and its groups cannot be kept in JSON.</summary>
        internal static string BuildSkippedScreenMessage(string document, bool originalKept)
        {
            return "Screen '" + document + "' was not imported: TIA Portal V21.1 leaves its items out of its screen file (they are on no layer - usually a screen written by TIA Import up to 4.11.0), and the JSON file cannot hold its groups of screen items. " +
                "Put the items on a layer in TIA Portal (select them all and choose a layer in their properties), or ungroup them, import the screen as JSON and export it to TIA Portal once (Overwrite All) - then import it again: TIA Portal V21.1 writes the screen with its groups." +
                (originalKept ? " The file of an earlier import was left unchanged." : "");
        }

        /// <summary>The warning for a screen written as JSON instead of YAML because some of its items are on no layer.</summary>
        internal static string BuildNoLayerMessage(string document, int itemCount, int groupCount)
        {
            // The count given as off any layer is items minus groups. For example, 10 items with 3
            // groups gives "7 of its 10 items".
            return string.Format("Screen '{0}': {1} of its {2} items are on no layer, and TIA Portal V21.1 leaves them out of ", document, itemCount - groupCount, itemCount)
                + "its screen file - written as JSON instead. To put them on a layer, write the screen to TIA Portal once with Export HMI to TIA Portal (Overwrite All) - the file of an earlier TIA Import (up to 4.11.0) is the usual cause.";
        }

        /// <summary>The files of a screen in a folder: its Name.screen.hmi.yml and Name.screen.Kind.hmi.yml/js files.</summary>
        internal static List<string> ListScreenFiles(string root, string screenName)
        {
            // The wildcard also matches names that merely begin with the screen name; the later
            // filters keep only real screen files of exactly this screen, ignoring case.
            return Directory.Exists(root)
                ? Directory.GetFiles(root, screenName + ".screen.*")
                    .Where(each => IsScreenYamlFile(each) || IsScreenLayoutFile(each))
                    .Where(each => string.Equals(GetScreenName(each), screenName, StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<string>();
        }

        /// <summary>The colon ending the key of a YAML mapping node, -1 when the node is no key/value node: the key may
        /// be enclosed in matching quotes, and a plain key ends where the colon is followed by a blank or nothing at all.</summary>
        private static int YamlNodeColon(string node)
        {
            if (node.StartsWith("'", StringComparison.Ordinal) || node.StartsWith("\"", StringComparison.Ordinal))
            {
                char quote = node[0];
                int close = node.IndexOf(quote, 1);
                if (close < 0)
                {
                    return -1;
                }
                // A quoted key must be followed directly by a colon. Unlike a plain key, no blank
                // is required after it.
                if (node.Length <= close + 1 || node[close + 1] != ':')
                {
                    return -1;
                }
                return close + 1;
            }
            // A sequence entry ("- Name: x") is not a mapping node here, so its inline key is
            // never seen.
            if (node.StartsWith("- ", StringComparison.Ordinal))
            {
                return -1;
            }
            for (int index = 0; index < node.Length; index++)
            {
                if (node[index] == ':' && (index + 1 == node.Length || node[index + 1] == ' '))
                {
                    return index;
                }
            }
            return -1;
        }

        private static string Unquote(string key)
        {
            string unquoted = key.Trim();
            if (unquoted.Length >= 2 && ((unquoted[0] == '\'' && unquoted[unquoted.Length - 1] == '\'')
                                         || (unquoted[0] == '"' && unquoted[unquoted.Length - 1] == '"')))
            {
                unquoted = unquoted.Substring(1, unquoted.Length - 2);
                // The doubled '' is undone only for single quotes. Escapes inside double quotes
                // are kept as they stand.
                if (key.Trim()[0] == '\'')
                {
                    unquoted = unquoted.Replace("''", "'");
                }
            }
            return unquoted;
        }

        private static string[] YamlLines(string yaml)
        {
            return yaml.Replace("\r\n", "\n").Split('\n');
        }
    }

    internal static class YamlKeyReader
    {
        /// <summary>The first top-level key of a YAML file, without a YAML library - it says which kind of objects a
        /// file holds ('HmiCommonTags:', 'Functions:', 'Screens:', ...). Null when there is none.</summary>
        internal static string ReadTopLevelKey(string filePath)
        {
            try
            {
                using (StreamReader reader = new StreamReader(filePath, Encoding.UTF8, true))
                {
                    string line;
                    // Only the first 200 lines are read. A file whose first top-level key comes
                    // later gives null.
                    for (int read = 0; read < 200 && (line = reader.ReadLine()) != null; read++)
                    {
                        if (line.Length == 0 || line[0] == '#' || char.IsWhiteSpace(line[0]))
                        {
                            continue;
                        }
                        int colon = line.IndexOf(':');
                        // The first unindented line that is not a comment decides the result: when
                        // it holds no colon, or starts with one, the result is null and later
                        // lines are not read.
                        return colon > 0 ? line.Substring(0, colon).Trim() : null;
                    }
                }
            }
            catch (IOException)
            {
                // An unreadable file has no key.
            }
            catch (UnauthorizedAccessException)
            {
                // An unreadable file has no key.
            }
            return null;
        }
    }
}
