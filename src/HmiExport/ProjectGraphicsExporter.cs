/*
 * Exports the project's multilingual graphics as XML files into a folder, either all of them or
 * only those picked by name or by a reference string. The export entry point checks the project,
 * selects the graphics and then exports each one through a temporary directory. From there
 * ExportUtilities.CopyExportIfChanged moves the result into the folder. All graphics share one
 * ValueTotals and one message list, and a failure in one graphic does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.Hmi.Globalization;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exporting the project graphics of the project as XML files.
    /// </summary>
    public class ProjectGraphicsExporter
    {
        /// <summary>
        /// Exports all project graphics of the project unless <paramref name="names"/> or
        /// <paramref name="referencedBy"/> restrict the export. Existing files are skipped
        /// unless <paramref name="overwrite"/> is set.
        /// </summary>
        public Task<object> ExportAll(Project currentProject, string exportPath, string[] names, string referencedBy, bool overwrite)
        {
            return Task.Run(() =>
            {
                var exportMessages = new List<ExportMessage>();
                var totals = new ValueTotals();

                try
                {
                    // A missing project ends the run before any folder is created.
                    if (currentProject == null)
                    {
                        return (object)new { Success = false, Error = "No project selected", Messages = exportMessages };
                    }

                    var composition = GraphicsHelper.GetMultiLingualGraphics(currentProject);
                    if (composition == null)
                    {
                        return (object)new { Success = false, Error = "The project graphics of the project are not accessible", Messages = exportMessages };
                    }

                    // Selection runs before the folder is created and adds warnings for requested
                    // names that were not found.
                    var selected = SelectGraphics(composition.ToList(), names, referencedBy, exportMessages);

                    Directory.CreateDirectory(exportPath);

                    foreach (var graphic in selected)
                    {
                        ExportGraphic(graphic, exportPath, overwrite, exportMessages, totals);
                    }

                    return (object)new
                    {
                        Success = true,
                        Total = totals.Sum(),
                        Successful = totals.succeeded,
                        Errors = totals.failed,
                        Unchanged = totals.skipped,
                        Messages = exportMessages
                    };
                }
                catch (Exception ex)
                {
                    exportMessages.Add(ExportMessage.Error("Project graphics", "Operation", ex.Message, ex.ToString(), null));
                    return (object)new { Success = false, Error = ex.Message, Messages = exportMessages };
                }
            });
        }

        private static List<MultiLingualGraphic> SelectGraphics(List<MultiLingualGraphic> all, string[] names, string referencedBy, List<ExportMessage> exportMessages)
        {
            // A null array counts as empty, and blank entries are ignored.
            var requested = (names ?? Array.Empty<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            // With neither filter given, every graphic is exported.
            if (requested.Count == 0 && string.IsNullOrEmpty(referencedBy))
            {
                return all;
            }

            // Explicit names and the names derived from referencedBy are combined, so a graphic
            // picked by either is exported.
            var wanted = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(referencedBy))
            {
                wanted.UnionWith(ExportUtilities.DistinctFileNames(all.Select(g => g.Name), ExportUtilities.EnumerateStrings(referencedBy)));
            }

            // Only explicitly requested names are checked here, case-insensitively; names derived
            // from referencedBy get no warning.
            foreach (var name in requested.Where(r => !all.Any(g => string.Equals(g.Name, r, StringComparison.OrdinalIgnoreCase))))
            {
                exportMessages.Add(ExportMessage.Warning(name, "ProjectGraphic", "Not in the project graphics of the project", null, null));
            }

            // Keeps the project's order; for example, requesting "logo" selects a graphic named
            // "Logo".
            return all.Where(g => wanted.Contains(g.Name)).ToList();
        }

        private static void ExportGraphic(MultiLingualGraphic graphic, string exportPath, bool overwrite, List<ExportMessage> exportMessages, ValueTotals totals)
        {
            var name = graphic.Name;
            var fileName = ExportUtilities.SanitizeFileName(name);
            var exportedFilePath = Path.Combine(exportPath, fileName + ".xml");

            // Without overwrite, an existing file counts as skipped before any export, even if its
            // content would differ.
            if (!overwrite && File.Exists(exportedFilePath))
            {
                totals.skipped++;
                exportMessages.Add(ExportMessage.Info(name, "ProjectGraphic", "Skipped: " + fileName + ".xml exists"));
                return;
            }

            var tempDir = Path.Combine(Path.GetTempPath(), "TiaGraphicsExport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            try
            {
                graphic.Export(new FileInfo(Path.Combine(tempDir, fileName + ".xml")), ExportOptions.WithDefaults);
                // The returned flag tells whether the file in the export folder was written.
                var changed = ExportUtilities.CopyExportIfChanged(tempDir, exportPath, fileName);

                // Both changed and unchanged graphics count as successful here. skipped counts
                // only skipped files.
                totals.succeeded++;
                exportMessages.Add(changed
                    ? ExportMessage.Success(name, "ProjectGraphic", exportedFilePath, "Exported to " + fileName + ".xml")
                    : ExportMessage.Info(name, "ProjectGraphic", "No changes: " + fileName + ".xml"));
            }
            catch (Exception ex)
            {
                // Only this graphic fails, and the caller continues with the next one.
                totals.failed++;
                exportMessages.Add(ExportMessage.Error(name, "ProjectGraphic", ex.Message, ex.ToString(), exportedFilePath));
            }
            finally
            {
                // Cleanup errors are ignored so that a leftover temporary directory does not turn
                // the graphic's result into a failure.
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, recursive: true);
                    }
                }
                catch { }
            }
        }
    }
}
