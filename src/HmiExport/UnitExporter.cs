/*
 * Lists and exports the Software Units of a PLC found in a project. The three public methods do
 * their work inside Task.Run and return an anonymous result object instead of throwing. ListUnits
 * reports each unit's metadata plus recursive counts of its blocks, types and tag tables.
 * ExportUnits and ExportUnit resolve the PLC and hand each selected unit to ExportOneUnit. That
 * method writes the _unit.json header first, then runs the block, data type and tag table
 * exporters in that order and sums their succeeded, failed and skipped counts into one shared
 * message list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exports Software Unit content (Program blocks / PLC data types / PLC tags) per unit:
    /// each unit gets its own sub-folder containing the exported content plus a _unit.json header.
    /// </summary>
    public class UnitExporter
    {
        private readonly DeviceLocator _devices;
        private readonly BlockImportService _blockImport;
        /// <summary>
        /// Despite its name, this ExportSettings instance is used here only through
        /// ExportTypeFiles, for the PLC data types section of each unit.
        /// </summary>
        private readonly ExportSettings _udtImport;
        private readonly TagTableImportService _tagTableImport;

        /// <summary>
        /// All four collaborators are required and checked once here, so a null fails at
        /// construction with ArgumentNullException and later calls use the fields without further
        /// checks.
        /// </summary>
        public UnitExporter(
            DeviceLocator devices,
            BlockImportService blockImport,
            ExportSettings udtImport,
            TagTableImportService tagTableImport)
        {
            _devices = devices ?? throw new ArgumentNullException(nameof(devices));
            _blockImport = blockImport ?? throw new ArgumentNullException(nameof(blockImport));
            _udtImport = udtImport ?? throw new ArgumentNullException(nameof(udtImport));
            _tagTableImport = tagTableImport ?? throw new ArgumentNullException(nameof(tagTableImport));
        }

        /// <summary>Lists the Software Units of a PLC without exporting contents.</summary>
        public Task<object> ListUnits(Project currentProject, string plcIdentifier)
        {
            return Task.Run<object>(() =>
            {
                try
                {
                    var resolved = PlcSoftwareLocator.FindDeviceAndPlc(_devices, currentProject, plcIdentifier);
                    // Item3 is a ready-made error result from the locator and is returned as is
                    // when present; otherwise Item1 is the PLC software used below.
                    if (resolved.Item3 != null) return resolved.Item3;

                    var plc = resolved.Item1;
                    var units = new List<object>();

                    // A unit without a given group reports 0 for it instead of walking a tree.
                    foreach (var u in UnitLookup.EnumerateUnits(plc))
                    {
                        var blocks = u.BlockGroup();
                        var types = u.TypeGroup();
                        var tags = u.TagTableGroup();
                        units.Add(new
                        {
                            Name = u.Name,
                            Kind = (u.GetKind() == UnitLookup.UnitKind.Safety ? "safety" : "plc"),
                            Author = u.GetAuthor(),
                            Comment = u.GetComment(),
                            Namespace = u.GetNamespacePreset(),
                            Blocks = (blocks != null ? CountBlocks(blocks) : 0),
                            Udts = (types != null ? CountTypes(types) : 0),
                            TagTables = (tags != null ? CountTagTables(tags) : 0)
                        });
                    }

                    // CanExport comes from HasUnitGroup on its own and does not depend on how many
                    // units were listed.
                    return new { Success = true, CanExport = UnitLookup.HasUnitGroup(plc), Units = units };
                }
                catch (Exception ex)
                {
                    // Details carries the full exception text with its stack trace, while Error
                    // holds only the message.
                    return new { Success = false, Error = ex.Message, Details = ex.ToString() };
                }
            });
        }

        /// <summary>Exports every Software Unit of the PLC.</summary>
        public Task<object> ExportUnits(Project currentProject, string plcIdentifier, string outputPath, TiaExportOptions options)
        {
            return Task.Run<object>(() =>
            {
                var messages = new List<ExportMessage>();
                // Running totals across all units, fed by each unit's UnitExportResult.
                int exported = 0, faults = 0, skipped = 0;
                var unitResults = new List<object>();
                try
                {
                    var resolved = PlcSoftwareLocator.FindDeviceAndPlc(_devices, currentProject, plcIdentifier);
                    if (resolved.Item3 != null) return resolved.Item3;
                    var plc = resolved.Item1;

                    // A PLC without the unit group is reported here as a success with CanExport
                    // false and zero counts, whereas ExportUnit reports the same case as a
                    // failure.
                    if (!UnitLookup.HasUnitGroup(plc))
                    {
                        return new
                        {
                            Success = true,
                            CanExport = false,
                            Exported = 0,
                            Units = 0,
                            Messages = messages,
                            Message = "Software Units are not supported by this TIA Portal version (V18+)."
                        };
                    }

                    foreach (var unit in UnitLookup.EnumerateUnits(plc))
                    {
                        // The per-unit try lets one unit's exception count as a single fault and
                        // the loop go on. Such a unit gets no entry in unitResults, so Units
                        // counts only units whose export returned.
                        try
                        {
                            var res = ExportOneUnit(unit, outputPath, options, messages, plc);
                            exported += res.exportedCount;
                            faults += res.failureCount;
                            skipped += res.skippedCount;
                            unitResults.Add(new { Name = unit.Name, Kind = unit.GetKind() == UnitLookup.UnitKind.Safety ? "safety" : "plc", Path = res.unitFolder, Exported = res.exportedCount, Faults = res.failureCount, Skipped = res.skippedCount });
                        }
                        catch (Exception ex)
                        {
                            faults++;
                            messages.Add(ExportMessage.Error(unit.Name, "Unit", "Failed to export unit '" + unit.Name + "': " + ex.Message, ex.ToString()));
                        }
                    }

                    // Exported is the sum of all three counts, meaning every item attempted, and
                    // Blocks holds the successes from all three sections, not only blocks. For
                    // example, 10 succeeded, 1 failed and 2 skipped give Exported 13, Blocks 10,
                    // Errors 1, Warnings 2 and Success false.
                    return new
                    {
                        Success = (faults == 0),
                        CanExport = true,
                        Exported = exported + faults + skipped,
                        Units = unitResults.Count,
                        Blocks = exported,
                        Errors = faults,
                        Warnings = skipped,
                        UnitResults = unitResults,
                        Messages = messages
                    };
                }
                catch (Exception ex)
                {
                    // Reached when PLC resolution or unit enumeration throws; messages already
                    // gathered from earlier units are kept in the result.
                    messages.Add(ExportMessage.Error("ExportUnits", "Operation", ex.Message, ex.ToString()));
                    return new { Success = false, Error = ex.Message, Messages = messages };
                }
            });
        }

        /// <summary>Exports a single Software Unit addressed by its name.</summary>
        public Task<object> ExportUnit(Project currentProject, string plcIdentifier, string unitName, string kind, string outputPath, TiaExportOptions options)
        {
            return Task.Run<object>(() =>
            {
                var messages = new List<ExportMessage>();
                try
                {
                    var resolved = PlcSoftwareLocator.FindDeviceAndPlc(_devices, currentProject, plcIdentifier);
                    if (resolved.Item3 != null) return resolved.Item3;
                    var plc = resolved.Item1;

                    if (!UnitLookup.HasUnitGroup(plc))
                    {
                        return new
                        {
                            Success = false,
                            CanExport = false,
                            Error = "Software Units are not supported by this TIA Portal version (V18+).",
                            Messages = messages
                        };
                    }

                    UnitLookup.UnitKind? familyFilter = UnitLookup.ParseKind(kind);
                    var unit = UnitLookup.FindUnit(plc, unitName, familyFilter);
                    // Nothing is written to disk when the name, with the optional kind filter,
                    // matches no unit.
                    if (unit == null)
                    {
                        return new { Success = false, Error = "Software Unit '" + unitName + "' not found", Messages = messages };
                    }

                    var res = ExportOneUnit(unit, outputPath, options, messages, plc);

                    // Uses the same count mapping as ExportUnits, applied to a single unit.
                    return new
                    {
                        Success = (res.failureCount == 0),
                        Unit = unit.Name,
                        Kind = unit.GetKind() == UnitLookup.UnitKind.Safety ? "safety" : "plc",
                        Path = res.unitFolder,
                        Exported = res.exportedCount + res.failureCount + res.skippedCount,
                        Blocks = res.exportedCount,
                        Errors = res.failureCount,
                        Warnings = res.skippedCount,
                        Messages = messages
                    };
                }
                catch (Exception ex)
                {
                    // The requested unitName serves as the message source because the unit may not
                    // have been found when the exception occurred.
                    messages.Add(ExportMessage.Error(unitName, "Unit", ex.Message, ex.ToString()));
                    return new { Success = false, Error = ex.Message, Messages = messages };
                }
            });
        }

        #region Export internals

        /// <summary>
        /// Per-unit totals handed back to ExportUnits and ExportUnit, plus the folder the unit was
        /// written to.
        /// </summary>
        private struct UnitExportResult
        {
            public string unitFolder;
            public int exportedCount;
            public int failureCount;
            public int skippedCount;
        }

        private UnitExportResult ExportOneUnit(UnitLookup.UnitEntry unit, string baseOutputPath, TiaExportOptions options,
            List<ExportMessage> messages, PlcSoftware plc)
        {
            // The folder is Units/<sanitised name> under the output path. Names that sanitise to
            // the same string share one folder.
            string unitDir = Path.Combine(baseOutputPath, "Units", SafeNameForFolder(unit.Name));
            // CreateDirectory succeeds when the folder already exists, so a repeated export writes
            // into the same folder.
            Directory.CreateDirectory(unitDir);

            // _unit.json header.
            WriteUnitExportFile(unit, unitDir);

            int exported = 0, faults = 0, skipped = 0;

            // Records the chosen format once per unit, before any section runs.
            messages.Add(ExportMessage.Info(unit.Name, "Unit/Options", "Format=" + options.Format));

            // ---- Program blocks ----
            PlcBlockGroup blockGroup = unit.BlockGroup();
            // Each section runs, and its subfolder is created, only when the unit has that group.
            if (blockGroup != null)
            {
                var blockDir = Path.Combine(unitDir, "Program blocks");
                Directory.CreateDirectory(blockDir);
                try
                {
                    // The block exporter updates the three counters directly by ref, so counts it
                    // made before throwing are kept and the catch adds one more fault on top.
                    _blockImport.ExportBlocks(blockGroup, blockDir, options, messages, ref exported, ref faults, ref skipped, plc);
                }
                catch (Exception ex)
                {
                    faults++;
                    messages.Add(ExportMessage.Error(unit.Name, "Unit/Blocks", "Failed to export blocks of unit '" + unit.Name + "': " + ex.Message, ex.ToString()));
                }
            }

            // ---- PLC data types ----
            PlcTypeGroup typeGroup = unit.TypeGroup();
            if (typeGroup != null)
            {
                var typeDir = Path.Combine(unitDir, "PLC data types");
                Directory.CreateDirectory(typeDir);
                // A fresh ValueTotals per section keeps the type counts apart from the tag counts.
                var res = new ValueTotals();
                try
                {
                    // Totals come back through the ValueTotals object: succeeded, failed
                    // and skipped. They are added only if the call
                    // returns normally, so partial counts from a throwing call are lost.
                    _udtImport.ExportTypeFiles(plc, typeGroup, typeDir, messages, res, options.UdtExportFormat);
                    exported += res.succeeded;
                    faults += res.failed;
                    skipped += res.skipped;
                }
                catch (Exception ex)
                {
                    faults++;
                    messages.Add(ExportMessage.Error(unit.Name, "Unit/UDTs", "Failed to export UDTs of unit '" + unit.Name + "': " + ex.Message, ex.ToString()));
                }
            }

            // ---- PLC tag tables ----
            PlcTagTableGroup tagGroup = unit.TagTableGroup();
            if (tagGroup != null)
            {
                var tagDir = Path.Combine(unitDir, "PLC tags");
                Directory.CreateDirectory(tagDir);
                var res = new ValueTotals();
                try
                {
                    // The GenerateXlsx option is passed straight through to the tag table
                    // exporter.
                    _tagTableImport.ExportTagTables(tagGroup, tagDir, messages, res, options.GenerateXlsx);
                    exported += res.succeeded;
                    faults += res.failed;
                    skipped += res.skipped;
                }
                catch (Exception ex)
                {
                    faults++;
                    messages.Add(ExportMessage.Error(unit.Name, "Unit/Tags", "Failed to export tag tables of unit '" + unit.Name + "': " + ex.Message, ex.ToString()));
                }
            }

            // The totals cover only this unit; callers add them to their own sums.
            return new UnitExportResult { unitFolder = unitDir, exportedCount = exported, failureCount = faults, skippedCount = skipped };
        }

        /// <summary>
        /// Writes the _unit.json header, passing any existing header content to the metadata writer.
        /// </summary>
        private static void WriteUnitExportFile(UnitLookup.UnitEntry unit, string dir)
        {
            try
            {
                // Any existing header content is read and handed to BuildMetadataJson together
                // with the unit's current properties and the UTC time.
                string path = Path.Combine(dir, "_unit.json");
                string existing = File.Exists(path) ? File.ReadAllText(path) : null;
                string merged = UnitMetadataWriter.BuildMetadataJson(
                    existing,
                    unit.Name,
                    unit.GetKind() == UnitLookup.UnitKind.Safety ? "safety" : "plc",
                    unit.GetAuthor(),
                    unit.GetComment(),
                    unit.GetNamespacePreset(),
                    DateTime.UtcNow);
                // When BuildMetadataJson returns null, the existing file, if any, is left
                // untouched.
                if (merged != null) File.WriteAllText(path, merged);
            }
            catch
            {
                // Header is best-effort metadata; never fail the export over it.
            }
        }

        #endregion

        /// <summary>
        /// Counts blocks in this group plus all user subgroups, recursively. A root with 3 blocks
        /// and two subgroups holding 2 and 4 gives 9.
        /// </summary>
        private static int CountBlocks(PlcBlockGroup group)
        {
            int count = group.Blocks.Count;
            foreach (PlcBlockUserGroup sub in group.Groups)
            {
                count += CountBlocks(sub);
            }
            return count;
        }

        /// <summary>
        /// Same recursive walk as CountBlocks, over data types and their user groups.
        /// </summary>
        private static int CountTypes(PlcTypeGroup group)
        {
            int count = group.Types.Count;
            foreach (PlcTypeUserGroup sub in group.Groups)
            {
                count += CountTypes(sub);
            }
            return count;
        }

        /// <summary>
        /// Same recursive walk, over tag tables and their user groups.
        /// </summary>
        private static int CountTagTables(PlcTagTableGroup group)
        {
            int count = group.TagTables.Count;
            foreach (PlcTagTableUserGroup sub in group.Groups)
            {
                count += CountTagTables(sub);
            }
            return count;
        }

        /// <summary>
        /// A null or empty name becomes "_". Otherwise each character invalid in a file name is
        /// replaced by '_', one for one, so the length is kept; on Windows "Line:1" becomes
        /// "Line_1".
        /// </summary>
        private static string SafeNameForFolder(string name)
        {
            if (string.IsNullOrEmpty(name)) return "_";
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
