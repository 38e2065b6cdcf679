/*
 * Imports SimaticML .xml and .udt files into a PLC or one of its software units. ImportFolderAsync
 * locates the PLC, builds one FunctionChartExport.ExportSettings from the options and the unit,
 * and passes each matching file in ordinal path order to ImportFile, counting the outcomes.
 * ImportFile chooses the importer or the target tree from the first "SW." element under the
 * document root. It skips existing objects unless overwriting, and can skip identical ones by
 * exporting a snapshot and comparing it with the file. Each file's outcome is an anonymous object
 * that Flag reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using App.MultiLingual;
using FunctionChartExport;
using Siemens.Engineering;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>How <see cref="XmlExportToTia"/> imports a folder.</summary>
    public class FolderImportOptions
    {
        public bool Verbose { get; set; }
        public bool Recursive { get; set; }
        /// <summary>
        /// Passed on as IgnoreBlockDifferences. During an overwrite, an existing object whose
        /// export matches the file is skipped instead of reimported.
        /// </summary>
        public bool SkipUnchanged { get; set; }
        public bool Overwrite { get; set; }
        public bool CreateMissing { get; set; }
        /// <summary>
        /// Ends the loop right after the first failed file, and the result then reports where it
        /// stopped.
        /// </summary>
        public bool StopOnError { get; set; }
        /// <summary>
        /// The folder whose subfolders name user groups. When it is null, no subtree root is passed
        /// to the settings.
        /// </summary>
        public string SourceFolder { get; set; }
    }

    /// <summary>
    /// Imports the .xml and .udt files of a folder into a PLC: technology objects through
    /// FunctionChartExport.TechnologyObjectExporter, UDT sources through UdtSourceImporter, and
    /// SimaticML blocks, data types and tag tables into the user group that their folder below
    /// SourceFolder names.
    /// </summary>
    public class XmlExportToTia
    {
        private readonly DeviceLocator devices;

        public XmlExportToTia(DeviceLocator devices)
        {
            this.devices = devices;
        }

        /// <summary>
        /// <paramref name="folder"/> may also name a single file. Without Verbose only warnings,
        /// errors and successes are reported. Blocks, data types and tag tables go into the software unit (unitName, kind) when it is found.
        /// </summary>
        public Task<object> ImportFolderAsync(Project project, string deviceName, string unitName, string kind, string folder, FolderImportOptions options)
        {
            return Task.Run<object>(() =>
            {
                var (plc, _, error) = PlcSoftwareLocator.FindDeviceAndPlc(devices, project, deviceName);
                if (error != null) return error;
                var messages = new List<ExportMessage>();
                // When no unit is found, unit stays null. Files then go to the PLC itself, and the
                // target type group and external source group stay null.
                var unit = UnitLookup.FindUnit(plc, unitName, UnitLookup.ParseKind(kind));
                // Overwrite and IgnoreBlockDifferences are the two settings ImportFile reads for
                // existing objects. SubtreeRoot is the base for the relative group path of each
                // file.
                var settings = new FunctionChartExport.ExportSettings { Overwrite = options.Overwrite, IgnoreBlockDifferences = options.SkipUnchanged, SubtreeRoot = options.SourceFolder, TargetTypeGroup = unit?.TypeGroup(), SubtreeExternalSourceGroup = unit?.ExternalSourceGroup() };
                // A path to an existing file is imported on its own. Otherwise the folder is
                // listed, and its subfolders are included only when Recursive is set.
                string[] files = File.Exists(folder) ? new[] { folder }
                    : Directory.GetFiles(folder, "*", options.Recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                int successCount = 0, skippedCount = 0, errorCount = 0;
                string stoppedAt = null;
                // The extension check ignores case. Ordinal path order fixes the import order, so,
                // for example, "B.xml" comes before "a.xml".
                foreach (string file in files.Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".udt", StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, StringComparer.Ordinal))
                {
                    object result = ImportFile(plc, unit?.UnitObject ?? plc, file, settings, messages);
                    // A failure counts as an error, a success that was skipped counts as skipped,
                    // and anything else counts as a success.
                    if (!Flag(result, "success")) errorCount++;
                    else if (Flag(result, "skipped")) skippedCount++;
                    else successCount++;
                    // errorCount becomes positive only at the first failure. With StopOnError the
                    // loop therefore breaks right after that file, and later files are not tried.
                    if (errorCount > 0 && options.StopOnError)
                    {
                        stoppedAt = file;
                        break;
                    }
                }
                // Info messages are removed only after the loop. They are still collected during
                // the import, and "info" is compared exactly.
                if (!options.Verbose) messages.RemoveAll(message => message.Type == "info");
                // success is false only when the loop stopped. Without StopOnError, failures show
                // only in errorCount and the messages.
                return new { success = stoppedAt == null, successCount, skippedCount, errorCount, error = stoppedAt == null ? null : "Stopped at the first error: " + stoppedAt, messages };
            });
        }

        /// <summary>
        /// owner is the unit object or the PLC. It is dynamic so that either one can supply
        /// BlockGroup, TypeGroup and TagTableGroup.
        /// </summary>
        private static object ImportFile(PlcSoftware plc, dynamic owner, string file, FunctionChartExport.ExportSettings settings, List<ExportMessage> messages)
        {
            string fileName = Path.GetFileName(file);
            try
            {
                // .udt sources go straight to UdtSourceImporter, without loading them as XML.
                if (file.EndsWith(".udt", StringComparison.OrdinalIgnoreCase))
                    return new UdtSourceImporter().ImportUdtSource(plc, file, settings, messages);
                // The kind is the local name of the first child of the document root that starts
                // with "SW.". For example, children named Engineering and SW.Blocks.FB give
                // "SW.Blocks.FB". When there is no such child the kind is "", which ends in the
                // throw below.
                string root = XDocument.Load(file).Root?.Elements().Select(element => element.Name.LocalName).FirstOrDefault(name => name.StartsWith("SW.", StringComparison.Ordinal)) ?? "";
                if (root.StartsWith("SW.TechnologicalObjects.", StringComparison.Ordinal))
                    return new FunctionChartExport.TechnologyObjectExporter().ExportTechnologyObject(plc, file, settings, messages);
                // The prefix chooses the tree: blocks, types or tag tables. Any other kind throws,
                // and the catch records it as a failure.
                dynamic tree = root.StartsWith("SW.Blocks.", StringComparison.Ordinal) ? owner.BlockGroup
                    : root.StartsWith("SW.Types.", StringComparison.Ordinal) ? owner.TypeGroup
                    : root.StartsWith("SW.Tags.", StringComparison.Ordinal) ? (dynamic)owner.TagTableGroup
                    : throw new EngineeringException("The file holds no PLC block, data type, tag table or technology object");
                // A relative group path is computed only when the settings report a subtree.
                // Otherwise folder stays null and the tree root is the default target.
                string folder = settings.IsSubtree() ? OrphanDeleter.GetRelativeSubfolder(file, settings.GetSubtreeRootPathString()) : null;
                string name = BlockNameIndex.ReadXmlElementName(file, "SW.");
                // An existing object is found anywhere in the tree. Its parent group then becomes
                // the import target, so a reimport lands beside the old object; a new object goes
                // to the folder's group or to the tree root.
                dynamic existing = OrphanDeleter.FindInTree(tree, name);
                dynamic items = OrphanDeleter.Items(existing?.Parent ?? (string.IsNullOrEmpty(folder) ? tree : OrphanDeleter.ResolveGroup(tree, folder)));
                // Without Overwrite, an existing object is kept and the file is reported as
                // skipped.
                if (existing != null && !settings.Overwrite)
                {
                    messages.Add(ExportMessage.Info(fileName, root, ExistenceRules.BuildExistsMessage(root, name)));
                    return new { success = true, skipped = true };
                }
                // This point is reached only when overwriting. The snapshot compare runs only when
                // IgnoreBlockDifferences is set.
                if (existing != null && settings.IgnoreBlockDifferences && IsUnchanged(existing, file))
                {
                    messages.Add(ExportMessage.Info(fileName, root, "'" + name + "' is identical - skipped"));
                    return new { success = true, skipped = true };
                }
                // Override replaces the existing object when overwriting. A new object is imported
                // with no options.
                items.Import(new FileInfo(file), settings.Overwrite ? ImportOptions.Override : ImportOptions.None);
                messages.Add(ExportMessage.Success(fileName, root, file, "Imported '" + name + "' to " + plc.Name + (string.IsNullOrEmpty(folder) ? "" : " (group: " + folder + ")")));
                return new { success = true, skipped = false };
            }
            catch (Exception ex)
            {
                // Any exception, including unreadable XML and an unknown kind, is recorded with
                // the formatted exception and gives a failed, unskipped result.
                messages.Add(ExportMessage.Error(fileName, "Import", "Failed to import " + fileName, ExceptionFormatter.Format(ex), file));
                return new { success = false, skipped = false };
            }
        }

        private static bool IsUnchanged(dynamic existing, string file)
        {
            // A GUID in "N" format (32 hex digits) gives each compare its own temporary file name.
            string snapshot = Path.Combine(Path.GetTempPath(), "tia_compare_" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                existing.Export(new FileInfo(snapshot), Siemens.Engineering.ExportOptions.WithDefaults);
                return FileComparer.IsEquivalent(file, snapshot);
            }
            finally
            {
                // The snapshot is deleted even when the export or the compare throws. File.Delete
                // does not throw when the file is missing.
                File.Delete(snapshot);
            }
        }

        /// <summary>A flag of an importer's result, whichever case its name is written in; false when absent.</summary>
        private static bool Flag(object result, string name)
        {
            // The property name is matched ignoring case, and its value must equal a boxed true.
            // For example, {Success = true} counts, {success = "true"} does not, and a missing
            // property gives false.
            return result.GetType().GetProperties().Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && Equals(p.GetValue(result), true));
        }
    }
}
