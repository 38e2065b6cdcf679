/*
 * Builds case-insensitive sets of names from the files and subfolders of a folder, so callers can
 * test whether a name is already present regardless of letter case. Names come from several
 * places: file names, file names with a trailing version suffix removed, and the Name entry under
 * the first AttributeList of XML files. Quoted block headers in source text and, for .udt files,
 * the result of BlockNameReader.ExtractBlockName also contribute names. CollectUdtNames builds on
 * CollectXmlNames, and the other collectors share only the static regexes and ReadXmlElementName.
 * Read and parse failures inside ReadXmlElementName and ReadSourceBlockNames yield no name instead
 * of an exception, while errors from Directory.GetFiles are not caught.
 */
namespace App.MultiLingual
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Xml;

    using FunctionChartExport;

    #endregion


    /// <summary>
    /// Collects the names of blocks, types and tag tables found in export folders.
    /// </summary>
    internal static class BlockNameIndex
    {
        #region Fields

        /// <summary>
        /// Matches a name that ends in an underscore, then FB, DB, OB or FC in any case, then
        /// digits only; group 1 is everything before that underscore, so "Motor_FB12" gives
        /// "Motor".
        /// </summary>
        private static readonly Regex VersionSuffixPattern = new Regex(
            "^(.+)_(FB|DB|OB|FC)\\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Multiline makes ^ match at each line start, so every block header in a source file is
        /// found, even after leading spaces or tabs. Only a name in double quotes is captured:
        /// FUNCTION_BLOCK "Valve" yields Valve, while an unquoted name is not matched.
        /// </summary>
        private static readonly Regex SourceBlockPattern = new Regex(
            "^[ \\t]*(?:FUNCTION_BLOCK|DATA_BLOCK|ORGANIZATION_BLOCK|FUNCTION)[ \\t]+\"([^\"]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// The file kinds that CollectBlockNames scans; .s7dcl files contribute only their file
        /// names because no content reader is applied to them.
        /// </summary>
        private static readonly String[] BlockFilePatterns = { "*.xml", "*.s7dcl", "*.scl", "*.db" };

        /// <summary>
        /// The extensions HasSupportedExtension accepts, compared ignoring case; this set includes
        /// .s7res, which BlockFilePatterns does not scan.
        /// </summary>
        private static readonly HashSet<String> SupportedExtensions =
            new HashSet<String>(StringComparer.OrdinalIgnoreCase) { ".xml", ".s7dcl", ".s7res", ".scl", ".db" };

        #endregion


        #region Methods

        /// <summary>
        /// Path.GetExtension keeps the dot, so "Main.SCL" gives ".SCL", which the case-insensitive
        /// set accepts; a name without an extension gives an empty string and therefore false.
        /// </summary>
        internal static Boolean HasSupportedExtension(String fileName)
        {
            return SupportedExtensions.Contains(Path.GetExtension(fileName));
        }


        /// <summary>
        /// Each file adds its bare file name and the same name with the version suffix stripped, so
        /// both "Motor_FB12" and "Motor" become lookups. XML files also add their SW.Blocks.
        /// element name, and .scl and .db files add every quoted header. Duplicates collapse in the
        /// case-insensitive set.
        /// </summary>
        internal static HashSet<String> CollectBlockNames(String directory)
        {
            HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (String pattern in BlockFilePatterns)
            {
                foreach (String file in Directory.GetFiles(directory, pattern))
                {
                    String name = Path.GetFileNameWithoutExtension(file);
                    names.Add(name);
                    names.Add(StripVersionSuffix(name));
                    // Lower-cased so that the equality checks below also cover upper-case
                    // extensions such as .XML.
                    String extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension == ".xml")
                    {
                        String? xmlName = ReadXmlElementName(file, "SW.Blocks.");
                        if (xmlName != null)
                        {
                            names.Add(xmlName);
                        }
                    }
                    else if (extension == ".scl" || extension == ".db")
                    {
                        foreach (String sourceName in ReadSourceBlockNames(file))
                        {
                            names.Add(sourceName);
                        }
                    }
                }
            }

            return names;
        }


        /// <summary>
        /// Scans only files directly in the directory. XML files use the wider "SW." prefix, so any
        /// element type starting with it contributes a name; .xlsx files contribute only their file
        /// names.
        /// </summary>
        internal static HashSet<String> CollectXmlNames(String directory)
        {
            HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (String file in Directory.GetFiles(directory, "*.xml"))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
                String? xmlName = ReadXmlElementName(file, "SW.");
                if (xmlName != null)
                {
                    names.Add(xmlName);
                }
            }

            foreach (String file in Directory.GetFiles(directory, "*.xlsx"))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
            }

            return names;
        }


        /// <summary>
        /// Starts from the CollectXmlNames set, then adds each .udt file name plus the name
        /// ExtractBlockName finds in that file's text.
        /// </summary>
        internal static HashSet<String> CollectUdtNames(String directory)
        {
            HashSet<String> names = CollectXmlNames(directory);
            foreach (String file in Directory.GetFiles(directory, "*.udt"))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
                String? udtName = null;
                // Only an IOException from reading the file is swallowed; the file name added
                // above stays in the set either way.
                try
                {
                    udtName = BlockNameReader.ExtractBlockName(File.ReadAllText(file));
                }
                catch (IOException)
                {
                }

                // A null or empty result adds nothing; the null-forgiving operator below relies on
                // this check.
                if (!String.IsNullOrEmpty(udtName))
                {
                    names.Add(udtName!);
                }
            }

            return names;
        }


        /// <summary>
        /// Works like the XML part of CollectXmlNames but walks every subfolder; .xlsx files are
        /// not included here.
        /// </summary>
        internal static HashSet<String> CollectRecursiveXmlNames(String directory)
        {
            HashSet<String> names = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
            foreach (String file in Directory.GetFiles(directory, "*.xml", SearchOption.AllDirectories))
            {
                names.Add(Path.GetFileNameWithoutExtension(file));
                String? xmlName = ReadXmlElementName(file, "SW.");
                if (xmlName != null)
                {
                    names.Add(xmlName);
                }
            }

            return names;
        }


        /// <summary>
        /// Returns only the names of immediate subfolders, without their paths, compared ignoring
        /// case.
        /// </summary>
        internal static HashSet<String> ListFolderNames(String directory)
        {
            return new HashSet<String>(Directory.GetDirectories(directory).Select(d => Path.GetFileName(d)), StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Counts files at any depth, so a tree that holds only empty subfolders is reported as
        /// empty.
        /// </summary>
        internal static Boolean IsDirectoryEmpty(String directory)
        {
            return !Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any();
        }


        /// <summary>
        /// Returns the name unchanged when no suffix matches. The greedy group takes the longest
        /// prefix, so "A_FB1_DB2" gives "A_FB1" and "motor_fc3" gives "motor".
        /// </summary>
        internal static String StripVersionSuffix(String name)
        {
            Match match = VersionSuffixPattern.Match(name);
            return match.Success ? match.Groups[1].Value : name;
        }


        /// <summary>
        /// Compares the upper-cased name, so "sfb4" and "SFB4" both count; null or empty is never a
        /// system name.
        /// </summary>
        internal static Boolean IsSystemBlockName(String? name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            String upper = name!.ToUpperInvariant();
            return upper.StartsWith("SFC", StringComparison.Ordinal) || upper.StartsWith("SFB", StringComparison.Ordinal)
                   || upper.StartsWith("SSC", StringComparison.Ordinal) || upper.StartsWith("SSB", StringComparison.Ordinal);
        }


        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars reports for the current
        /// platform with an underscore, keeping the length. An empty input becomes a single
        /// underscore, so the result is never empty.
        /// </summary>
        internal static String SanitizeFileName(String fileName)
        {
            if (String.IsNullOrEmpty(fileName))
            {
                return "_";
            }

            Char[] invalidChars = Path.GetInvalidFileNameChars();
            return new String(fileName.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        }


        /// <summary>
        /// Reads the Name attribute of the first element whose name starts with <paramref name="elementPrefix" />;
        /// null when there is none or the file cannot be read.
        /// </summary>
        internal static String? ReadXmlElementName(String fileName, String elementPrefix)
        {
            // Finds the first element whose local name starts with the prefix, then the next
            // AttributeList element after it in document order, then a Name element exactly one
            // level below that AttributeList. The first such Name ends the scan.
            try
            {
                // Prohibiting DTDs makes a file with a DOCTYPE throw XmlException, which the catch
                // below turns into null.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    IgnoreComments = true,
                    IgnoreWhitespace = true
                };
                using (XmlReader reader = XmlReader.Create(fileName, settings))
                {
                    Boolean inElement = false;
                    // -1 means no AttributeList has been seen yet. Once it is set, only a Name at
                    // that depth plus one matches, so deeper Name elements are passed over.
                    Int32 attributeListDepth = -1;
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        if (!inElement)
                        {
                            if (reader.LocalName.StartsWith(elementPrefix, StringComparison.Ordinal))
                            {
                                inElement = true;
                            }
                        }
                        else if (attributeListDepth < 0)
                        {
                            if (reader.LocalName == "AttributeList")
                            {
                                attributeListDepth = reader.Depth;
                            }
                        }
                        else if (reader.LocalName == "Name" && reader.Depth == attributeListDepth + 1)
                        {
                            // ReadElementContentAsString throws XmlException when Name has child
                            // elements, which ends in null; whitespace-only text also gives null.
                            String name = reader.ReadElementContentAsString().Trim();
                            return name.Length > 0 ? name : null;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
            {
            }

            return null;
        }


        /// <summary>
        /// Returns the quoted names of every block header in the file, or an empty array when the
        /// file cannot be read; ToArray evaluates all matches before returning.
        /// </summary>
        private static IEnumerable<String> ReadSourceBlockNames(String fileName)
        {
            String text;
            try
            {
                text = File.ReadAllText(fileName);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Array.Empty<String>();
            }

            return SourceBlockPattern.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        #endregion
    }
}
