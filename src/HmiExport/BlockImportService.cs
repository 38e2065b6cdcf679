using System;
using System.Collections.Generic;
using System.IO;
using App.MultiLingual;
using FunctionChartExport;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>Exports the blocks of a block group (seen from TIA's side, hence the name) to files in folders.</summary>
    public class BlockImportService
    {
        /// <summary>
        /// Writes each block to NAME.xml in <paramref name="dir"/> and each user group to a subfolder;
        /// an existing file is kept when overwriting is off or the block is unchanged (skipped).
        /// </summary>
        public void ExportBlocks(PlcBlockGroup group, string dir, TiaExportOptions options, List<ExportMessage> messages, ref int exported, ref int faults, ref int skipped, PlcSoftware plc)
        {
            foreach (PlcBlock block in group.Blocks)
            {
                bool? written = ExportFile(block.Name, Path.Combine(dir, BlockNameIndex.SanitizeFileName(block.Name) + ".xml"), options.OverwriteExisting, "Block", file => block.Export(file, Siemens.Engineering.ExportOptions.WithDefaults), messages);
                if (written == true) exported++;
                else if (written == false) skipped++;
                else faults++;
            }
            foreach (PlcBlockUserGroup sub in group.Groups)
            {
                ExportBlocks(sub, Path.Combine(dir, BlockNameIndex.SanitizeFileName(sub.Name)), options, messages, ref exported, ref faults, ref skipped, plc);
            }
        }

        /// <summary>
        /// Exports one object through <paramref name="export"/> to <paramref name="path"/>: true when
        /// written, false when the existing file was kept (overwriting off, or equal), null on failure.
        /// </summary>
        internal static bool? ExportFile(string name, string path, bool overwrite, string type, Action<FileInfo> export, List<ExportMessage> messages)
        {
            string temp = Path.Combine(Path.GetTempPath(), "tia_export_" + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
            try
            {
                if (File.Exists(path) && !overwrite)
                {
                    messages.Add(ExportMessage.Info(name, type, "Skipped existing file: " + Path.GetFileName(path)));
                    return false;
                }
                export(new FileInfo(temp));
                if (File.Exists(path) && (File.ReadAllText(path) == File.ReadAllText(temp) || path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && FileComparer.IsEquivalent(temp, path)))
                {
                    messages.Add(ExportMessage.Info(name, type, "No changes: " + Path.GetFileName(path)));
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(temp, path, true);
                messages.Add(ExportMessage.Success(name, type, path, "Exported: " + Path.GetFileName(path)));
                return true;
            }
            catch (Exception ex)
            {
                messages.Add(ExportMessage.Error(name, type, "Failed to export " + type + " '" + name + "'", ExceptionFormatter.Format(ex), path));
                return null;
            }
            finally
            {
                File.Delete(temp);
            }
        }
    }
}
