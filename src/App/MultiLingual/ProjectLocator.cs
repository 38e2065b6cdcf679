/*
 * Finds where an exported screen tree starts by walking a path up to the highest folder whose name
 * is in KnownScreenNames. It also compares folder segments against expected item paths, treating a
 * sanitized disk name as equal to the other name. For cached JSON files it streams out a few
 * top-level string properties, which ReadScreenName and ReadTagTableName use to accept only files
 * with the expected format marker. Read failures in the JSON helpers give null or an empty or
 * partial dictionary rather than exceptions.
 */
namespace App.MultiLingual
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using Newtonsoft.Json;

    #endregion


    /// <summary>
    /// Locates the root of exported screen folders and reads the metadata of cached screen files.
    /// </summary>
    internal static class ProjectLocator
    {
        #region Constants

        internal const String ScreensFolderName = "Screens";

        #endregion


        #region Fields

        /// <summary>
        /// Folder names that mark an exported tree; IsKnownScreen matches them ignoring case.
        /// </summary>
        internal static readonly String[] KnownScreenNames =
        {
            ScreensFolderName, ExportFormat.ScreenFolderName, "Scripts", ObjectFiles.HmiTagsFolder, "Connections", "Alarms", "Logs", "Cycles",
            TextLibraryFiles.TextAndGraphicListsFolder
        };

        #endregion


        #region Methods

        internal static Boolean IsKnownScreen(String directoryName)
        {
            return KnownScreenNames.Any(p => String.Equals(p, directoryName, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Finds the folder above the topmost known folder on the parent chain, or the folder itself when it
        /// holds a known folder; null otherwise.
        /// </summary>
        internal static ProjectRoot? FindProjectRoot(String path)
        {
            // DirectoryInfo does not require the folder to exist, so the upward walk also works
            // for paths not on disk.
            DirectoryInfo? start = new DirectoryInfo(Path.GetFullPath(path));
            List<DirectoryInfo> chain = new List<DirectoryInfo>();
            for (DirectoryInfo? d = start; d != null; d = d.Parent)
            {
                // Inserting at the front orders the chain from the filesystem root down to the
                // given folder.
                chain.Insert(0, d);
            }

            // Starts at 1 so that a parent chain[i - 1] always exists, and scanning from the top
            // returns the highest known folder. For ".../exp/Screens/Main/Sub" the root is
            // ".../exp" and the segments are Screens, Main, Sub.
            for (Int32 i = 1; i < chain.Count; i++)
            {
                if (IsKnownScreen(chain[i].Name))
                {
                    return new ProjectRoot(chain[i - 1].FullName, chain.Skip(i).Select(d => d.Name).ToList());
                }
            }

            // When no known folder is on the chain, the given folder itself becomes the root, with
            // no segments, only if it exists and contains a subfolder with a known name.
            String ancestor = chain[chain.Count - 1].FullName;
            return Directory.Exists(ancestor) && KnownScreenNames.Any(p => Directory.Exists(Path.Combine(ancestor, p)))
                ? new ProjectRoot(ancestor, new List<String>())
                : null;
        }


        /// <summary>
        /// Checks that <paramref name="path" /> and the root's segments agree on their common length; the
        /// segments beyond <paramref name="path" /> are handed back in <paramref name="rest" />.
        /// </summary>
        internal static Boolean TryMatchRelativePath(ProjectRoot root, IReadOnlyList<String> path, out List<String> rest)
        {
            // For root segments Screens, A, B: the path Screens, A gives true with rest B, and
            // Screens, X gives false. A path at least as long as the segments gives true with an
            // empty rest.
            rest = new List<String>();
            Int32 count = Math.Min(root.Segments.Count, path.Count);
            for (Int32 i = 0; i < count; i++)
            {
                if (!String.Equals(root.Segments[i], path[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            if (root.Segments.Count > path.Count)
            {
                rest = root.Segments.Skip(path.Count).ToList();
            }

            return true;
        }


        /// <summary>
        /// The folder names between <paramref name="folderName" /> and the last path element of
        /// <paramref name="dir" />; the given items when the folder is not on the path or the names match them.
        /// </summary>
        internal static List<String> GetFolderScopedItems(String dir, String folderName, IList<String> items)
        {
            // Splitting on both separator kinds and dropping empty entries leaves just the folder
            // names.
            string[] parts = Path.GetFullPath(dir).Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            Int32 anchor = -1;
            // The last element is left out of the search, and the first match from the left is
            // used.
            for (Int32 i = 0; i < parts.Length - 1; i++)
            {
                if (String.Equals(parts[i], folderName, StringComparison.OrdinalIgnoreCase))
                {
                    anchor = i;
                    break;
                }
            }

            if (anchor < 0)
            {
                return items.ToList();
            }

            // Takes the parts after the anchor up to but not including the last one:
            // ".../Screens/G/S/Leaf" with folderName "Screens" gives G, S. When items match these
            // names, the caller's own spelling is returned instead.
            List<String> scoped = parts.Skip(anchor + 1).Take(parts.Length - anchor - 2).ToList();
            return SequencesMatch(items, scoped) ? items.ToList() : scoped;
        }


        internal static Boolean SequencesMatch(IList<String> first, IList<String> second)
        {
            // Two empty lists match, and lists of different counts never do.
            return first.Count == second.Count
                   && first.Zip(second, (a, p) => NamesEqualOrAlias(a, p)).All(b => b);
        }


        internal static Boolean NamesEqualOrAlias(String diskName, String tiaName)
        {
            // Compares ignoring case; the first name also counts as equal once passed through
            // ScreenFile.SanitizeFileName.
            return String.Equals(diskName, tiaName, StringComparison.OrdinalIgnoreCase)
                   || String.Equals(ScreenFile.SanitizeFileName(diskName), tiaName, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Streams the file and keeps the string values of the requested top-level properties,
        /// keyed by exact property name. It stops once it holds as many values as names were
        /// requested. Numbers, booleans and nulls are ignored. A file that does not start with an
        /// object yields an empty dictionary, and on a parse or access error whatever was found
        /// before it is returned.
        /// </summary>
        internal static Dictionary<String, String> ReadJsonProperties(String fileName, params String[] names)
        {
            Dictionary<String, String> found = new Dictionary<String, String>(StringComparer.Ordinal);
            try
            {
                using StreamReader file = File.OpenText(fileName);
                using JsonTextReader reader = new JsonTextReader(file);
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                {
                    return found;
                }

                while (found.Count < names.Length && reader.Read())
                {
                    // An end token at depth 0 means the top-level object has closed.
                    if (reader.TokenType == JsonToken.EndObject && reader.Depth == 0)
                    {
                        break;
                    }

                    // Depth 1 limits the match to properties of the top-level object.
                    if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1)
                    {
                        continue;
                    }

                    String key = (String)reader.Value!;
                    if (!reader.Read())
                    {
                        break;
                    }

                    // Skip moves past the whole nested value, so its inner properties are never
                    // taken for top-level ones.
                    if (reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
                    {
                        reader.Skip();
                    }
                    else if (reader.TokenType == JsonToken.String && names.Contains(key, StringComparer.Ordinal))
                    {
                        // A repeated key overwrites the earlier value while the scan is still
                        // running.
                        found[key] = (String)reader.Value!;
                    }
                }
            }
            catch (JsonException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return found;
        }


        /// <summary>
        /// Reads the screen name within a full screen JSON (the file name when it names none); null on anything unexpected.
        /// </summary>
        internal static String? ReadScreenName(String fileName)
        {
            // The format must equal ScreenFile.FormatIdentifier exactly; a missing or empty screen
            // property falls back to the file name without extension.
            Dictionary<String, String> props = ReadJsonProperties(fileName, "format", "screen");
            if (!props.TryGetValue("format", out String? format) || format != ScreenFile.FormatIdentifier)
            {
                return null;
            }

            return props.TryGetValue("screen", out String? screen) && screen.Length > 0 ? screen : Path.GetFileNameWithoutExtension(fileName);
        }


        /// <summary>
        /// Reads the TagTable name from a cached objects file; null for non-tag-table or unexpected content.
        /// </summary>
        internal static String? ReadTagTableName(String fileName)
        {
            // All three checks must pass: format equals ObjectFiles.ObjectsFormat, kind equals
            // ObjectFiles.TagTableKind, and name is present and non-empty.
            Dictionary<String, String> props = ReadJsonProperties(fileName, "format", "kind", "name");
            return props.TryGetValue("format", out String? format) && format == ObjectFiles.ObjectsFormat
                   && props.TryGetValue("kind", out String? kind) && kind == ObjectFiles.TagTableKind && props.TryGetValue("name", out String? name)
                   && name.Length > 0 ? name : null;
        }

        #endregion


        #region Nested Types

        internal sealed class ProjectRoot
        {
            #region Constructors

            internal ProjectRoot(String root, List<String> segments)
            {
                this.Root = root;
                this.Segments = segments;
            }

            #endregion


            #region Properties

            /// <summary>
            /// The folder above the known folder, or the given folder itself when it was found
            /// through a known subfolder.
            /// </summary>
            internal String Root { get; }

            /// <summary>Folder names from the known folder down to the located folder.</summary>
            internal List<String> Segments { get; }

            #endregion
        }

        #endregion
    }
}
