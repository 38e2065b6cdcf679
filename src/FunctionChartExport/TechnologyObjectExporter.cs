using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.TechnologicalObjects;
using TiaOpennessWrapper.Models;

namespace FunctionChartExport
{
    /// <summary>
    /// Imports technological objects (PID_Compact, PID_3Step, etc.) from SimaticML files.
    /// TechnologicalObjects provides Import and Export methods.
    /// </summary>
    public class TechnologyObjectExporter
    {
        /// <summary>
        /// Imports a technological object from a SimaticML file.
        ///
        /// An existing object is looked up by name (case-insensitive) across all groups.
        /// When comparison is enabled, an existing object identical to the file is left
        /// untouched. An existing object is replaced in the group it was found in; a new
        /// object is placed in the group derived from the import path.
        /// </summary>
        /// <param name="plcSoftware">The PLC software container.</param>
        /// <param name="importPath">Path to the SimaticML file.</param>
        /// <param name="options">The import options.</param>
        /// <param name="messages">List to collect import messages.</param>
        /// <returns>An object describing the outcome, together with the import path and the messages.</returns>
        public object ExportTechnologyObject(
            PlcSoftware plcSoftware, string importPath, ExportSettings options, List<ExportMessage> messages)
        {
            string fileName = Path.GetFileName(importPath);
            try
            {
                var fileInfo = new FileInfo(importPath);

                var technologyGroup = plcSoftware.TechnologicalObjectGroup;
                if (technologyGroup == null)
                {
                    const string errMsg = "Technology objects group not found in PLC software";
                    messages.Add(ExportMessage.Error(fileName, "TechnologyObject", errMsg, null, importPath));
                    return new { Success = false, Error = errMsg, FilePath = importPath, Messages = messages };
                }

                // The name comes from the file's SW.TechnologicalObjects element. When none is
                // found, the file name without its extension is used instead.
                string objectName = BlockNameIndex.ReadXmlElementName(importPath, "SW.TechnologicalObjects.")
                                 ?? Path.GetFileNameWithoutExtension(importPath);
                var (existing, existingGroup) = FindTechnologicalObject(technologyGroup, objectName);

                // When this holds, nothing is compared or imported.
                if (ExistenceRules.IsKept(existing != null, options.Overwrite))
                {
                    messages.Add(ExportMessage.Info(fileName, "TechnologyObject", ExistenceRules.BuildExistsMessage("Technology object", objectName)));
                    return new { Success = true, Skipped = true, FilePath = importPath, Messages = messages };
                }

                // With comparison enabled, an existing object that is identical to the file is skipped.
                if (options.IgnoreBlockDifferences && existing != null)
                {
                    // The GUID keeps each snapshot name unique, so repeated or parallel
                    // comparisons never overwrite each other's temp file. The original file name
                    // is kept at the end.
                    string snapshot = Path.Combine(Path.GetTempPath(), $"tia_compare_{Guid.NewGuid()}_{fileName}");
                    try
                    {
                        // The existing object is written out as SimaticML so it can be compared
                        // file to file with the import source.
                        existing.Export(new FileInfo(snapshot), Siemens.Engineering.ExportOptions.WithDefaults);
                        if (FileComparer.IsEquivalent(importPath, snapshot, null))
                        {
                            messages.Add(ExportMessage.Info(fileName, "TechnologyObject",
                                $"Technology object '{objectName}' is identical - skipped"));
                            return new { Success = true, Skipped = true, FilePath = importPath, Messages = messages };
                        }
                        messages.Add(ExportMessage.Info(fileName, "TechnologyObject",
                            $"Technology object '{objectName}' differs - it will be replaced"));
                    }
                    catch (Exception ex)
                    {
                        messages.Add(ExportMessage.Warning(fileName, "TechnologyObject",
                            $"Technology object '{objectName}' exists but comparison failed ({ex.Message}) - skipping", null, null));
                        // A failed comparison counts as a skip, not an error. The existing object
                        // is left as it is rather than replaced without being compared.
                        return new { Success = true, Skipped = true, FilePath = importPath, Messages = messages };
                    }
                    finally
                    {
                        // This runs on every exit from the comparison, including the early
                        // returns, so no snapshot is left in the temp folder.
                        if (File.Exists(snapshot)) File.Delete(snapshot);
                    }
                }

                // An existing object is replaced in the group it was found in;
                // otherwise the group is taken from the import path.
                var destinationGroup = existingGroup ?? GetOrCreateGroupFromPath(technologyGroup, importPath);

                var importOptions = options.Overwrite ? Siemens.Engineering.ImportOptions.Override : Siemens.Engineering.ImportOptions.None;
                try
                {
                    destinationGroup.TechnologicalObjects.Import(fileInfo, importOptions);
                }
                catch (EngineeringException ex)
                {
                    // TIA's own reason tells the user why the file was rejected.
                    string exDetail = ExceptionFormatter.Format(ex);
                    string errMsg = $"TIA Portal rejected {fileName}: {CompileMessageFormatter.FormatMessage(exDetail)} - nothing was imported"
                        + (existing != null ? $", technology object '{objectName}' in TIA Portal is unchanged" : "");
                    messages.Add(ExportMessage.Error(fileName, "TechnologyObject", errMsg, exDetail, importPath));
                    return new { Success = false, Error = errMsg, FilePath = importPath, Messages = messages };
                }

                // Only user groups get a path suffix. Objects in the root group report none.
                string groupInfo = destinationGroup is TechnologicalInstanceDBUserGroup ? $" (group: {GetGroupPath(destinationGroup)})" : "";
                messages.Add(ExportMessage.Success(fileName, "TechnologyObject", importPath, $"Exported successfully to {plcSoftware.Name}{groupInfo}"));
                return new { Success = true, FilePath = importPath, Messages = messages };
            }
            catch (EngineeringException ex)
            {
                // This must come before the general catch, because C# rejects a specific catch
                // placed after a broader one. It covers failures outside the import call, such as
                // the lookup or group creation.
                string engExDetail = ExceptionFormatter.Format(ex);
                messages.Add(ExportMessage.Error(fileName, "TechnologyObject", "Failed to export technology object to TIA Portal", engExDetail, importPath));
                return new { Success = false, Error = engExDetail, FilePath = importPath, Messages = messages };
            }
            catch (Exception ex)
            {
                string detail = ExceptionFormatter.Format(ex);
                messages.Add(ExportMessage.Error(fileName, "TechnologyObject", "Failed to export technology object to TIA Portal", detail, importPath));
                return new { Success = false, Error = detail, FilePath = importPath, Messages = messages };
            }
        }

