/*
 * Splits hardware import files into a list to import and a list to skip, pairing an XML file with
 * an AML file when their directory and base name agree. StripHwConfigSuffix produces the pairing
 * key, and the preferAml flag chooses which side of a pair is skipped. Unpaired files are always
 * imported.
 */
namespace App.MultiLingual
{
    #region Imports

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    #endregion


    /// <summary>
    /// Pairs hardware-configuration XML files with AML files of the same name and keeps one of each pair.
    /// </summary>
    internal static class ProjectFileSorter
    {
        #region Constants

        internal const String HwConfigSuffix = "_HwConfig.xml";
        internal const String AmlExtension = ".aml";

        #endregion


        #region Methods

        internal static SortResult SortImportFiles(IEnumerable<String> xmlFiles, IEnumerable<String> amlFiles, Boolean preferAml)
        {
            // Both inputs are materialised once, because each list is iterated and also turned
            // into a key set.
            List<String> xmlList = xmlFiles.ToList();
            List<String> amlList = amlFiles.ToList();
            HashSet<String> xmlKeys = new HashSet<String>(xmlList.Select(f => StripHwConfigSuffix(f)), StringComparer.OrdinalIgnoreCase);
            HashSet<String> amlKeys = new HashSet<String>(amlList.Select(f => StripHwConfigSuffix(f)), StringComparer.OrdinalIgnoreCase);

            SortResult result = new SortResult();
            foreach (String file in xmlList)
            {
                // With preferAml, "C:\p\Station_HwConfig.xml" and "C:\p\Station.aml" share the key
                // "C:\p\Station", so the XML is skipped; without it the AML is skipped instead.
                if (preferAml && amlKeys.Contains(StripHwConfigSuffix(file)))
                {
                    result.GetSkipped().Add(file);
                }
                else
                {
                    // XML entries come first in the result, then AML entries, each group in input
                    // order.
                    result.Files.Add(new ImportFile(file, "xml"));
                }
            }

            foreach (String file in amlList)
            {
                if (!preferAml && xmlKeys.Contains(StripHwConfigSuffix(file)))
                {
                    result.GetSkipped().Add(file);
                }
                else
                {
                    result.Files.Add(new ImportFile(file, "cax"));
                }
            }

            return result;
        }


        /// <summary>
        /// Removes a trailing "_HwConfig.xml" (ignoring case) if present, or else just the
        /// extension, then puts the directory back, so a plain "Station.xml" also pairs with
        /// "Station.aml".
        /// </summary>
        internal static String StripHwConfigSuffix(String path)
        {
            String name = Path.GetFileName(path);
            if (name.EndsWith(HwConfigSuffix, StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - HwConfigSuffix.Length);
            }
            else
            {
                name = Path.GetFileNameWithoutExtension(name);
            }

            // GetDirectoryName returns null for a root path; the empty string keeps null out of
            // Path.Combine.
            return Path.Combine(Path.GetDirectoryName(path) ?? String.Empty, name);
        }

        #endregion


        #region Nested Types

        /// <summary>
        /// Format is "xml" or "cax", as set by SortImportFiles.
        /// </summary>
        internal sealed class ImportFile
        {
            #region Constructors

            internal ImportFile(String filePath, String format)
            {
                this.FilePath = filePath;
                this.Format = format;
            }

            #endregion


            #region Properties

            internal String FilePath { get; }

            internal String Format { get; }

            #endregion
        }


        internal sealed class SortResult
        {
            #region Fields

            private readonly List<String> skipped = new List<String>();

            #endregion


            #region Properties

            internal List<ImportFile> Files { get; } = new List<ImportFile>();

            #endregion


            #region Methods

            /// <summary>
            /// Hands out the live list, so callers such as SortImportFiles add to it directly.
            /// </summary>
            internal List<String> GetSkipped()
            {
                return this.skipped;
            }

            #endregion
        }

        #endregion
    }
}
