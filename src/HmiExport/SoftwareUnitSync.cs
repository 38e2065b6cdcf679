/*
 * Imports a Software Unit from a local folder into a device's PLC software and removes unit
 * content that no longer has local files. The folder's _unit.json supplies the unit name, kind,
 * author, comment and namespace preset. The unit is then found or created and its attributes are
 * set. Program blocks, PLC data types and PLC tag XML are imported next through the XML folder
 * importer, followed by any standalone .xlsx tag tables. Each part returns an anonymous result
 * that is read back dynamically and folded into shared succeeded, failed and skipped counters and
 * one message list. Orphan cleanup collects its outcome in an OrphanCleanupPlan, and a separate
 * method deletes whole units missing from a given list of local folder names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using FunctionChartExport;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Holds only the four readonly collaborators set in the constructor. Every public call
    /// resolves the device, PLC software and unit again, so no lookup result is carried between
    /// calls.
    /// </summary>
    public class SoftwareUnitSync
    {
        /// <summary>
        /// Resolves a device by name and its PLC software. Used by every public method and by
        /// FindUnitEntry.
        /// </summary>
        private readonly DeviceLocator _devices;

        /// <summary>
        /// Imports one part folder of XML exports. Its anonymous result is read dynamically for
        /// messages, success and counts.
        /// </summary>
        private readonly XmlExportToTia _xmlExportToTia;

        private readonly OrphanCleanup _orphanCleanup;

        /// <summary>
        /// Imports a single .xlsx tag table into the unit. Called once per workbook that has no
        /// sibling .xml file.
        /// </summary>
        private readonly XlsxTagTableImporter _xlsxTagTables;

        public SoftwareUnitSync(DeviceLocator devices, XmlExportToTia xmlExportToTia, OrphanCleanup orphanCleanup, XlsxTagTableImporter xlsxTagTables)
        {
            // Each collaborator is required, so a null argument fails construction at once rather
            // than deep inside an import.
            _devices = devices ?? throw new ArgumentNullException("devices");
            _xmlExportToTia = xmlExportToTia ?? throw new ArgumentNullException("xmlExportToTia");
            _orphanCleanup = orphanCleanup ?? throw new ArgumentNullException("orphanCleanup");
            _xlsxTagTables = xlsxTagTables ?? throw new ArgumentNullException("xlsxTagTables");
        }

        /// <summary>
        /// Validates the project, folder, metadata, device, PLC software and unit support in that
        /// order, and each failed check returns success false with an error text. createMissing
        /// controls both unit creation and the creation of missing items during part import.
        /// overwrite and verbose are passed through to every part import. When cleanOrphans is
        /// true, deletion of orphans runs for real after import and is not a dry run.
        /// </summary>
        public async Task<object> ImportUnitAsync(Project currentProject, string deviceName, string unitFolder, bool verbose = true, bool overwrite = false, bool createMissing = true, bool cleanOrphans = true)
        {
            // The whole import runs on a thread-pool thread. The nested importers are awaited
            // synchronously inside it through GetAwaiter().GetResult().
            return await Task.Run(delegate
            {
                // The message list and the three counters are shared by every part import.
                // AddCounts updates the counters by ref.
                List<ExportMessage> messages = new List<ExportMessage>();
                int succeeded = 0;
                int failed = 0;
                int skipped = 0;
                try
                {
                    if (currentProject == null)
                    {
                        // The early returns include the message list, which is still empty at this
                        // point.
                        return (object)new
                        {
                            success = false,
                            error = "No project selected",
                            messages = messages
                        };
                    }
                    if (!Directory.Exists(unitFolder))
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Folder not found: " + unitFolder,
                            messages = messages
                        };
                    }
                    // A missing or malformed _unit.json yields null, and the null-conditional
                    // chain then gives a null name, so both cases end in the same 'name' error.
                    JObject metadata = ReadUnitMetadata(unitFolder);
                    string unitName = metadata?.GetValue("name")?.ToString();
                    if (string.IsNullOrWhiteSpace(unitName))
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Missing or invalid 'name' in _unit.json",
                            messages = messages
                        };
                    }
                    string kind = metadata?.GetValue("kind")?.ToString();
                    // The raw kind string is kept for the part importers and for the reported
                    // result. The parsed nullable kind is used for unit lookup, creation and
                    // attributes.
                    UnitLookup.UnitKind? unitKind = UnitLookup.ParseKind(kind);
                    string author = metadata?.GetValue("author")?.ToString();
                    string comment = metadata?.GetValue("comment")?.ToString();
                    string namespacePreset = metadata?.GetValue("namespacePreset")?.ToString();
                    Device device = _devices.FindDevice(deviceName);
                    if (device == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Device '" + deviceName + "' not found",
                            messages = messages
                        };
                    }
                    PlcSoftware plcSoftware = _devices.GetPlcSoftware(device);
                    if (plcSoftware == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "PLC software not found",
                            messages = messages
                        };
                    }
                    // Units need a unit group in the PLC software. Without one, nothing is
                    // attempted and an error is returned.
                    if (!UnitLookup.HasUnitGroup(plcSoftware))
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Software Units are not supported on this TIA Portal runtime (requires V18+)",
                            messages = messages
                        };
                    }
                    // Existence is checked first so that the 'Created' info message appears only
                    // when a unit was actually created. With createMissing false, a missing unit
                    // aborts before any part is imported.
                    if (UnitLookup.FindUnit(plcSoftware, unitName, unitKind) == null)
                    {
                        if (!createMissing)
                        {
                            return (object)new
                            {
                                success = false,
                                error = "Software Unit '" + unitName + "' not found on device '" + deviceName + "'",
                                messages = messages
                            };
                        }
                        if (UnitLookup.FindOrCreateUnit(plcSoftware, unitName, unitKind) == null)
                        {
                            return (object)new
                            {
                                success = false,
                                error = "Software Unit '" + unitName + "' could not be created on device '" + deviceName + "'",
                                messages = messages
                            };
                        }
                        messages.Add(ExportMessage.Info(unitName, "Unit", "Created Software Unit '" + unitName + "'"));
                    }
                    // Attributes are applied to both existing and newly created units, so edits to
                    // _unit.json reach a unit that is already on the device.
                    UnitLookup.SetUnitAttributes(plcSoftware, unitName, unitKind, author, comment, namespacePreset);
                    // Parts are imported in a fixed sequence, and a failing part does not stop the
                    // later ones. For example, a result of success true with successCount 5,
                    // skippedCount 2 and errorCount 1 adds 5, 2 and 1 to the counters. A result
                    // with success false adds 1 to failed plus an error message labelled 'Program
                    // blocks'.
                    AddCounts(ImportPartFolder(currentProject, deviceName, unitName, kind, unitFolder, UnitPaths.ProgramBlocks, "Program blocks", verbose, overwrite, createMissing, messages), "Program blocks", messages, ref succeeded, ref failed, ref skipped);
                    AddCounts(ImportPartFolder(currentProject, deviceName, unitName, kind, unitFolder, UnitPaths.DataTypes, "PLC data types", verbose, overwrite, createMissing, messages), "PLC data types", messages, ref succeeded, ref failed, ref skipped);
                    AddCounts(ImportPartFolder(currentProject, deviceName, unitName, kind, unitFolder, UnitPaths.PlcTags, "PLC tags", verbose, overwrite, createMissing, messages), "PLC tags", messages, ref succeeded, ref failed, ref skipped);
                    // Runs after the XML tag import. Workbooks whose .xml twin exists are skipped
                    // there, so a table is not imported twice.
                    AddCounts(ImportXlsxTagTables(currentProject, deviceName, unitName, kind, unitFolder, verbose, overwrite, messages), "PLC tags (.xlsx)", messages, ref succeeded, ref failed, ref skipped);
                    if (cleanOrphans)
                    {
                        // Cleanup problems come back as warning messages only and never change
                        // failed, so they do not turn success false.
                        messages.AddRange(BuildCleanupPlan(deviceName, unitName, kind, unitFolder, dryRun: false).BuildMessages());
                    }
                    return (object)new
                    {
                        // success depends only on the failed count. imported is the sum of all
                        // three counters. When _unit.json gave no kind, the reported kind is
                        // derived from the parsed kind: 'safety' for Safety and 'plc' otherwise.
                        success = failed == 0,
                        unitName = unitName,
                        kind = kind ?? ((unitKind == UnitLookup.UnitKind.Safety) ? "safety" : "plc"),
                        imported = succeeded + failed + skipped,
                        succeeded = succeeded,
                        failed = failed,
                        skipped = skipped,
                        messages = messages
                    };
                }
                catch (Exception exception)
                {
                    // Any exception ends the import. Messages gathered before the failure are
                    // kept, and the formatted error is added to them.
                    string error = ExceptionFormatter.Format(exception);
                    messages.Add(ExportMessage.Error("ImportUnit", "Operation", "Failed to import Software Unit", error));
                    return (object)new
                    {
                        success = false,
                        error = error,
                        messages = messages
                    };
                }
            });
        }

        /// <summary>
        /// Returns null when _unit.json is absent or cannot be read or parsed. Every exception is
        /// swallowed, so callers only see a null and report a missing name.
        /// </summary>
        private JObject ReadUnitMetadata(string unitFolder)
        {
            string path = Path.Combine(unitFolder, "_unit.json");
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return JObject.Parse(File.ReadAllText(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes every Software Unit on the device whose name matches none of the given local
        /// folder names. With dryRun, the units that would be deleted are only listed, and deleted
        /// and deletedCount then describe that candidate set.
        /// </summary>
        public async Task<object> DeleteOrphanedUnitsAsync(Project currentProject, string deviceName, string[] localUnitFolders, bool dryRun = false)
        {
            return await Task.Run(delegate
            {
                List<ExportMessage> messages = new List<ExportMessage>();
                List<string> deleted = new List<string>();
                List<string> failures = new List<string>();
                List<string> warnings = new List<string>();
                try
                {
                    if (currentProject == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "No project selected",
                            messages = messages
                        };
                    }
                    Device device = _devices.FindDevice(deviceName);
                    if (device == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Device '" + deviceName + "' not found",
                            messages = messages
                        };
                    }
                    PlcSoftware plcSoftware = _devices.GetPlcSoftware(device);
                    if (plcSoftware == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "PLC software not found",
                            messages = messages
                        };
                    }
                    // An unsupported runtime is reported as success with supported false and an
                    // empty deleted list, because there are no units to compare.
                    if (!UnitLookup.HasUnitGroup(plcSoftware))
                    {
                        return (object)new
                        {
                            success = true,
                            supported = false,
                            deleted = deleted,
                            messages = messages
                        };
                    }
                    // A null array counts as empty and blank entries are dropped. Matching is
                    // case-insensitive, so a folder 'Motors' keeps a unit named 'MOTORS'.
                    HashSet<string> localNames = new HashSet<string>((localUnitFolders ?? Array.Empty<string>()).Where((string local) => !string.IsNullOrWhiteSpace(local)), StringComparer.OrdinalIgnoreCase);
                    // Guard against an empty set. Without it, every unit would count as an orphan
                    // and be deleted. A warning is returned instead and nothing is touched.
                    if (localNames.Count == 0)
                    {
                        warnings.Add("Nothing deleted: no local Software Unit folders were given (empty or wrong folder)");
                        return (object)new
                        {
                            success = true,
                            supported = true,
                            dryRun = dryRun,
                            deleted = deleted.ToArray(),
                            deletedCount = 0,
                            failed = failures.ToArray(),
                            warnings = warnings.ToArray(),
                            messages = messages
                        };
                    }
                    // The units are copied into a list before the loop, so the loop walks a fixed
                    // list while units are being deleted.
                    foreach (UnitLookup.UnitEntry unit in UnitLookup.EnumerateUnits(plcSoftware).ToList())
                    {
                        // A unit is kept when either its exact name or its file-name-sanitised
                        // form matches a local folder, since the local folder may carry the
                        // sanitised name.
                        if (localNames.Contains(unit.Name) || localNames.Contains(BlockNameIndex.SanitizeFileName(unit.Name)))
                        {
                            continue;
                        }
                        // In a dry run DeleteUnit is never called. The name is recorded as a
                        // candidate and no message is added.
                        if (dryRun)
                        {
                            deleted.Add(unit.Name);
                            continue;
                        }
                        // DeleteUnit returns null on success and error text otherwise. A failure
                        // is recorded and the loop goes on to the remaining units.
                        string error = UnitLookup.DeleteUnit(unit);
                        if (error == null)
                        {
                            deleted.Add(unit.Name);
                            messages.Add(ExportMessage.Deleted(unit.Name, "Unit", "Deleted orphaned Software Unit: " + unit.Name));
                        }
                        else
                        {
                            failures.Add("Unit '" + unit.Name + "': " + error);
                            messages.Add(ExportMessage.Warning("DeleteOrphanedUnits", "Unit", "Failed to delete unit '" + unit.Name + "': " + error));
                        }
                    }
                    return (object)new
                    {
                        // Any failed deletion makes success false. Units deleted before and after
                        // that failure are still listed.
                        success = failures.Count == 0,
                        supported = true,
                        dryRun = dryRun,
                        deleted = deleted.ToArray(),
                        deletedCount = deleted.Count,
                        failed = failures.ToArray(),
                        warnings = warnings.ToArray(),
                        messages = messages
                    };
                }
                catch (Exception exception)
                {
                    string error = ExceptionFormatter.Format(exception);
                    messages.Add(ExportMessage.Error("DeleteOrphanedUnits", "Operation", "Failed to delete orphaned Software Units", error));
                    return (object)new
                    {
                        success = false,
                        error = error,
                        messages = messages
                    };
                }
            });
        }

        /// <summary>
        /// Runs only the orphan cleanup for one unit folder and returns each category separately.
        /// Unlike the other public methods, its early error returns carry no messages field.
        /// </summary>
        public async Task<object> DeleteOrphanedUnitItemsAsync(Project currentProject, string deviceName, string unitFolder, bool dryRun = false)
        {
            return await Task.Run(delegate
            {
                try
                {
                    if (currentProject == null)
                    {
                        return (object)new
                        {
                            success = false,
                            error = "No project selected"
                        };
                    }
                    if (!Directory.Exists(unitFolder))
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Folder not found: " + unitFolder
                        };
                    }
                    JObject metadata = ReadUnitMetadata(unitFolder);
                    string unitName = metadata?.GetValue("name")?.ToString();
                    if (string.IsNullOrWhiteSpace(unitName))
                    {
                        return (object)new
                        {
                            success = false,
                            error = "Missing or invalid 'name' in _unit.json"
                        };
                    }
                    // The kind is passed as the raw metadata string, and FindUnitEntry parses it.
                    // If the unit cannot be found, the plan is empty and only its status message
                    // is set.
                    OrphanCleanupPlan plan = BuildCleanupPlan(deviceName, unitName, metadata?.GetValue("kind")?.ToString(), unitFolder, dryRun);
                    OperationContext context = plan.Context;
                    return (object)new
                    {
                        // success reflects only the errors recorded in the context. Warnings and
                        // kept items do not affect it.
                        success = context.Errors.Count == 0,
                        dryRun = dryRun,
                        unitName = unitName,
                        blocks = plan.Blocks.ToArray(),
                        folders = plan.ProgramFolders.Select((string n) => "Program blocks/" + n).Concat(plan.TypeFolders.Select((string n) => "PLC data types/" + n)).Concat(plan.TagFolders.Select((string n) => "PLC tags/" + n)).ToArray(),
                        udts = plan.Udts.ToArray(),
                        tagTables = plan.TagTables.ToArray(),
                        totalCount = plan.TotalCount,
                        kept = context.Kept.ToArray(),
                        warnings = context.Warnings.ToArray(),
                        errors = ((context.Errors.Count > 0) ? context.Errors.ToArray() : null),
                        status = plan.StatusMessage,
                        messages = plan.BuildMessages()
                    };
                }
                catch (Exception exception)
                {
                    return (object)new
                    {
                        success = false,
                        error = ExceptionFormatter.Format(exception)
                    };
                }
            });
        }

        /// <summary>
        /// Resolves one part subfolder of the unit. A missing part counts as an empty success, so a
        /// unit without, say, data types still imports cleanly. The import recurses, skips
        /// unchanged files and continues past errors, and it blocks with GetResult because it is
        /// already running on a pool thread.
        /// </summary>
        private object ImportPartFolder(Project project, string deviceName, string unitName, string kind, string unitFolder, string[] partPath, string label, bool verbose, bool overwrite, bool createMissing, List<ExportMessage> messages)
        {
            string partFolder = UnitPaths.Resolve(unitFolder, partPath);
            if (partFolder == null || !Directory.Exists(partFolder))
            {
                return new
                {
                    success = true,
                    totalCount = 0,
                    successCount = 0,
                    errorCount = 0,
                    skippedCount = 0,
                    messages = new List<ExportMessage>()
                };
            }
            object result = _xmlExportToTia.ImportFolderAsync(project, deviceName, unitName, kind, partFolder, new FolderImportOptions
            {
                Verbose = verbose,
                Recursive = true,
                SourceFolder = partFolder,
                SkipUnchanged = true,
                Overwrite = overwrite,
                CreateMissing = createMissing,
                StopOnError = false
            }).GetAwaiter().GetResult();
            // The 'as' cast yields null when messages is not a sequence of ExportMessage, and then
            // nothing is appended.
            IEnumerable<ExportMessage> partMessages = ((dynamic)result).messages as IEnumerable<ExportMessage>;
            if (partMessages != null)
            {
                messages.AddRange(partMessages);
            }
            // The importer's result is returned unchanged so that AddCounts can read its success
            // flag and counts.
            return result;
        }

        /// <summary>
        /// Walks the whole PLC tags tree for .xlsx workbooks and imports each one on its own. The
        /// result uses the same success, successCount, errorCount and skippedCount names as the
        /// part results, so AddCounts reads both the same way.
        /// </summary>
        private object ImportXlsxTagTables(Project project, string deviceName, string unitName, string kind, string unitFolder, bool verbose, bool overwrite, List<ExportMessage> messages)
        {
            int imported = 0;
            int failed = 0;
            int skipped = 0;
            string tagFolder = UnitPaths.Resolve(unitFolder, UnitPaths.PlcTags);
            if (tagFolder == null || !Directory.Exists(tagFolder))
            {
                return new
                {
                    success = true,
                    successCount = imported,
                    errorCount = failed,
                    skippedCount = skipped
                };
            }
            foreach (string xlsxFile in Directory.GetFiles(tagFolder, "*.xlsx", SearchOption.AllDirectories))
            {
                // A workbook with an .xml file of the same base name is left out and not counted.
                // For example, Tags/Motors.xlsx is ignored when Tags/Motors.xml exists, because
                // the XML pass handled it.
                if (File.Exists(Path.ChangeExtension(xlsxFile, ".xml")))
                {
                    continue;
                }
                string fileName = Path.GetFileName(xlsxFile);
                try
                {
                    object result = _xlsxTagTables.ImportAsync(project, deviceName, xlsxFile, verbose, overwrite, unitName, kind, tagFolder).GetAwaiter().GetResult();
                    IEnumerable<ExportMessage> tableMessages = ((dynamic)result).messages as IEnumerable<ExportMessage>;
                    if (tableMessages != null)
                    {
                        messages.AddRange(tableMessages);
                    }
                    // A result whose skipped property is missing or cannot be read throws inside
                    // the inner try and is counted as imported.
                    if (((dynamic)result).success == true)
                    {
                        bool wasSkipped = false;
                        try
                        {
                            wasSkipped = ((dynamic)result).skipped == true;
                        }
                        catch
                        {
                        }
                        if (wasSkipped)
                        {
                            skipped++;
                        }
                        else
                        {
                            imported++;
                        }
                    }
                    else
                    {
                        // The importer's own error text is used when it can be read, and 'Import
                        // failed' is used otherwise.
                        failed++;
                        string error = "Import failed";
                        try
                        {
                            error = ((dynamic)result).error?.ToString() ?? error;
                        }
                        catch
                        {
                        }
                        messages.Add(ExportMessage.Error(fileName, "TagTable", "Failed to import tag table: " + error));
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one workbook, including a failed dynamic read of messages
                    // or success, counts that file as failed and the loop continues.
                    failed++;
                    messages.Add(ExportMessage.Error(fileName, "TagTable", "Failed to import tag table", ex.Message));
                }
            }
            return new
            {
                success = failed == 0,
                successCount = imported,
                errorCount = failed,
                skippedCount = skipped
            };
        }

        /// <summary>
        /// If success reads as true, the three counts are added, each read defensively. Otherwise
        /// the whole part counts as a single failure and gets an error message with the label and
        /// the part's error text, or 'import failed' when no text is available. A missing success
        /// property is treated as false.
        /// </summary>
        private static void AddCounts(dynamic result, string label, List<ExportMessage> messages, ref int succeeded, ref int failed, ref int skipped)
        {
            bool success;
            try
            {
                success = result.success == true;
            }
            catch
            {
                success = false;
            }
            if (success)
            {
                succeeded += ReadCount(() => result.successCount);
                skipped += ReadCount(() => result.skippedCount);
                failed += ReadCount(() => result.errorCount);
                return;
            }
            failed += 1;
            string error = null;
            try
            {
                error = result.error?.ToString();
            }
            catch
            {
            }
            messages.Add(ExportMessage.Error(label, "Unit", label + ": " + (error ?? "import failed")));
        }

        /// <summary>
        /// Returns 0 when the property is missing, null or not convertible. Conversion uses the
        /// invariant culture, so a string '3' adds 3.
        /// </summary>
        private static int ReadCount(Func<object> read)
        {
            try
            {
                object value = read();
                return (value == null) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Each category is cleaned only when its local folder resolves, the unit has the matching
        /// group and IsSafeToClean accepts the folder. The OrphanDeleter calls fill the plan's
        /// lists. Exceptions become context errors instead of propagating, so an import that runs
        /// cleanup still returns its counts.
        /// </summary>
        private OrphanCleanupPlan BuildCleanupPlan(string deviceName, string unitName, string kind, string unitFolder, bool dryRun)
        {
            OrphanCleanupPlan plan = new OrphanCleanupPlan(dryRun);
            OperationContext context = plan.Context;
            try
            {
                UnitLookup.UnitEntry unit = FindUnitEntry(deviceName, unitName, kind);
                if (unit == null)
                {
                    plan.StatusMessage = "Software Unit '" + unitName + "' not found - nothing to clean up";
                    return plan;
                }
                string blocksFolder = UnitPaths.Resolve(unitFolder, UnitPaths.ProgramBlocks);
                // Blocks are handled before program folders within the same group, and both steps
                // use the same local blocks folder.
                PlcBlockGroup blockGroup = unit.BlockGroup();
                if (blocksFolder != null && blockGroup != null && OrphanDeleter.IsSafeToClean(blocksFolder, context))
                {
                    OrphanDeleter.DeleteOrphanBlocks(blockGroup, blocksFolder, plan.Blocks, context);
                    OrphanDeleter.DeleteOrphanFolders(blockGroup, blocksFolder, plan.ProgramFolders, context);
                }
                string typesFolder = UnitPaths.Resolve(unitFolder, UnitPaths.DataTypes);
                PlcTypeGroup typeGroup = unit.TypeGroup();
                if (typesFolder != null && typeGroup != null && OrphanDeleter.IsSafeToClean(typesFolder, context))
                {
                    // Type folders and UDTs are collected in a single pass over the type group.
                    OrphanDeleter.DeleteOrphanTypes(typeGroup, typesFolder, plan.TypeFolders, plan.Udts, context);
                }
                string tagsFolder = UnitPaths.Resolve(unitFolder, UnitPaths.PlcTags);
                PlcTagTableGroup tagTableGroup = unit.TagTableGroup();
                if (tagsFolder != null && tagTableGroup != null && OrphanDeleter.IsSafeToClean(tagsFolder, context))
                {
                    // Tag folders and tag tables are collected in a single pass over the tag table
                    // group.
                    OrphanDeleter.DeleteOrphanTagTables(tagTableGroup, tagsFolder, plan.TagFolders, plan.TagTables, context);
                }
            }
            catch (Exception ex)
            {
                context.Errors.Add("Failed to delete orphaned items: " + ex.Message);
            }
            return plan;
        }

        /// <summary>
        /// Returns null when the device, its PLC software or the unit cannot be found, and callers
        /// treat that as nothing to clean.
        /// </summary>
        private UnitLookup.UnitEntry FindUnitEntry(string deviceName, string unitName, string kind)
        {
            Device device = _devices.FindDevice(deviceName);
            if (device == null)
            {
                return null;
            }
            PlcSoftware plcSoftware = _devices.GetPlcSoftware(device);
            if (plcSoftware == null)
            {
                return null;
            }
            return UnitLookup.FindUnit(plcSoftware, unitName, UnitLookup.ParseKind(kind));
        }

        /// <summary>
        /// Gathers the names of the orphans of one cleanup run per category. Its context carries
        /// the dry-run flag and the kept, warning and error lists.
        /// </summary>
        private sealed class OrphanCleanupPlan
        {
            public OrphanCleanupPlan(bool dryRun)
            {
                Context = new OperationContext(dryRun);
            }

            public OperationContext Context { get; }

            public List<string> Blocks { get; } = new List<string>();

            public List<string> ProgramFolders { get; } = new List<string>();

            public List<string> Udts { get; } = new List<string>();

            public List<string> TypeFolders { get; } = new List<string>();

            public List<string> TagTables { get; } = new List<string>();

            public List<string> TagFolders { get; } = new List<string>();

            public string StatusMessage { get; set; }

            /// <summary>
            /// Counts every deleted or candidate item across all six categories, but excludes kept
            /// items, warnings and errors.
            /// </summary>
            public int TotalCount => Blocks.Count + ProgramFolders.Count + Udts.Count + TypeFolders.Count + TagTables.Count + TagFolders.Count;

            /// <summary>
            /// Emits item messages in a fixed order: blocks, program folders, type folders, UDTs,
            /// tag folders and tag tables. Kept, warning and error entries follow, and errors are
            /// emitted at warning level.
            /// </summary>
            public List<ExportMessage> BuildMessages()
            {
                List<ExportMessage> messages = new List<ExportMessage>();
                foreach (string block in Blocks)
                {
                    messages.Add(CreateMessage(block, "Block", "block"));
                }
                foreach (string folder in ProgramFolders)
                {
                    messages.Add(CreateMessage(folder, "Folder", "folder"));
                }
                foreach (string folder in TypeFolders)
                {
                    messages.Add(CreateMessage(folder, "Folder", "type folder"));
                }
                foreach (string udt in Udts)
                {
                    messages.Add(CreateMessage(udt, "UDT", "UDT"));
                }
                foreach (string folder in TagFolders)
                {
                    messages.Add(CreateMessage(folder, "Folder", "tag folder"));
                }
                foreach (string tagTable in TagTables)
                {
                    messages.Add(CreateMessage(tagTable, "TagTable", "tag table"));
                }
                foreach (string kept in Context.Kept)
                {
                    messages.Add(ExportMessage.Info("DeleteOrphans", "Item", "Kept: " + kept));
                }
                foreach (string warning in Context.Warnings)
                {
                    messages.Add(ExportMessage.Warning("DeleteOrphans", "Item", warning));
                }
                foreach (string error in Context.Errors)
                {
                    messages.Add(ExportMessage.Warning("DeleteOrphans", "Item", error));
                }
                return messages;
            }

            /// <summary>
            /// A dry run produces an info message saying what would be deleted, and a real run
            /// produces a Deleted message.
            /// </summary>
            private ExportMessage CreateMessage(string name, string type, string label)
            {
                if (!Context.IsDryRun)
                {
                    return ExportMessage.Deleted(name, type, "Deleted orphaned " + label + ": " + name);
                }
                return ExportMessage.Info(name, type, "Would delete orphaned " + label + ": " + name);
            }
        }
    }
}
