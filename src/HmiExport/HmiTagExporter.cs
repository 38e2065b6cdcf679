/*
 * Exports the HMI software of one device into files under a device folder and reports each step by
 * appending an ExportMessage to a list the caller passes in. Tag tables are walked recursively
 * through their user groups, so the folder nesting mirrors the group nesting. Catalog
 * compositions, runtime settings and text and graphic lists are each written to their own file.
 * Each unit of work adds one success, skip or error to the counters, and its exceptions are caught
 * and logged so that the next unit still runs. Files that a new export replaces or that no longer
 * have content are deleted, and a message is logged for each deletion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exports the HMI software of a single device (user defined HMI
    /// groups included) and adds its messages to the export result.
    /// </summary>
    internal sealed partial class HmiTagExporter
    {
        /// <summary>
        /// Object collections which are read with attribute infos and with
        /// the configured number of read threads.
        /// </summary>
        private static readonly ISet<string> ParallelReadCompositions =
            new HashSet<string>(StringComparer.Ordinal) { "DiscreteAlarms", "AnalogAlarms" };

        private readonly string exportPath;

        private readonly TiaExportOptions options;

        /// <summary>
        /// Shared with the caller and only appended to, so messages from several exporters can end
        /// up in one list.
        /// </summary>
        private readonly List<ExportMessage> messages;

        /// <summary>
        /// Each tag table, catalog entry, runtime settings file or list file adds exactly one to
        /// SuccessCount, ErrorCount or SkippedCount, except catalog entries that are unavailable or
        /// empty, which change no counter.
        /// </summary>
        internal int SuccessCount { get; private set; }
        internal int ErrorCount { get; private set; }

        internal int SkippedCount { get; private set; }

        private const int BatchSize = 200;

        internal HmiTagExporter(string exportPath, TiaExportOptions options, List<ExportMessage> messages)
        {
            this.exportPath = exportPath;
            this.options = options;
            this.messages = messages;
        }

        internal void ExportTagTables(HmiSoftware software, string deviceFolder)
        {
            // A null or empty TagTables option yields a null filter, which means every table is
            // exported; the filter matches names case-sensitively and applies to tables only, so
            // groups are always walked.
            var tableFilter = options.TagTables != null && options.TagTables.Count > 0
                ? new HashSet<string>(options.TagTables, StringComparer.Ordinal)
                : null;

            foreach (var table in software.TagTables)
            {
                if (tableFilter == null || tableFilter.Contains(table.Name))
                {
                    // Top-level tables get an empty path, so their files go directly under the
                    // device folder's tag location.
                    this.ExportTagTable(table, new List<string>(), deviceFolder);
                }
            }

            foreach (var group in software.TagTableGroups)
            {
                // Each group starts its own path with its name, which becomes the first folder
                // level below "HMI Tags".
                this.ExportTagTableGroup(group, new List<string> { group.Name }, deviceFolder, tableFilter);
            }
        }

        private void ExportTagTableGroup(HmiTagTableGroup group, List<string> path, string deviceFolder, ISet<string> only)
        {
            var folder = System.IO.Path.Combine(
                new[] { deviceFolder, "HMI Tags" }.Concat(path.Select(ScreenFile.SanitizeFileName)).ToArray());

            // The folder is created before any table is filtered, so it exists even when no table
            // in the group matches.
            Directory.CreateDirectory(folder);

            foreach (var table in group.TagTables)
            {
                if (only == null || only.Contains(table.Name))
                {
                    this.ExportTagTable(table, path, deviceFolder);
                }
            }

            foreach (var subGroup in group.Groups)
            {
                // Concat builds a new list for each branch, so sibling groups never share path
                // entries; group "A" with subgroup "B" gives path [A, B] and the folder
                // deviceFolder/HMI Tags/A/B.
                this.ExportTagTableGroup(subGroup, path.Concat(new[] { subGroup.Name }).ToList(), deviceFolder, only);
            }
        }

        private void ExportTagTable(HmiTagTable table, List<string> path, string deviceFolder)
        {
            var tableName = table.Name;
            var filePath = ObjectFiles.BuildObjectsFilePath(deviceFolder, path, tableName);

            try
            {
                if (File.Exists(filePath) && !this.options.OverwriteExisting)
                {
                    this.messages.Add(ExportMessage.Info(tableName, "TagTable", "File already exists - skipped"));
                    this.SkippedCount++;
                    return;
                }

                var failed = new List<string>();
                // Each tag is labelled "table/tag" for failure reports, and tags are read with the
                // configured number of threads; names of values that could not be read are
                // collected in failed.
                var rows = this.ReadObjects(table.Tags.ToList(), tag => tableName + "/" + tag.Name,
                    () =>
                    {
                        var reader = new EngineeringObjectReader();
                        reader.UseAttributeInfos = true;
                        // The tag composition "Members" is skipped for every tag.
                        reader.SkippedCompositions.Add("Members");
                        return reader;
                    }, this.options.ReadThreads, failed);

                ScreenFile.WriteScreenFile(filePath, ObjectFiles.CreateObjectsEnvelope("TagTable", this.exportPath, TiaVersionProvider.GetVersion(), rows, tableName, path));
                // After the JSON file is written, a YAML file for the same table in the same
                // folder is deleted if it exists, so the table is not left in two formats.
                this.DeleteObsoleteFile(Path.Combine(Path.GetDirectoryName(filePath), ScreenFile.SanitizeFileName(tableName) + ".hmi.yml"), "replaced by the JSON file, which also holds the PLC tags");

                this.messages.Add(ExportMessage.Success(tableName, "TagTable", filePath,
                    string.Format("Exported to {0} ({1} tags)", filePath, rows.Count)));
                // The table is counted as a success even when some values failed; those failures
                // only produce an extra warning.
                this.AddReadFailures(failed, tableName, "TagTable", filePath);
                this.SuccessCount++;
            }
            catch (Exception exception)
            {
                this.messages.Add(ExportMessage.Error(tableName, "TagTable", exception.Message, exception.ToString(), filePath));
                this.ErrorCount++;
            }
        }

        internal void ExportFilteredObjects(HmiSoftware software, string hmiFolder, Func<ObjectFiles.CatalogEntry, bool> predicate)
        {
            foreach (var entry in ObjectFiles.Catalog.Where(predicate))
            {
                var filePath = Path.Combine(hmiFolder, entry.RelativePath);

                try
                {
                    IEnumerable collection;
                    try
                    {
                        // Compositions that this TIA Portal version lacks throw here; this is
                        // logged as information and the entry is left uncounted rather than
                        // treated as an error.
                        collection = ((IEngineeringObject)software).GetComposition(entry.Name) as IEnumerable;
                    }
                    catch (Exception exception)
                    {
                        this.messages.Add(ExportMessage.Info(entry.Name, entry.Name,
                            "Not available in this TIA Portal version (" + exception.Message + ")"));
                        continue;
                    }

                    // A null composition or one without engineering objects gives an empty list.
                    var objects = (collection?.OfType<IEngineeringObject>().ToList()) ?? new List<IEngineeringObject>();

                    if (objects.Count == 0)
                    {
                        // An empty composition removes its old file rather than writing an empty
                        // one.
                        this.DeleteObsoleteFile(filePath, "none of its objects is left in TIA Portal");
                        continue;
                    }

                    if (File.Exists(filePath) && !this.options.OverwriteExisting)
                    {
                        this.messages.Add(ExportMessage.Info(entry.Name, entry.Name, "File already exists - skipped"));
                        this.SkippedCount++;
                        continue;
                    }

                    // Only DiscreteAlarms and AnalogAlarms use attribute infos and the configured
                    // thread count; all other compositions are read on a single thread.
                    var readInParallel = ParallelReadCompositions.Contains(entry.Name);
                    var failed = new List<string>();
                    var rows = this.ReadObjects(objects, o => entry.Name + "/" + GetObjectName(o),
                        () => new EngineeringObjectReader { UseAttributeInfos = readInParallel },
                        readInParallel ? this.options.ReadThreads : 1, failed);

                    // Catalog files carry no table name or group path, unlike tag table files.
                    ScreenFile.WriteScreenFile(filePath, ObjectFiles.CreateObjectsEnvelope(entry.Name, this.exportPath, TiaVersionProvider.GetVersion(), rows, null, null));

                    this.messages.Add(ExportMessage.Success(entry.Name, entry.Name, filePath,
                        string.Format("Exported to {0} ({1} objects)", filePath, rows.Count)));
                    this.AddReadFailures(failed, entry.Name, entry.Name, filePath);
                    this.SuccessCount++;
                }
                catch (Exception exception)
                {
                    this.messages.Add(ExportMessage.Error(entry.Name, entry.Name, exception.Message, exception.ToString(), filePath));
                    this.ErrorCount++;
                }
            }
        }

        internal void ExportRuntimeSettings(HmiSoftware software, string hmiFolder)
        {
            var filePath = Path.Combine(hmiFolder, "Runtime settings.json");

            try
            {
                if (File.Exists(filePath) && !this.options.OverwriteExisting)
                {
                    this.messages.Add(ExportMessage.Info("RuntimeSettings", "RuntimeSettings", "File already exists - skipped"));
                    this.SkippedCount++;
                    return;
                }

                var reader = new EngineeringObjectReader();
                // Runtime settings are a single object, so it becomes a one-row list in the
                // envelope.
                var row = reader.ReadObject(software.RuntimeSettings, "RuntimeSettings");

                ScreenFile.WriteScreenFile(filePath, ObjectFiles.CreateObjectsEnvelope("RuntimeSettings", this.exportPath, TiaVersionProvider.GetVersion(), new List<Dictionary<string, object>> { row }, null, null));

                this.messages.Add(ExportMessage.Success("RuntimeSettings", "RuntimeSettings", filePath, "Exported to " + filePath));
                // Failures come from the reader's own diagnostics, because no collection reader is
                // used here.
                this.AddReadFailures(reader.Diagnostics, "RuntimeSettings", "RuntimeSettings", filePath);
                this.SuccessCount++;
            }
            catch (Exception exception)
            {
                this.messages.Add(ExportMessage.Error("RuntimeSettings", "RuntimeSettings", exception.Message, exception.ToString(), filePath));
                this.ErrorCount++;
            }
        }

        internal void ExportTextAndGraphicLists(HmiSoftware software, string hmiFolder)
        {
            var folder = Path.Combine(hmiFolder, "Text and graphic lists");

            // Each list kind has its own base file name, which is both the skip check name and the
            // prefix of files deleted before export.
            this.ExportLists("TextLists", software.HmiTextLists.Count, folder,
                d => software.HmiTextLists.Export(d, "TextLists"));
            this.ExportLists("SystemTextLists", software.HmiSystemTextLists.Count, folder,
                d => software.HmiSystemTextLists.Export(d, "SystemTextLists"));
            this.ExportLists("GraphicLists", software.HmiGraphicLists.Count, folder,
                d => software.HmiGraphicLists.Export(d, "GraphicLists"));
        }

        private void ExportLists(string fileName, int count, string folder, Func<DirectoryInfo, object> export)
        {
            var yamlFileName = fileName + ".hmi.yml";
            var yamlName = Path.Combine(folder, yamlFileName);

            try
            {
                // Skipping applies only when there is something to export; with a count of zero
                // the old files are still deleted below.
                if (count > 0 && File.Exists(yamlName) && !this.options.OverwriteExisting)
                {
                    this.messages.Add(ExportMessage.Info(fileName, "TextList", "File already exists - skipped"));
                    this.SkippedCount++;
                    return;
                }

                if (Directory.Exists(folder))
                {
                    // The glob alone can match any file whose name starts with the list name and a
                    // dot, so GetLibraryBaseName must also map the file to this exact list name,
                    // ignoring case.
                    foreach (var file in Directory.GetFiles(folder, fileName + ".*").Where(f => string.Equals(TextLibraryFiles.GetLibraryBaseName(f), fileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        File.Delete(file);
                    }
                }

                if (count == 0)
                {
                    // When the project has no lists of this kind, leaving no files behind is the
                    // complete result, and it is neither counted nor reported.
                    return;
                }

                Directory.CreateDirectory(folder);
                // The export writes into the folder through the TIA Portal API, and its return
                // value is not used.
                export(new DirectoryInfo(folder));

                // The reported count is the number of lists in the collection, not the number of
                // files written.
                this.messages.Add(ExportMessage.Success(fileName, "TextList", yamlName,
                    string.Format("Exported to {0} ({1} lists)", yamlName, count)));
                this.SuccessCount++;
            }
            catch (Exception exception)
            {
                this.messages.Add(ExportMessage.Error(fileName, "TextList", exception.Message, exception.ToString(), yamlName));
                this.ErrorCount++;
            }
        }

        /// <summary>
        /// Adds nothing when every value was read; for example, three failures give the message "3
        /// value(s) could not be read" with the three names joined by newlines as details.
        /// </summary>
        private void AddReadFailures(IReadOnlyCollection<string> failed, string name, string type, string yamlName)
        {
            if (failed.Count > 0)
            {
                this.messages.Add(ExportMessage.Warning(name, type,
                    string.Format("{0} value(s) could not be read", failed.Count),
                    string.Join("\n", failed), yamlName));
            }
        }

        /// <summary>
        /// Reports a deletion only when a file actually existed, and never changes the counters.
        /// </summary>
        private void DeleteObsoleteFile(string file, string reason)
        {
            if (!File.Exists(file))
            {
                return;
            }

            File.Delete(file);
            this.messages.Add(ExportMessage.Info(Path.GetFileName(file), "File", "Deleted " + file + " - " + reason));
        }

        /// <summary>
        /// Names are used only as labels in failure reports, so a failed attribute read falls back
        /// to "?" instead of stopping the export.
        /// </summary>
        private static string GetObjectName(IEngineeringObject o)
        {
            try
            {
                return Convert.ToString(o.GetAttribute("Name")) ?? "?";
            }
            catch (Exception)
            {
                return "?";
            }
        }
    }
}
