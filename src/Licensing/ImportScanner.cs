/*
 * Turns import requests, folders and path lists into (path, item estimate) pairs and item totals.
 * Each file's estimate comes from GetFileWeight: .scl, .db and .udt sources are read and their
 * object header lines are counted, with a floor of 1, while any other file counts 1. Folder walks
 * go through the ImportExtensions filter, so only those six extensions are picked up there, but
 * paths named directly are weighted whatever their extension. CollectImportItems and CollectPaths
 * turn any exception into a null result instead of a partial list, and CountImportItems maps that
 * null to 11 before the pairs reach QuotaTracker.PlannedCost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using TiaOpennessWrapper.Interop;

namespace Licensing
{
    /// <summary>
    /// Estimates how many items a batch import will process.
    /// An SCL source (.scl/.db/.udt) counts one item per SCL object header it
    /// declares (at least 1); every other supported import file counts as 1.
    /// </summary>
    internal static class ImportScanner
    {
        /// <summary>
        /// Compared against lowercased Path.GetExtension results, so "Main.SCL" matches, while
        /// "chart.cfc.xml" is seen only as ".xml".
        /// </summary>
        private static readonly string[] ImportExtensions = { ".xml", ".scl", ".db", ".udt", ".s7dcl", ".xlsx" };

        // Matches the start of an SCL / STL logic object: a line whose first token
        // is one of the object keywords.
        private static readonly Regex SclHeaderRegex = new Regex(
            @"^[ \t]*(FUNCTION_BLOCK|DATA_BLOCK|ORGANIZATION_BLOCK|FUNCTION|TYPE)\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

        internal const int DefaultLimit = 10;

        /// <summary>
        /// Item estimate for ONE import path, chosen by the file's extension.
        /// </summary>
        internal static int GetFileWeight(string path)
        {
            // GetExtension yields only the last dotted suffix, or empty when there is none, and
            // lowercasing makes the switch case-insensitive; a path with no extension lands in
            // default and counts 1.
            string extension = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
            switch (extension)
            {
                case ".scl":
                case ".db":
                case ".udt":
                    // Example: a file with one FUNCTION_BLOCK header and one DATA_BLOCK header
                    // gives 2, and a file with no header lines gives 0, which is raised to 1 here.
                    return Math.Max(1, CountSclObjects(path));
                case ".xml":
                case ".s7dcl":
                case ".xlsx":
                    return 1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Item estimate for all supported import files in <paramref name="path"/>,
        /// walking ALL nested subfolders when <paramref name="recursive"/> is true.
        /// </summary>
        internal static int CountSupportedFiles(string path, bool recursive)
        {
            // A missing folder yields 0 rather than an exception, but errors raised while
            // enumerating are not caught in this method.
            if (!Directory.Exists(path))
            {
                return 0;
            }

            SearchOption searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            int total = 0;

            // Uses the same extension filter and weighting as AddImportFilesFromFolder but sums
            // the weights; two .xml files plus an .scl with three headers total 5.
            foreach (string candidate in Directory.EnumerateFiles(path, "*.*", searchOption))
            {
                string extension = (Path.GetExtension(candidate) ?? string.Empty).ToLowerInvariant();
                if (Array.IndexOf(ImportExtensions, extension) < 0)
                {
                    continue;
                }

                total += GetFileWeight(candidate);
            }

            return total;
        }

        /// <summary>
        /// Item estimate for an import request: the weight of the files the
        /// request resolves to, or 11 when they could not be resolved.
        /// </summary>
        internal static int CountImportItems(string method, object parameters)
        {
            IReadOnlyList<KeyValuePair<string, int>> files = CollectImportItems(method, parameters);
            // An empty list from an unknown method or a missing file is not null, so it still goes
            // to PlannedCost; only a failure while resolving yields 11.
            return files == null ? 11 : QuotaTracker.PlannedCost(files);
        }

        /// <summary>
        /// Resolves the files an import request refers to: returns
        /// (path, item estimate) pairs, or null when resolving them failed.
        /// </summary>
        internal static IReadOnlyList<KeyValuePair<string, int>> CollectImportItems(
            string method,
            object parameters)
        {
            // An exception anywhere in the switch, from the binder calls or from file-system
            // enumeration, discards the files gathered so far.
            try
            {
                var files = new List<KeyValuePair<string, int>>();

                // Method names match case-sensitively, and an unrecognized method falls through
                // every case, so the result is an empty list.
                switch (method)
                {
                    case "ImportXmlFileToTia":
                    {
                        string xmlFilePath = TiaRequestBinder.GetOptionalString(parameters, "xmlFilePath");
                        // An absent or nonexistent path adds nothing, and because the weight comes
                        // from GetFileWeight, an .scl path given here is counted by its headers.
                        if (xmlFilePath != null && File.Exists(xmlFilePath))
                        {
                            files.Add(new KeyValuePair<string, int>(xmlFilePath, GetFileWeight(xmlFilePath)));
                        }
                        break;
                    }
                    case "ImportXmlFolderToTia":
                    {
                        string folderPath = TiaRequestBinder.GetOptionalString(parameters, "folderPath");
                        bool recursive = TiaRequestBinder.GetOptionalBool(parameters, "recursive", true);
                        if (folderPath != null)
                        {
                            // Folder existence is checked inside AddImportFilesFromFolder, which
                            // adds nothing for a missing folder.
                            AddImportFilesFromFolder(files, folderPath, recursive);
                        }
                        break;
                    }
                    case "ImportXlsxFileToTia":
                    {
                        string xlsxFilePath = TiaRequestBinder.GetOptionalString(parameters, "xlsxFilePath");
                        if (xlsxFilePath != null && File.Exists(xlsxFilePath))
                        {
                            // Fixed weight of 1, the same value GetFileWeight gives an .xlsx file.
                            files.Add(new KeyValuePair<string, int>(xlsxFilePath, 1));
                        }
                        break;
                    }
                    case "ImportCfcChartsToTia":
                    {
                        string[] paths = TiaRequestBinder.GetOptionalStringArray(parameters, "paths");
                        // Each entry is tried first as a folder and then as a file; entries that
                        // are neither are skipped, and a file reached through two entries is added
                        // twice.
                        foreach (string p in paths)
                        {
                            if (Directory.Exists(p))
                            {
                                // Folders are searched through all subfolders for names ending in
                                // .cfc.xml, each counting 1; a file entry also counts 1, whatever
                                // its extension.
                                foreach (string cfc in Directory.GetFiles(p, "*.cfc.xml", SearchOption.AllDirectories))
                                {
                                    files.Add(new KeyValuePair<string, int>(cfc, 1));
                                }
                            }
                            else if (File.Exists(p))
                            {
                                files.Add(new KeyValuePair<string, int>(p, 1));
                            }
                        }
                        break;
                    }
                    case "ImportXlsxFolderToTia":
                    {
                        string folderPath = TiaRequestBinder.GetOptionalString(parameters, "folderPath");
                        if (folderPath != null && Directory.Exists(folderPath))
                        {
                            // Always recursive here, unlike the XML folder case, and only .xlsx
                            // names are collected.
                            foreach (string xlsx in Directory.GetFiles(folderPath, "*.xlsx", SearchOption.AllDirectories))
                            {
                                files.Add(new KeyValuePair<string, int>(xlsx, 1));
                            }
                        }
                        break;
                    }
                }

                return files;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves raw paths into (path, item estimate) pairs: blank entries are skipped, folders
        /// are walked recursively through the extension filter, existing files are weighted by
        /// GetFileWeight whatever their extension, and other entries are dropped. A null sequence
        /// throws on enumeration, and that exception, like any other, makes the result null.
        /// </summary>
        internal static IReadOnlyList<KeyValuePair<string, int>> CollectPaths(IEnumerable<string> sourcePaths)
        {
            try
            {
                var files = new List<KeyValuePair<string, int>>();

                foreach (string raw in sourcePaths)
                {
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        continue;
                    }

                    if (Directory.Exists(raw))
                    {
                        AddImportFilesFromFolder(files, raw, true);
                    }
                    else if (File.Exists(raw))
                    {
                        files.Add(new KeyValuePair<string, int>(raw, GetFileWeight(raw)));
                    }
                }

                return files;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Appends to the caller's list instead of returning a new one; because EnumerateFiles is
        /// lazy, an error partway through leaves the earlier entries appended and propagates to the
        /// caller's catch.
        /// </summary>
        private static void AddImportFilesFromFolder(
            List<KeyValuePair<string, int>> files,
            string folder,
            bool recursive)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }

            SearchOption option = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            foreach (string candidate in Directory.EnumerateFiles(folder, "*.*", option))
            {
                string extension = (Path.GetExtension(candidate) ?? string.Empty).ToLowerInvariant();
                if (Array.IndexOf(ImportExtensions, extension) < 0)
                {
                    continue;
                }

                files.Add(new KeyValuePair<string, int>(candidate, GetFileWeight(candidate)));
            }
        }

        /// <summary>
        /// Counts the logic objects an SCL document declares: the number of
        /// FUNCTION_BLOCK / FUNCTION / DATA_BLOCK / ORGANIZATION_BLOCK / TYPE
        /// object headers. Returns 1 when the file cannot be read.
        /// </summary>
        private static int CountSclObjects(string path)
        {
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch
            {
                // An unreadable file counts as one item instead of failing the whole estimate.
                return 1;
            }

            // The regex matches per line and ignores case, so a lowercase "function" header
            // counts, closing lines such as END_FUNCTION_BLOCK do not, and the word boundary stops
            // names like FUNCTIONS from matching.
            var matches = SclHeaderRegex.Matches(text);
            return matches.Count;
        }
    }
}
