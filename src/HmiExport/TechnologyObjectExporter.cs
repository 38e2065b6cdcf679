/*
 * Exports every technology object of one PLC's software to XML files and mirrors the TIA group
 * tree as nested folders under a "Technology objects" folder. ExportTechnologyObjectsAsync
 * resolves the PLC software through the DeviceLocator and runs a recursive object count through
 * the license guard. It then calls ExportGroup, which exports each object through
 * ExportTechnologyObject, recurses into sub-groups and finally runs CleanupOrphans on its own
 * folder. The exported, skipped and failed counters and one message list are passed by reference
 * through the recursion and returned in an anonymous result object. An existing file is rewritten
 * only when OverwriteExisting is set and a fresh export differs, and orphans are deleted only when
 * DeleteOrphanedFolders is set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.TechnologicalObjects;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    // TECHNOLOGY OBJECTS OPERATIONS
    //
    // Exports technology objects (Technology DBs).
    // Uses the Siemens.Engineering API for all operations.
    public class TechnologyObjectExporter
    {
        /// <summary>
        /// Set once in the constructor and never null afterwards; used only by ResolvePlcSoftware
        /// to turn a device name into PLC software.
        /// </summary>
        private readonly DeviceLocator deviceLocator;

        public TechnologyObjectExporter(DeviceLocator devices)
        {
            deviceLocator = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        /// <summary>
        /// Always returns an anonymous object rather than throwing: success=true with counts and
        /// messages, or success=false with an error string. Early resolution failures carry an
        /// empty message list, while the catch below keeps the messages gathered so far.
        /// </summary>
        public async Task<object> ExportTechnologyObjectsAsync(Project? currentProject, string deviceName, string exportPath, TiaExportOptions options)
        {
            // The synchronous Openness calls run on a thread-pool thread, and exceptions thrown
            // there reach the lambda's own catch rather than the caller.
            return await Task.Run(() =>
            {
                // These counters and this list are shared by reference with ExportGroup and every
                // recursive call, so each level adds to the same totals.
                List<ExportMessage> messages = new List<ExportMessage>();
                int exportedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;

                try
                {
                    // A non-null payload means the project, device or PLC software was missing,
                    // and it is returned unchanged.
                    var (plcSoftware, errorPayload) = ResolvePlcSoftware(currentProject, deviceName);
                    if (errorPayload != null)
                    {
                        return errorPayload;
                    }

                    // A null group is reported as a successful export of zero objects rather than
                    // as an error.
                    var technologyObjectGroup = plcSoftware.TechnologicalObjectGroup;
                    if (technologyObjectGroup == null)
                    {
                        messages.Add(ExportMessage.Info("Technology objects", "TechnologyObject", "No technology objects found in PLC software"));
                        return new
                        {
                            success = true,
                            exportedInstanceDB = 0,
                            totalInstanceDB = 0,
                            skippedInstanceDB = 0,
                            errorCount = 0,
                            messages = messages
                        };
                    }

                    // The recursive count runs inside the license guard call. Any non-null result
                    // ends the export before a folder is created or a file is written.
                    object licenseResult = global::Licensing.LicenseGuard.ExecuteOperation(() => CountTechnologyObjects(technologyObjectGroup));
                    if (licenseResult != null)
                    {
                        return licenseResult;
                    }

                    // All exported files and group folders sit below this fixed sub-folder of
                    // exportPath. CreateDirectory does nothing if it already exists.
                    string technologyObjectsFolder = Path.Combine(exportPath, "Technology objects");
                    Directory.CreateDirectory(technologyObjectsFolder);

                    ExportGroup(technologyObjectGroup, technologyObjectsFolder, options, messages, ref exportedCount, ref errorCount, ref skippedCount);

                    // For example, 4 exported, 1 skipped and 1 failed give a total of 6.
                    // errorCount also counts groups that were rejected or threw, so the total can
                    // exceed the number of objects.
                    return new
                    {
                        success = true,
                        exportedInstanceDB = exportedCount,
                        totalInstanceDB = exportedCount + skippedCount + errorCount,
                        skippedInstanceDB = skippedCount,
                        errorCount = errorCount,
                        messages = messages
                    };
                }
                catch (Exception exception)
                {
                    // ToString is passed as the detail so that the stack trace is kept along with
                    // the message.
                    messages.Add(ExportMessage.Error("ImportTechnologyObjects", "Operation", exception.Message, exception.ToString()));
                    return new { success = false, error = exception.Message, messages = messages };
                }
            });
        }

        // Recursively exports technology objects from a group and its sub-groups.
        // Each technology object is exported to its own XML file.
        // Orphaned XML files (technology objects that no longer exist in TIA) are
        // deleted when the toggle is enabled.
        private void ExportGroup(TechnologicalInstanceDBGroup group, string folderPath, TiaExportOptions options, List<ExportMessage> messages, ref int exportedCount, ref int errorCount, ref int skippedCount)
        {
            // The folder is created even for a group with no objects, so the cleanup below always
            // has a directory to check.
            Directory.CreateDirectory(folderPath);

            foreach (TechnologicalInstanceDB technologicalObject in group.TechnologicalObjects)
            {
                // Imported (new file) and Updated (changed file) both count as exported. Skipped
                // covers both an existing file without overwrite and an unchanged file.
                switch (this.ExportTechnologyObject(technologicalObject, folderPath, options, messages))
                {
                    case ExportResult.Imported:
                    case ExportResult.Updated:
                        exportedCount++;
                        break;
                    case ExportResult.Skipped:
                        skippedCount++;
                        break;
                    case ExportResult.Failed:
                        errorCount++;
                        break;
                }
            }

            foreach (TechnologicalInstanceDBUserGroup item in group.Groups)
            {
                // A group name such as "Axes/Main" contains a character that is invalid in a file
                // name. The group is counted as one error and its whole subtree is skipped,
                // because it cannot become a folder name.
                if (item.Name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                {
                    messages.Add(ExportMessage.Error(item.Name, "TechnologyObjectGroup", "Group name contains characters not allowed in file names: " + item.Name, "Rename the group in TIA Portal and try again."));
                    errorCount++;
                    continue;
                }

                // The catch keeps one failing sub-group from stopping its siblings. Counts already
                // added inside the failed recursion are kept.
                try
                {
                    string subFolderPath = Path.Combine(folderPath, item.Name);
                    this.ExportGroup(item, subFolderPath, options, messages, ref exportedCount, ref errorCount, ref skippedCount);
                }
                catch (Exception exception)
                {
                    messages.Add(ExportMessage.Error(item.Name, "TechnologyObjectGroup", "Error exporting technology object group: " + item.Name, exception.Message));
                    errorCount++;
                }
            }

            // After processing all technology objects and sub-groups, remove XML files and
            // sub-folders whose names no longer exist in the TIA project.
            CleanupOrphans(group, folderPath, options, messages);
        }


        // Removes orphaned XML files and sub-folders of a group's folder when the toggle is enabled
        private void CleanupOrphans(TechnologicalInstanceDBGroup group, string folderPath, TiaExportOptions options, List<ExportMessage> messages)
        {
            // With the option off, or with no folder on disk, nothing is deleted.
            if (!options.DeleteOrphanedFolders || !Directory.Exists(folderPath))
            {
                return;
            }

            // Both passes compare only this group's direct objects and sub-groups, because the
            // recursion in ExportGroup has already cleaned the deeper levels.
            DeleteOrphanedFiles(group, folderPath, messages);
            DeleteOrphanedFolders(group, folderPath, messages);
        }

        // Removes XML files from a directory whose names are no longer in the TIA project group
        // Called after processing all TOs and sub-groups at each level
        private static void DeleteOrphanedFiles(TechnologicalInstanceDBGroup group, string folderPath, List<ExportMessage> messages)
        {
            try
            {
                // The comparison ignores case, so "Axis_1.xml" is kept for an object named
                // "axis_1".
                var validTONames = new HashSet<string>(group.TechnologicalObjects.Select(technologicalObject => technologicalObject.Name), StringComparer.OrdinalIgnoreCase);

                // Only *.xml files directly in this folder are checked. Other files and sub-folder
                // contents are left alone here.
                var xmlFiles = Directory.GetFiles(folderPath, "*.xml");
                foreach (var xmlFile in xmlFiles)
                {
                    string objectName = Path.GetFileNameWithoutExtension(xmlFile);
                    // An XML file whose name matches no object at this level is treated as an
                    // orphan, even when the name was never produced by this exporter.
                    if (!validTONames.Contains(objectName))
                    {
                        try
                        {
                            string fileName = Path.GetFileName(xmlFile);
                            File.Delete(xmlFile);
                            messages.Add(ExportMessage.Deleted(objectName, "TechnologyObject", "Deleted orphaned file: " + fileName));
                        }
                        catch (Exception exception)
                        {
                            // Each failed delete is only a warning, and the loop goes on with the
                            // next file.
                            messages.Add(ExportMessage.Warning(objectName, "TechnologyObject", "Failed to delete orphaned file: " + Path.GetFileName(xmlFile), exception.Message));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Errors while reading the object names or listing the folder become a single
                // warning and never reach the export counters.
                messages.Add(ExportMessage.Warning("OrphanCleanup", "TechnologyObject", "Failed to check for orphaned files in: " + folderPath, exception.Message));
            }
        }
        // Removes sub-folders from a directory whose names are no longer in the TIA project group hierarchy
        // Called after processing all TOs and sub-groups at each level
        private static void DeleteOrphanedFolders(TechnologicalInstanceDBGroup group, string folderPath, List<ExportMessage> messages)
        {
            try
            {
                // Every sub-group name is included, even one rejected for invalid characters. Such
                // a name could not match a folder anyway.
                var validGroupNames = new HashSet<string>(group.Groups.Select(item => item.Name), StringComparer.OrdinalIgnoreCase);

                var subFolders = Directory.GetDirectories(folderPath);
                foreach (var subFolder in subFolders)
                {
                    string folderName = Path.GetFileName(subFolder);
                    if (!validGroupNames.Contains(folderName))
                    {
                        try
                        {
                            // The delete is recursive, so everything inside an orphaned folder
                            // goes with it, including files that are not XML.
                            Directory.Delete(subFolder, recursive: true);
                            messages.Add(ExportMessage.Deleted(folderName, "Folder", "Deleted orphaned folder: " + folderName));
                        }
                        catch (Exception exception)
                        {
                            messages.Add(ExportMessage.Warning(folderName, "Folder", "Failed to delete orphaned folder: " + folderName, exception.Message));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                messages.Add(ExportMessage.Warning("OrphanCleanup", "Folder", "Failed to check for orphaned folders in: " + folderPath, exception.Message));
            }
        }
        // Sync behavior: a new technology object is exported, changed objects are refreshed,
        // and unchanged objects keep their existing XML file.
        private ExportResult ExportTechnologyObject(TechnologicalInstanceDB technologyObject, string folderPath, TiaExportOptions options, List<ExportMessage> messages)
        {
            // The display name, for example "Axis_1 (TO_PositioningAxis)", appears only in
            // messages. The file name uses the plain object name.
            string displayName = technologyObject.Name + " (" + technologyObject.InstanceOfName + ")";
            string fileName = technologyObject.Name + ".xml";
            string filePath = Path.Combine(folderPath, fileName);

            // The name is checked before any file access, and an invalid name counts as Failed
            // rather than Skipped.
            if (technologyObject.Name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                messages.Add(ExportMessage.Error(displayName, "TechnologyObject", "Technology object name contains characters not allowed in file names: " + technologyObject.Name, "Rename the technology object in TIA Portal and try again."));
                return ExportResult.Failed;
            }

            try
            {
                // This repeats the parent's CreateDirectory so the method also works when it is
                // called on its own. It does nothing if the folder exists.
                Directory.CreateDirectory(folderPath);

                bool fileExists = File.Exists(filePath);
                // Without OverwriteExisting an existing file is never opened or compared, so stale
                // content remains until overwrite is enabled.
                if (fileExists && !options.OverwriteExisting)
                {
                    messages.Add(ExportMessage.Info(displayName, "TechnologyObject", "Skipped existing file: " + fileName));
                    return ExportResult.Skipped;
                }

                if (!fileExists)
                {
                    // A new file is written straight to its final path, because there is nothing
                    // to compare against.
                    technologyObject.Export(new FileInfo(filePath), global::Siemens.Engineering.ExportOptions.WithDefaults);
                    messages.Add(ExportMessage.Success(displayName, "TechnologyObject", filePath, "Imported: " + fileName));
                    return ExportResult.Imported;
                }

                // The fresh export goes to a uniquely named temp file, so the existing file is
                // replaced only after a complete export that differs from it.
                string tempFilePath = Path.Combine(Path.GetTempPath(), $"tia_compare_{Guid.NewGuid()}_{fileName}");
                try
                {
                    technologyObject.Export(new FileInfo(tempFilePath), global::Siemens.Engineering.ExportOptions.WithDefaults);

                    // When the comparer reports the two files equivalent, the existing file is
                    // left untouched and the result counts as skipped.
                    if (global::FunctionChartExport.FileComparer.IsEquivalent(filePath, tempFilePath))
                    {
                        messages.Add(ExportMessage.Info(displayName, "TechnologyObject", "No changes: " + fileName));
                        return ExportResult.Skipped;
                    }

                    File.Copy(tempFilePath, filePath, overwrite: true);
                    messages.Add(ExportMessage.Success(displayName, "TechnologyObject", filePath, "Updated: " + fileName));
                    return ExportResult.Updated;
                }
                finally
                {
                    // The temp file is removed on every path: no change, an update, or an
                    // exception from the export or the comparison.
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
            }
            catch (EngineeringException engineeringException)
            {
                // Engineering exceptions get their own message text. Both catch blocks return
                // Failed, so one bad object never stops the others.
                messages.Add(ExportMessage.Error(displayName, "TechnologyObject", "TIA Portal error exporting technology object: " + technologyObject.Name, engineeringException.Message));
                return ExportResult.Failed;
            }
            catch (Exception exception)
            {
                messages.Add(ExportMessage.Error(displayName, "TechnologyObject", "Error exporting technology object: " + technologyObject.Name, exception.Message));
                return ExportResult.Failed;
            }
        }
        // Resolves PlcSoftware for a device name. Returns a non-null error payload when the
        // device or PLC software cannot be found.
        private (PlcSoftware? plcSoftware, object? errorPayload) ResolvePlcSoftware(Project? currentProject, string deviceName)
        {
            // The project is only checked for null here. The device lookup itself goes through the
            // locator and does not use this argument.
            if (currentProject == null)
            {
                return (null, CreateErrorResult("No project selected"));
            }

            Device device = deviceLocator.FindDevice(deviceName);
            if (device == null)
            {
                return (null, CreateErrorResult("Device not found"));
            }

            PlcSoftware plcSoftware = deviceLocator.GetPlcSoftware(device);
            if (plcSoftware == null)
            {
                return (null, CreateErrorResult("PLC software not found"));
            }

            // On success the error slot is null, and the caller uses that null as its signal to
            // continue.
            return (plcSoftware, null);
        }

        // Builds the success=false payload returned by an early exit.
        private static object CreateErrorResult(string error)
        {
            // Early-exit payloads hold only success, error and an empty messages list, with no
            // count fields.
            return new
            {
                success = false,
                error = error,
                messages = new List<ExportMessage>()
            };
        }

        // Counts the technology objects of a group and all its sub-groups.
        private static int CountTechnologyObjects(TechnologicalInstanceDBGroup group)
        {
            // For example, a root with 3 objects and one sub-group with 2 objects yields 5.
            int num = group.TechnologicalObjects.Count();
            foreach (TechnologicalInstanceDBUserGroup item in group.Groups)
            {
                num += CountTechnologyObjects((TechnologicalInstanceDBGroup)item);
            }

            return num;
        }

// Outcome of exporting a single technology object.
        private enum ExportResult
        {
            Imported = 0,
            Updated,
            Skipped,
            Failed
        }
    }
}
