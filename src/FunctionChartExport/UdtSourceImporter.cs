/*
 * Imports a UDT text source file into a PLC's software through TIA Portal Openness. It reports the
 * outcome as an anonymous result object and adds entries to the caller's message list.
 * ImportUdtSource reads the file, chooses a type name and a target type group, and looks for an
 * existing type with FindTypeAnywhereInTree. It then either skips the file or creates an external
 * source from it, generates types through GenerateUdtTypesFromSource, and regenerates any types
 * that landed outside the target group. The external source is deleted afterwards, and Openness
 * and other exceptions become failure results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;

using App.MultiLingual;
using TiaOpennessWrapper.Models;

namespace FunctionChartExport
{
    /// <summary>
    /// Holds no state; each call works only on its arguments.
    /// </summary>
    public class UdtSourceImporter
    {
        /// <summary>
        /// The result's properties vary by outcome (success, skipped, error, generatedTypes or
        /// message). The returned messages property is the same list the caller passed in, with
        /// entries added to it.
        /// </summary>
        public object ImportUdtSource(PlcSoftware plc, string sourceFilePath, ExportSettings importOptions, List<ExportMessage> messages)
        {
            // For "C:\src\Motor.udt" this gives "Motor.udt" as the message source, and the next
            // line gives "Motor".
            string displayName = Path.GetFileName(sourceFilePath);
            // The base name also names the temporary external source and is the fallback type
            // name.
            string fileBaseName = Path.GetFileNameWithoutExtension(sourceFilePath);
            try
            {
                var fileText = System.IO.File.ReadAllText(sourceFilePath);
                // If no name can be read from the text, the file name without its extension is
                // used.
                string typeName = BlockNameReader.ExtractBlockName(fileText) ?? fileBaseName;

                // A null target group from the settings means the PLC's root type group.
                PlcTypeGroup baseGroup = importOptions.GetTargetTypeGroup() ?? plc.TypeGroup;
                PlcTypeGroup targetGroup = baseGroup;
                // This is null when the group is the root system group, not a user group;
                // GenerateUdtTypesFromSource then calls the overload that takes no group.
                PlcTypeUserGroup? targetUserGroup = baseGroup as PlcTypeUserGroup;
                string groupNote = "";
                // Subfolders are mirrored only in subtree mode and only when a root path is set.
                if (importOptions.IsSubtree() && !string.IsNullOrEmpty(importOptions.GetSubtreeRootPathString()))
                {
                    string? rel = OrphanDeleter.GetRelativeSubfolder(sourceFilePath, importOptions.GetSubtreeRootPathString()!);
                    if (!string.IsNullOrEmpty(rel))
                    {
                        // groupNote is shown in the later success and move messages, for example "
                        // (group: Drives)".
                        targetGroup = OrphanDeleter.ResolveTargetTypeGroup(baseGroup, rel!);
                        targetUserGroup = targetGroup as PlcTypeUserGroup;
                        groupNote = " (group: " + rel + ")";
                    }
                }

                // The search ignores case and also looks in nested subgroups.
                var existing = FindTypeAnywhereInTree(targetGroup, typeName);
                if (existing == null && !ReferenceEquals(targetGroup, baseGroup))
                {
                    // Fallback: a UDT already in tia under the document name but in another subfolder is
                    // still the one to update
                    existing = FindTypeAnywhereInTree(baseGroup, typeName);
                }
                if (existing != null)
                {
                    // The UDT can live in another folder than the Types root - keep its real name
                    typeName = existing.Name;
                }

                // When the rules say an existing type is kept, the file is not imported and the
                // result is marked skipped.
                if (ExistenceRules.IsKept(existing != null, importOptions.HasForceUpdate()))
                {
                    messages.Add(ExportMessage.Info(displayName, "UDT Source", ExistenceRules.BuildExistsMessage("Data type", typeName)));
                    return new { success = true, skipped = true, importedFile = sourceFilePath, messages = messages };
                }

                // When the UDT already exists and comparison is enabled, check if it needs updating.
                if (importOptions.HasForceCompare() && existing != null)
                {
                    // A GUID in the file name keeps each comparison's temporary file unique. The
                    // finally below removes it on every exit, including the early returns.
                    string tempComparePath = Path.Combine(Path.GetTempPath(), $"tia_udt_compare_{Guid.NewGuid()}.udt");
                    try
                    {
                        var systemSourceGroup = plc.ExternalSourceGroup;
                        var sourcesToGenerate = new List<IGenerateSource> { existing };
                        // Exports the type that is already in TIA as source text, so it can be
                        // compared with the file.
                        systemSourceGroup.GenerateSource(sourcesToGenerate, new FileInfo(tempComparePath), GenerateOptions.None);
                        if (System.IO.File.Exists(tempComparePath))
                        {
                            // Both texts go through the same normalizer before an exact,
                            // case-sensitive string comparison.
                            string existingText = TextNormalizer.NormalizeText(System.IO.File.ReadAllText(tempComparePath));
                            string sourceText = TextNormalizer.NormalizeText(System.IO.File.ReadAllText(sourceFilePath));
                            if (existingText == sourceText)
                            {
                                // Types match - skip
                                messages.Add(ExportMessage.Info(displayName, "UDT Source", "UDT '" + typeName + "' is identical - skipped"));
                                return new { success = true, skipped = true, importedFile = sourceFilePath, messages = messages };
                            }
                            // No return here, so the code falls through to the replacement steps
                            // below.
                            messages.Add(ExportMessage.Info(displayName, "UDT Source", "UDT '" + typeName + "' differs - it will be replaced"));
                        }
                        else
                        {
                            // Comparison failed - safer to skip than risk creating broken duplicates.
                            // User can press "Overwrite All" to force the update despite comparison failure.
                            messages.Add(ExportMessage.Warning(displayName, "UDT Source", "UDT '" + typeName + "' exists but comparison failed - skipping (use 'Overwrite All' to force update)", null, null));
                            return new { success = true, skipped = true, importedFile = sourceFilePath, messages = messages };
                        }
                    }
                    finally
                    {
                        if (System.IO.File.Exists(tempComparePath))
                        {
                            System.IO.File.Delete(tempComparePath);
                        }
                    }
                }
                
                // The subtree's external source group is used when the settings provide one;
                // otherwise the PLC's own group is used.
                var sourceComposition = (importOptions.GetSubtreePlcExternalSourceGroup() ?? plc.ExternalSourceGroup).ExternalSources;
                // A leftover source with the same base name is removed first, so the new one can
                // be created under that name.
                var existingSource = sourceComposition.Find(fileBaseName);

                // Delete existing source if it exists
                if (existingSource != null)
                {
                    existingSource.Delete();
                }

                var createdSource = sourceComposition.CreateFromFile(fileBaseName, sourceFilePath);
                // A null result stops the import before anything is generated.
                if (createdSource == null)
                {
                    messages.Add(ExportMessage.Error(displayName, "UDT Source", "Failed to create external source", "CreateFromFile returned null", null));
                    return new { success = false, error = "Failed to create external source", messages = messages };
                }

                // Generate types from source into the dedicated subtree target group when provided
                IList<IEngineeringObject>? generatedObjects = null;
                // The outer finally deletes the temporary external source after success, failure
                // and every early return alike.
                try
                {
                    try
                    {
                        generatedObjects = GenerateUdtTypesFromSource(createdSource, targetUserGroup);
                    }
                    catch (EngineeringException genEx)
                    {
                        // The failure message mentions that the existing UDT is unchanged only
                        // when one was found.
                        string genError = ExceptionFormatter.Format(genEx);
                        string genFailureMessage = "TIA Portal rejected " + displayName + ": " + CompileMessageFormatter.FormatMessage(genError) + " - nothing was imported" +
                            (existing != null ? ", UDT '" + typeName + "' in TIA Portal is unchanged" : "");
                        messages.Add(ExportMessage.Error(displayName, "UDT Source", genFailureMessage, genError, sourceFilePath));
                        return new { success = false, error = genFailureMessage, importedFile = sourceFilePath, messages = messages };
                    }

                    // Types generated outside the target group are deleted and generated again into it
                    var misplacedTypes = generatedObjects.OfType<PlcType>().Where(t => !targetGroup.Equals(t.Parent)).ToList();
                    // Only PlcType objects are checked; other generated objects are never treated
                    // as misplaced. Misplaced types are deleted, and the same source is generated
                    // once more into the target group. The second result replaces generatedObjects
                    // and is not checked again.
                    if (misplacedTypes.Count > 0)
                    {
                        string misplacedNames = string.Join(", ", misplacedTypes.Select(t => "'" + t.Name + "'"));
                        try
                        {
                            foreach (PlcType misplaced in misplacedTypes)
                            {
                                // An exception here or in the regeneration skips the Info message
                                // and returns a move failure instead.
                                misplaced.Delete();
                            }
                            generatedObjects = GenerateUdtTypesFromSource(createdSource, targetUserGroup);
                            messages.Add(ExportMessage.Info(displayName, "UDT Source", "Moved " + misplacedNames + " to " + plc.Name + groupNote));
                        }
                        catch (EngineeringException moveEx)
                        {
                            string moveError = ExceptionFormatter.Format(moveEx);
                            string moveFailureMessage = misplacedNames + " could not be moved to " + plc.Name + groupNote + ": " + CompileMessageFormatter.FormatMessage(moveError);
                            messages.Add(ExportMessage.Error(displayName, "UDT Source", moveFailureMessage, moveError, sourceFilePath));
                            return new { success = false, error = moveFailureMessage, importedFile = sourceFilePath, messages = messages };
                        }
                    }
                }
                finally
                {
                    try
                    {
                        // A failed delete is ignored, so it cannot replace the import's own result
                        // or exception.
                        createdSource.Delete();
                    }
                    catch
                    {
                        /* Best-effort */
                    }
                }

                // Uses the final result, which is the regenerated list when types had to be moved.
                if (generatedObjects != null && generatedObjects.Count > 0)
                {
                    var typeNames = new List<string>();
                    foreach (IEngineeringObject generated in generatedObjects)
                    {
                        // The result collection can hold more than PlcTypes (library types, blocks): name each directly
                        if (generated is PlcType generatedType)
                            typeNames.Add(generatedType.Name);
                        else
                            typeNames.Add(generated.GetType().Name);
                    }
                    string generatedMessage = string.Join(", ", typeNames);
                    // Example: "Generated 2 type(s): Motor, Valve to PLC_1 (group: Drives)".
                    messages.Add(ExportMessage.Success(displayName, "UDT Source", sourceFilePath, $"Generated {generatedObjects.Count} type(s): {generatedMessage} to {plc.Name}{groupNote}"));
                    return new { success = true, importedFile = sourceFilePath, generatedTypes = typeNames, messages = messages };
                }
                else
                {
                    // Generation that produces nothing still counts as success, with a warning.
                    messages.Add(ExportMessage.Warning(displayName, "UDT Source", "External source processed but no types were generated", null, null));
                    return new { success = true, importedFile = sourceFilePath, message = "No types generated", messages = messages };
                }
            }
            catch (EngineeringException ex)
            {
                // Openness errors that are not handled closer to where they happen end up here.
                string error = ExceptionFormatter.Format(ex);
                messages.Add(ExportMessage.Error(displayName, "UDT Source", "Failed to export UDT source to TIA Portal", error, sourceFilePath));
                return new { success = false, error = error, importedFile = sourceFilePath, messages = messages };
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failure to read the source file, produces the
                // same result shape as the Openness case.
                string error = ExceptionFormatter.Format(ex);
                messages.Add(ExportMessage.Error(displayName, "UDT Source", "Failed to export UDT source to TIA Portal", error, sourceFilePath));
                return new { success = false, error = error, importedFile = sourceFilePath, messages = messages };
            }
        }

        /// <summary>
        /// Generate types from source. When <paramref name="targetUserGroup"/> is null, TIA places types in the PLC type tree root
        /// through the overload without a target group.
        /// </summary>
        private static IList<IEngineeringObject> GenerateUdtTypesFromSource(
            PlcExternalSource source,
            PlcTypeUserGroup? targetUserGroup)
        {
            // A null group makes TIA place the types itself, without a target group.
            if (targetUserGroup == null)
            {
                return source.GenerateBlocksFromSource(GenerateBlockOption.None);
            }
            return source.GenerateBlocksFromSource(targetUserGroup, GenerateBlockOption.None);
        }

        /// <summary>
        /// Depth-first search: a group's own types are checked before its subgroups, in collection
        /// order. The first name match ignoring case wins, so "motor" finds "Motor". Returns null
        /// if nothing matches.
        /// </summary>
        private static PlcType? FindTypeAnywhereInTree(PlcTypeGroup group, string typeName)
        {
            var direct = System.Linq.Enumerable.FirstOrDefault(group.Types, t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase));
            if (direct != null)
            {
                return direct;
            }

            foreach (PlcTypeUserGroup sub in group.Groups)
            {
                var hit = FindTypeAnywhereInTree(sub, typeName);
                if (hit != null) return hit;
            }

            return null;
        }
    }
}
