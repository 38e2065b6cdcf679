/*
 * Maps classic HMI export files to object kinds and reads single values from them.
 * ReadRootElementName finds a file's root element, and FindObjectType or GetObjectType turns that
 * into a FolderPattern. RootIndex then locates the pattern's folder inside the file's full path,
 * so GetRootFolder and GetRelativeSegments can split the path around it. ReadElementValue streams
 * a file for one value two levels below the root. The name, number and sibling-screen lookups
 * build on it and reopen the file for each value read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace App.MultiLingual
{
    /// <summary>
    /// Classic HMI object files on disk: which kind of object a file holds,
    /// where its kind's folder starts, and the values read from it.
    /// </summary>
    internal static class ExportFormat
    {
        internal const string ScreenFolderName = "Screen management";

        /// <summary>
        /// One known object kind: its root element name, and its folder path relative to the
        /// export, which may have several segments or end in a fixed file name. IsSelectable is
        /// false only for the two single-file entries.
        /// </summary>
        internal sealed class FolderPattern
        {
            private readonly string rootElementName;
            private readonly string folderPath;
            private readonly bool isSelectable;

            internal FolderPattern(string rootElementName, string folderPath, bool isSelectable)
            {
                this.rootElementName = rootElementName;
                this.folderPath = folderPath;
                this.isSelectable = isSelectable;
            }

            internal string RootElementName
            {
                get { return this.rootElementName; }
            }

            internal string FolderPath
            {
                get { return this.folderPath; }
            }

            internal bool IsSelectable
            {
                get { return this.isSelectable; }
            }

            internal string[] FolderSegments
            {
                // Recomputed on each access. Either slash separates segments, and empty segments
                // from doubled or trailing slashes are dropped, so "Text and graphic lists/Text
                // lists" gives two segments.
                get { return this.FolderPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries); }
            }

            internal string DisplayName
            {
                // The label in messages: the last folder segment, e.g. "Text lists".
                get { return this.FolderSegments.Last(); }
            }
        }

        /// <summary>
        /// All root names are distinct, so a lookup by name finds at most one entry. The last two
        /// entries name a single file rather than a folder.
        /// </summary>
        internal static readonly IReadOnlyList<FolderPattern> KnownObjectTypes = new FolderPattern[]
        {
            new FolderPattern("Hmi.Communication.Connection", "Connections", true),
            new FolderPattern("Hmi.Cycle.Cycle", "Cycles", true),
            new FolderPattern("Hmi.TextGraphicList.TextList", "Text and graphic lists/Text lists", true),
            new FolderPattern("Hmi.TextGraphicList.GraphicList", "Text and graphic lists/Graphic lists", true),
            new FolderPattern("Hmi.Tag.TagTable", "HMI Tags", true),
            new FolderPattern("Hmi.RuntimeScripting.VBScript", "Scripts", true),
            new FolderPattern("Hmi.Screen.ScreenTemplate", ScreenFolderName + "/Templates", true),
            new FolderPattern("Hmi.Screen.ScreenPopup", ScreenFolderName + "/Pop-up screens", true),
            new FolderPattern("Hmi.Screen.ScreenSlidein", ScreenFolderName + "/Slide-in screens", true),
            new FolderPattern("Hmi.Screen.Screen", "Screens", true),
            new FolderPattern("Hmi.Screen.ScreenGlobalElements", ScreenFolderName + "/Global screen.xml", false),
            new FolderPattern("Hmi.Screen.ScreenOverview", ScreenFolderName + "/Screen overview.xml", false),
        };

        internal static FolderPattern FindObjectType(string rootType)
        {
            // Ordinal, case-sensitive match that returns null for a root name not in the list;
            // GetObjectType throws in that case instead.
            return KnownObjectTypes.FirstOrDefault(type => string.Equals(type.RootElementName, rootType, StringComparison.Ordinal));
        }

        internal static FolderPattern GetObjectType(string rootType)
        {
            return FindObjectType(rootType)
                ?? throw new ArgumentException("not a classic HMI object: " + rootType, "rootType");
        }

        /// <summary>
        /// The root element of an exported HMI file, or null when none is
        /// found. Only the first elements are read.
        /// </summary>
        internal static string ReadRootElementName(string path)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                };
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    int scanned = 0;
                    // Only elements are counted, so at most 40 elements are examined. The first
                    // whose local name begins with "Hmi." is taken as the root, whatever its
                    // depth.
                    while (reader.Read() && scanned < 40)
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        scanned++;
                        if (reader.LocalName.StartsWith("Hmi.", StringComparison.Ordinal))
                        {
                            return reader.LocalName;
                        }
                    }
                }
            }
            catch (XmlException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Also reached when the file is unreadable or malformed, or contains a DTD, which the
            // settings prohibit; those exceptions are swallowed above.
            return null;
        }

        /// <summary>
        /// The folder segments between the object type's folder and the file.
        /// </summary>
        internal static List<string> GetRelativeSegments(string path, FolderPattern type)
        {
            // Example: C:\Export\Screens\Sub\Main.xml with the Screens type splits to C:, Export,
            // Screens, Sub, Main.xml. RootIndex gives 2, so the code skips 3 segments and takes 5
            // - 2 - 1 - 1 = 1, giving [Sub]. The file name itself is never included.
            string[] segments = SplitPath(path);
            int rootIndex = RootIndex(segments, type);
            int folderLength = type.FolderSegments.Length;
            // A path without the type's folder yields an empty list, the same as a file placed
            // directly in that folder.
            if (rootIndex < 0)
            {
                return new List<string>();
            }
            return segments.Skip(rootIndex + folderLength)
                .Take(segments.Length - rootIndex - folderLength - 1)
                .ToList();
        }

        internal static string GetDisplayName(string path)
        {
            // Each fallback reopens the file. A value that is blank after trimming counts as
            // missing, and the file name without extension is the last resort.
            return ReadElementValue(path, "Name")
                ?? ReadElementValue(path, "SlideinType")
                ?? Path.GetFileNameWithoutExtension(path);
        }

        internal static int? ReadNumber(string path)
        {
            // TryParse fails on a null or non-numeric value, so a missing or malformed Number
            // element gives null rather than zero.
            if (int.TryParse(ReadElementValue(path, "Number"), out int number))
            {
                return number;
            }
            return null;
        }

        internal static string ReadElementValue(string path, string name)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreComments = true,
                };
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    int rootDepth = -1;
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // Elements before the first "Hmi." element are skipped. That element's
                        // depth becomes the reference for the checks below.
                        if (rootDepth < 0)
                        {
                            if (reader.LocalName.StartsWith("Hmi.", StringComparison.Ordinal))
                            {
                                rootDepth = reader.Depth;
                            }
                            continue;
                        }
                        // Reaching the root's depth or above means the root's content has ended,
                        // so later elements are never searched.
                        if (reader.Depth <= rootDepth)
                        {
                            break;
                        }
                        // Only grandchildren of the root match, as in root > child > Name.
                        // Elements with the same name at any other depth are ignored.
                        if (reader.Depth == rootDepth + 2 && reader.LocalName == name)
                        {
                            string value = reader.ReadElementContentAsString().Trim();
                            return value.Length > 0 ? value : null;
                        }
                    }
                }
            }
            catch (XmlException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return null;
        }

        internal static List<string> FindSiblingScreens(string path)
        {
            // Collects the display names of other Hmi.Screen.Screen files under the same Screens
            // folder tree that share this file's Number but not its display name.
            List<string> names = new List<string>();
            int? number = ReadNumber(path);
            string modelRoot = GetRootFolder(path, GetObjectType("Hmi.Screen.Screen"));
            // A file without a number, a path without a Screens segment, or a missing folder each
            // give an empty list.
            if (!number.HasValue || modelRoot == null || !Directory.Exists(modelRoot))
            {
                return names;
            }
            string owner = GetDisplayName(path);
            foreach (string candidate in Directory.GetFiles(modelRoot, "*.xml", SearchOption.AllDirectories))
            {
                // Full paths are compared ignoring case, so the file itself is skipped even when
                // given in a different relative form or casing.
                if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (ReadRootElementName(candidate) != "Hmi.Screen.Screen")
                {
                    continue;
                }
                // Nullable comparison: a candidate without a number never equals the non-null
                // number here.
                if (ReadNumber(candidate) != number || string.Equals(GetDisplayName(candidate), owner, StringComparison.Ordinal))
                {
                    continue;
                }
                names.Add(GetDisplayName(candidate));
            }
            return names;
        }

        internal static string GetRootFolder(string path, FolderPattern type)
        {
            string[] segments = SplitPath(path);
            int rootIndex = RootIndex(segments, type);
            // Null when the type's folder does not occur before the last segment of the path.
            if (rootIndex < 0)
            {
                return null;
            }
            // The result ends with a separator: for the example above, "C:\Export\Screens\". A full
            // path that begins with the separator (not Windows) keeps it.
            return (Path.GetFullPath(path)[0] == Path.DirectorySeparatorChar ? Path.DirectorySeparatorChar.ToString() : "") + string.Join(Path.DirectorySeparatorChar.ToString(), segments.Take(rootIndex + type.FolderSegments.Length))
                + Path.DirectorySeparatorChar;
        }

        private static string[] SplitPath(string path)
        {
            // Splits the absolute path on both separator characters and drops empty entries. A
            // drive such as C: stays the first segment, while a leading separator is lost;
            // GetRootFolder restores it.
            return Path.GetFullPath(path).Split(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static int RootIndex(string[] segments, FolderPattern type)
        {
            string[] rootSegments = type.FolderSegments;
            // Searches from the right, so the deepest occurrence wins. The start bound leaves at
            // least one segment after the matched folder, so a path that ends at the folder itself
            // does not match. Segments compare ignoring case.
            for (int start = segments.Length - 1 - rootSegments.Length; start >= 0; start--)
            {
                bool match = true;
                for (int i = 0; i < rootSegments.Length && match; i++)
                {
                    match = string.Equals(segments[start + i], rootSegments[i], StringComparison.OrdinalIgnoreCase);
                }
                if (match)
                {
                    return start;
                }
            }
            return -1;
        }
    }
}
