/*
 * Exports each alarm user text list of one device's PLC into an export folder as document files.
 * It finds the PLC, snapshots its text lists and runs the licence check. Each list is then
 * exported into its own temporary directory, and a written file is copied into the folder only
 * when its bytes differ from the file already there. The per-list step shares a ValueTotals
 * object, the message list and a set of written file names with the caller. The final leftover
 * scan reads that set, so it must run after every list is exported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Licensing;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Alarm;
using Siemens.Engineering.SW.Alarm.TextLists;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exporting the text lists of PLC alarms (PlcAlarmUserTextlist) of a PLC.
    /// Each text list is exported as a document in the .s7tl file format
    /// (PlcAlarmUserTextlist.ExportAsDocument). A file in the export folder is only replaced
    /// when its content changed.
    /// </summary>
    public class PlcAlarmTextListExporter
    {
        /// <summary>
        /// Used both for the document name of each list and as the search pattern of the leftover
        /// scan.
        /// </summary>
        internal const string TextListExtension = ".s7tl";

        private readonly DeviceLocator devices;

        public PlcAlarmTextListExporter(DeviceLocator devices)
        {
            this.devices = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        public async Task<object> ExportTextListsAsync(Project currentProject, string deviceName, string exportPath)
        {
            // Runs on the thread pool, and the awaited result is the anonymous result object or a
            // returned error object.
            return await Task.Run(() =>
            {
                var exportMessages = new List<ExportMessage>();
                var stats = new ValueTotals();

                try
                {
                    // Item1 holds the PLC software and Item3 a ready-to-return error object; the
                    // error is checked before the software is used.
                    var located = PlcSoftwareLocator.FindDeviceAndPlc(devices, currentProject, deviceName);
                    var plcSoftware = located.Item1;
                    var locateError = located.Item3;
                    if (locateError != null)
                    {
                        return locateError;
                    }

                    // ToList takes one snapshot, so the empty check, the licence count and the
                    // loop all see the same lists.
                    var textLists = plcSoftware.PlcAlarmTextlistGroup.PlcAlarmUserTextlists.ToList();
                    if (textLists.Count == 0)
                    {
                        // The PLC has no text list. The export succeeded with an empty result.
                        // Projects without any text list stay free of empty placeholder files.
                        return (object)new
                        {
                            Success = true,
                            Total = 0,
                            Successful = 0,
                            Errors = 0,
                            Unchanged = 0,
                            Messages = exportMessages
                        };
                    }

                    // Runs only when there is at least one list and receives the list count; a
                    // non-null result aborts before the export folder is created.
                    object licenseError = LicenseGuard.ExecuteOperation(() => textLists.Count);
                    if (licenseError != null)
                    {
                        return licenseError;
                    }

                    Directory.CreateDirectory(exportPath);

                    // Holds bare file names, not paths, compared case-insensitively so the
                    // leftover scan matches regardless of casing.
                    var exportedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (var textList in textLists)
                    {
                        ExportSingleTextList(textList, exportPath, exportedFiles, exportMessages, stats);
                    }

                    // Must follow the loop; a file name missing from the set would be reported as
                    // left over.
                    WarnAboutLeftOverFiles(exportPath, exportedFiles, exportMessages);

                    return (object)new
                    {
                        Success = true,
                        Total = stats.Sum(),
                        Successful = stats.succeeded,
                        Errors = stats.failed,
                        Unchanged = stats.skipped,
                        Messages = exportMessages
                    };
                }
                catch (Exception ex)
                {
                    // Reached only by failures outside the per-list handling, such as locating the
                    // PLC or creating the folder, and the run then ends with Success false but
                    // keeps earlier messages.
                    exportMessages.Add(ExportMessage.Error("PLC alarm text lists", "Operation", ex.Message, ex.ToString(), null));
                    return (object)new { Success = false, Error = ex.Message, Messages = exportMessages };
                }
            });
        }

        /// <summary>
        /// Exports one text list into a temporary directory and copies the written documents
        /// into the export folder when they differ from the files already there.
        /// </summary>
        private static void ExportSingleTextList(
            PlcAlarmUserTextlist textList,
            string exportPath,
            HashSet<string> exportedFiles,
            List<ExportMessage> exportMessages,
            ValueTotals stats)
        {
            // For example, a list named "Motor/Status" gives "Motor_Status", so the document is
            // "Motor_Status.s7tl".
            var documentName = GetDocumentName(textList.Name);
            var fullFileName = documentName + TextListExtension;
            var exportedFilePath = Path.Combine(exportPath, fullFileName);

            // A fresh directory per list means every file found in it afterwards was written by
            // this one export.
            var tempDir = Path.Combine(Path.GetTempPath(), "TiaTextList_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            try
            {
                var exportResult = textList.ExportAsDocument(new FileInfo(Path.Combine(tempDir, fullFileName)));

                // Collected before the state check because the messages serve both as error detail
                // and as later warnings; a null result or null messages gives no warnings, and
                // blank texts are dropped.
                var warnings = exportResult?.Messages == null
                    ? new List<string>()
                    : exportResult.Messages.Select(m => m.Message).Where(m => !string.IsNullOrWhiteSpace(m)).ToList();

                // A null result is not treated as an error; the check for written files below
                // decides instead.
                if (exportResult != null && exportResult.State == DocumentResultState.Error)
                {
                    stats.failed++;
                    exportMessages.Add(ExportMessage.Error(
                        textList.Name, "PlcAlarmTextList", "TIA Portal could not export the text list",
                        string.Join(Environment.NewLine, warnings), exportedFilePath));
                    return;
                }

                // The export may have written several documents, or none at all.
                var writtenFiles = Directory.GetFiles(tempDir);
                // An export that reports no error but leaves the directory empty still counts as a
                // failure.
                if (writtenFiles.Length == 0)
                {
                    stats.failed++;
                    exportMessages.Add(ExportMessage.Error(
                        textList.Name, "PlcAlarmTextList", "TIA Portal wrote no document for the text list",
                        null, exportedFilePath));
                    return;
                }

                var wroteChanges = false;
                foreach (var writtenFile in writtenFiles)
                {
                    var targetPath = Path.Combine(exportPath, Path.GetFileName(writtenFile));
                    // Each written name is recorded even when the copy is skipped, so unchanged
                    // files are not reported as left over.
                    exportedFiles.Add(Path.GetFileName(writtenFile));

                    // Reads both files fully and compares them byte by byte; identical content
                    // leaves the target file untouched.
                    if (!File.Exists(targetPath) || !File.ReadAllBytes(targetPath).SequenceEqual(File.ReadAllBytes(writtenFile)))
                    {
                        File.Copy(writtenFile, targetPath, overwrite: true);
                        wroteChanges = true;
                    }
                }

                // A list counts once, as succeeded if any of its files was copied and as skipped
                // otherwise.
                if (wroteChanges)
                {
                    stats.succeeded++;
                    exportMessages.Add(ExportMessage.Success(textList.Name, "PlcAlarmTextList", exportedFilePath, "Exported (text list document)"));
                }
                else
                {
                    stats.skipped++;
                    exportMessages.Add(ExportMessage.Info(textList.Name, "PlcAlarmTextList", "No changes"));
                }

                // Warnings are added after the result message, both for changed and unchanged
                // lists.
                foreach (var warning in warnings)
                {
                    exportMessages.Add(ExportMessage.Warning(textList.Name, "PlcAlarmTextList", warning, null, exportedFilePath));
                }
            }
            catch (Exception ex)
            {
                // The failure is limited to this list, and the caller's loop continues with the
                // next one.
                stats.failed++;
                exportMessages.Add(ExportMessage.Error(textList.Name, "PlcAlarmTextList", "Could not export the text list", ex.Message, exportedFilePath));
            }
            finally
            {
                // Cleanup errors are swallowed so that they cannot escape to the outer handler and
                // abort the whole run.
                try { Directory.Delete(tempDir, recursive: true); } catch { }
            }
        }

        /// <summary>
        /// Reports the .s7tl files in the export folder that no text list wrote in this run.
        /// </summary>
        private static void WarnAboutLeftOverFiles(string exportPath, HashSet<string> freshlyWrittenFiles, List<ExportMessage> exportMessages)
        {
            // Searches only the top level of the export folder.
            foreach (var existingFile in Directory.GetFiles(exportPath, "*" + TextListExtension))
            {
                if (freshlyWrittenFiles.Contains(Path.GetFileName(existingFile))) continue;

                // Left-over files are reported, not deleted.
                exportMessages.Add(ExportMessage.Info(
                    Path.GetFileName(existingFile), "PlcAlarmTextList",
                    "TIA Portal has no text list of this name any more - the file was kept"));
            }
        }

        /// <summary>
        /// Replaces each character that is invalid in file names with '_' and trims whitespace; a
        /// name that ends up empty becomes "TextList".
        /// </summary>
        private static string GetDocumentName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var sanitized = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return sanitized.Length == 0 ? "TextList" : sanitized;
        }
    }
}
