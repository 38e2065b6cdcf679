/*
 * Imports project graphics from exported XML files into a TIA Portal project on a background task.
 * ImportAsync checks the project and its graphics composition, then builds the file list: one
 * file, or the top-level *.xml files of a folder. It passes each file to Import, which adds to one
 * shared message list and one ValueTotals instance. The task gives back a FailureResult when
 * something fails before or around the loop, and an ImportSummary when the loop finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Siemens.Engineering.Hmi.Globalization;
using App.MultiLingual;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    public class ProjectGraphicImporter
    {
        /// <summary>
        /// Typed as object so either result class can come back; the checks run in order (project,
        /// composition, path, file count), and the first that fails ends the call.
        /// </summary>
        public Task<object> ImportAsync(global::Siemens.Engineering.Project currentProject, string sourcePath, bool overwrite)
        {
            return Task.Run<object>(delegate
            {
                System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage> messages = new System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>();
                ValueTotals totals = new ValueTotals();
                try
                {
                    if (currentProject == null)
                    {
                        return new FailureResult<bool, string, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(false, "No project selected", messages);
                    }
                    MultiLingualGraphicComposition composition = GraphicsHelper.GetMultiLingualGraphics(currentProject);
                    if (composition == null)
                    {
                        return new FailureResult<bool, string, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(false, "The project graphics of the project are not accessible", messages);
                    }
                    List<string> files;
                    // An existing file takes precedence, so only a path that is not a file is
                    // treated as a folder.
                    if (File.Exists(sourcePath))
                    {
                        files = new System.Collections.Generic.List<string> { sourcePath };
                    }
                    else
                    {
                        if (!Directory.Exists(sourcePath))
                        {
                            return new FailureResult<bool, string, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(false, "Not found: " + sourcePath, messages);
                        }
                        // Sorting case-insensitively fixes the import order, so "a.xml", "B.xml"
                        // and "c.xml" are imported in that order whatever the file system lists.
                        files = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(Directory.GetFiles(sourcePath, "*.xml", SearchOption.TopDirectoryOnly), delegate(string path)
                        {
                            return path;
                        }, System.StringComparer.OrdinalIgnoreCase));
                    }
                    // Only an empty folder reaches this, since the single-file branch always holds
                    // one entry.
                    if (files.Count == 0)
                    {
                        return new FailureResult<bool, string, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(false, "No graphic files (*.xml) in " + sourcePath, messages);
                    }
                    foreach (string item in files)
                    {
                        Import(composition, item, overwrite, messages, totals);
                    }
                    // Success is false only when something failed and nothing succeeded. With 3
                    // files, 1 failed and 2 imported, Success is true and Error is "1 of 3
                    // graphic(s) not imported". With 2 of 2 failed, Success is false. Error stays
                    // null when nothing failed.
                    return new ImportSummary<bool, string, int, int, int, int, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(totals.failed == 0 || totals.succeeded > 0, (totals.failed > 0) ? $"{totals.failed} of {files.Count} graphic(s) not imported" : null, totals.Sum(), totals.succeeded, totals.failed, totals.skipped, messages);
                }
                catch (Exception ex)
                {
                    // Exceptions thrown outside Import's own catch end the whole run here, and the
                    // messages gathered so far are still returned.
                    messages.Add(TiaOpennessWrapper.Models.ExportMessage.Error("Project graphics", "Operation", ex.Message, ex.ToString(), null));
                    return new FailureResult<bool, string, System.Collections.Generic.List<TiaOpennessWrapper.Models.ExportMessage>>(false, ex.Message, messages);
                }
            });
        }

        /// <summary>
        /// Handles a single file and adds it to exactly one counter: succeeded on import,
        /// failed on failure, skipped on skip.
        /// </summary>
        private static void Import(MultiLingualGraphicComposition composition, string file, bool replace, List<TiaOpennessWrapper.Models.ExportMessage> messages, ValueTotals counters)
        {
            // Starts as the file name so messages can name a file whose graphic name could not be
            // read. It is replaced once the name is known.
            string id = Path.GetFileNameWithoutExtension(file);
            try
            {
                string graphicName = ExportUtilities.ReadGraphicName(file);
                // A null name marks a file that is not an exported graphic, so it is counted as
                // skipped, not failed.
                if (graphicName == null)
                {
                    counters.skipped++;
                    messages.Add(TiaOpennessWrapper.Models.ExportMessage.Info(id, "ProjectGraphic", "Skipped: " + Path.GetFileName(file) + " is not an exported project graphic"));
                    return;
                }
                id = graphicName;
                // Without replace, a graphic that already exists is skipped before any import is
                // tried. With replace, no lookup is made.
                if (!replace && composition.Find(graphicName) != null)
                {
                    counters.skipped++;
                    messages.Add(TiaOpennessWrapper.Models.ExportMessage.Info(id, "ProjectGraphic", "Skipped: the project has a graphic of this name"));
                    return;
                }
                // Override lets the import replace an existing graphic of the same name. None is
                // used only after the lookup has found no clash.
                composition.Import(new FileInfo(file), replace ? global::Siemens.Engineering.ImportOptions.Override : global::Siemens.Engineering.ImportOptions.None);
                counters.succeeded++;
                messages.Add(TiaOpennessWrapper.Models.ExportMessage.Success(id, "ProjectGraphic", file, "Imported into TIA Portal"));
            }
            catch (Exception ex)
            {
                // Any error from reading or importing counts as a failure of this file alone, and
                // the loop in ImportAsync goes on to the next file.
                counters.failed++;
                messages.Add(TiaOpennessWrapper.Models.ExportMessage.Error(id, "ProjectGraphic", ex.Message, ex.ToString(), file));
            }
        }
    }


    /// <summary>A failed import, in the shape of an anonymous { Success, Error, Messages }.</summary>
    internal sealed class FailureResult<TSuccess, TError, TMessages>(TSuccess success, TError error, TMessages messages)
    {
        public TSuccess Success { get; } = success;

        public TError Error { get; } = error;

        public TMessages Messages { get; } = messages;
    }

    /// <summary>The counts of an import, in the shape of the graphics export's result.</summary>
    internal sealed class ImportSummary<TSuccess, TError, TTotal, TSuccessful, TErrors, TSkipped, TMessages>(TSuccess success, TError error, TTotal total, TSuccessful successful, TErrors errors, TSkipped skipped, TMessages messages)
    {
        /// <summary>
        /// Success and Error follow the same rules and meaning as in FailureResult, so callers can
        /// read both result classes the same way.
        /// </summary>
        public TSuccess Success { get; } = success;

        public TError Error { get; } = error;

        public TTotal Total { get; } = total;

        public TSuccessful Successful { get; } = successful;

        public TErrors Errors { get; } = errors;

        public TSkipped Skipped { get; } = skipped;

        public TMessages Messages { get; } = messages;
    }
}