        /// <summary>
        /// Finds a technology object by name recursively across the group and all subgroups.
        /// Returns the object and the group it lives in, or null values when absent.
        /// </summary>
        private static (TechnologicalInstanceDB technologyObject, TechnologicalInstanceDBGroup group) FindTechnologicalObject(
            TechnologicalInstanceDBGroup group, string name)
        {
            // A match in this group wins before any subgroup is searched. With duplicate names
            // across groups, the first hit in depth-first order is returned.
            var existing = group.TechnologicalObjects
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return (existing, group);

            foreach (var subGroup in group.Groups)
            {
                var result = FindTechnologicalObject(subGroup, name);
                if (result.technologyObject != null) return result;
            }

            // Both values are null, so the caller falls back to the group derived from the path.
            return (null, null);
        }

        /// <summary>
        /// Gets or creates a group path from the import file path.
        /// </summary>
        private static TechnologicalInstanceDBGroup GetOrCreateGroupFromPath(TechnologicalInstanceDBGroup baseGroup, string importPath)
        {
            var group = baseGroup;
            foreach (var groupName in TechnologyFolderLocator.GetPathBelowTechnologyFolder(importPath))
            {
                // Existing subgroups are reused by case-insensitive name, and only missing ones
                // are created. For segments A then B, the result is base/A/B. With no segments,
                // the base group itself is returned.
                group = group.Groups.FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase))
                        ?? group.Groups.Create(groupName);
            }
            return group;
        }

        private static string GetGroupPath(TechnologicalInstanceDBGroup group)
        {
            // Build path by traversing parent groups until we reach the root
            var pathParts = new List<string>();
            // The root group is not a user group, so the walk stops there and the root is left
            // out. For the root itself the result is an empty string.
            var current = group as TechnologicalInstanceDBUserGroup;
            while (current != null)
            {
                // Inserting at the front while walking upward keeps the parts in root-first order,
                // e.g. "A/B".
                pathParts.Insert(0, current.Name);
                current = current.Parent as TechnologicalInstanceDBUserGroup;
            }
            return string.Join("/", pathParts);
        }
    }
}
