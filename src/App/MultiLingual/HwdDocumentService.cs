/*
 * Exports and imports the hardware of the project returned by the injected delegate through TIA
 * Portal's HwdProvider service, each on a background task. Both methods resolve the project and
 * the service first, stage files in a temp directory with a random name, hand that directory to
 * the provider, turn the provider's messages into issue lines with DeviceLogParser, and delete the
 * directory in a finally block. Every outcome is an anonymous object with a success flag, an error
 * or details, and a list of ExportMessage entries, so callers must read it by property name. No
 * state is shared besides the project delegate, which is called anew for each operation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FunctionChartExport;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using TiaOpennessWrapper.Models;

namespace App.MultiLingual
{
    // Exports the open project's hardware configuration into an HWD document and
    // imports such a document back into the project.
    public class HwdDocumentService
    {
        /// <summary>
        /// Both file names come from the document name. For "Plant", the provider writes
        /// "Plant.yml" and "Plant.tia.lock.json".
        /// </summary>
        internal const string HwdDocumentExtension = ".yml";
        internal const string LockFileSuffix = ".tia.lock.json";

        /// <summary>
        /// Called at the start of each operation, so the project open at that moment is used. A
        /// null result ends the operation with "No project selected".
        /// </summary>
        private readonly Func<Project?> _project;
        public HwdDocumentService(Func<Project?> project)
        {
            _project = project ?? throw new ArgumentNullException("project");
        }
        /// <summary>
        /// Exceptions raised inside the try block become a failure result. Those raised before it,
        /// such as from the delegate, GetService or creating the temp directory, fault the returned
        /// task instead.
        /// </summary>
        public Task<object?> StartExport(string saveDirectory, string documentName)
        {
            return Task.Run<object?>(() =>
            {
                // ExportAsDocuments works against a file system path, so the export is
                // written into a plain directory and then copied into the target folder.
                List<ExportMessage> messages = new List<ExportMessage>();
                Project? project = _project();
                if (project == null)
                {
                    return new
                    {
                        success = false,
                        error = "No project selected",
                        messages = messages
                    };
                }
                // The service is checked before any temp directory exists, so these early returns
                // need no cleanup.
                HwdProvider service = project.GetService<HwdProvider>();
                if (service == null)
                {
                    return new
                    {
                        success = false,
                        error = "This TIA Portal offers no HWD export (HwdProvider)",
                        messages = messages
                    };
                }
                // The "N" format gives 32 hex digits without hyphens, so parallel exports get
                // separate directories.
                string tempDirectory = Path.Combine(Path.GetTempPath(), $"TiaHwd_{Guid.NewGuid():N}");
                Directory.CreateDirectory(tempDirectory);
                try
                {
                    // The result's State decides failure or warnings, and its Messages are reduced
                    // to issue lines plus the names of skipped modules.
                    HwdDocumentExportResult result = service.ExportAsDocuments(new DirectoryInfo(tempDirectory), documentName);
                    (List<string> issues, List<string> skippedModules) = DeviceLogParser.ExtractIssueLines(result.Messages.Select((HwdDocumentResultMessage message) => message.Message));
                    // On cancellation, saveDirectory is left untouched.
                    if (result.State == HwdDocumentResultState.Cancelled)
                    {
                        return new
                        {
                            success = false,
                            error = "TIA Portal could not export the hardware: " + string.Join(" ", issues),
                            messages = messages
                        };
                    }
                    // Creates any missing parent folders and does nothing if the folder already
                    // exists.
                    Directory.CreateDirectory(saveDirectory);
                    // The lock file name sits at index 1, which the counting in the loop compares
                    // against.
                    var fileNames = new string[2] { documentName + HwdDocumentExtension, documentName + LockFileSuffix };
                    int lockFilesSaved = 0;
                    foreach (string fileName in fileNames)
                    {
                        string exportedPath = Path.Combine(tempDirectory, fileName);
                        // A file the provider did not write is skipped, and any older copy in
                        // saveDirectory stays as it is.
                        if (File.Exists(exportedPath))
                        {
                            string destFileName = Path.Combine(saveDirectory, fileName);
                            // Only rewrite a file when its content really differs.
                            if (!File.Exists(destFileName) || !File.ReadAllBytes(destFileName).SequenceEqual(File.ReadAllBytes(exportedPath)))
                            {
                                File.Copy(exportedPath, destFileName, overwrite: true);
                                // lockFilesSaved counts only the lock file, so hardwareLockSaved is false when
                                // TIA Portal wrote none or it is identical to the one in saveDirectory.
                                if (fileName == fileNames[1]) lockFilesSaved++;
                            }
                        }
                    }
                    // The document is looked up in saveDirectory after copying, where an unchanged
                    // document is still present from an earlier export.
                    string savedPath = Path.Combine(saveDirectory, documentName + HwdDocumentExtension);
                    if (!File.Exists(savedPath))
                    {
                        return new
                        {
                            success = false,
                            error = "TIA Portal wrote no HWD document",
                            messages = messages
                        };
                    }
                    // Each issue becomes a warning tied to the saved document. These are the only
                    // entries the export adds to messages.
                    foreach (string issue in issues)
                    {
                        messages.Add(ExportMessage.Warning(documentName + HwdDocumentExtension, "HWD", issue, null, savedPath));
                    }
                    // deviceCount is parsed from the saved document text. hasWarnings is also set
                    // when modules were skipped, even if the provider reported plain success.
                    return new
                    {
                        success = true,
                        savedPath = savedPath,
                        hardwareLockSaved = (lockFilesSaved > 0),
                        deviceCount = DeviceLogParser.CountDevices(File.ReadAllText(savedPath)),
                        skippedModules = skippedModules,
                        hasWarnings = (result.State == HwdDocumentResultState.HasWarnings || skippedModules.Count > 0),
                        messages = messages
                    };
                }
                catch (Exception ex)
                {
                    // The messages list is still empty here, because warnings are added only after
                    // the copy has succeeded.
                    return new
                    {
                        success = false,
                        error = ExceptionFormatter.Format(ex),
                        messages = messages
                    };
                }
                finally
                {
                    // Deletion errors are swallowed so they cannot replace the result already
                    // being returned.
                    try
                    {
                        Directory.Delete(tempDirectory, recursive: true);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
        /// <summary>
        /// Follows the same pattern as the export. The document's base name serves both as the
        /// provider's document name and to find its lock file.
        /// </summary>
        public Task<object?> StartImport(string documentPath)
        {
            return Task.Run<object?>(() =>
            {
                List<ExportMessage> messages = new List<ExportMessage>();
                Project? project = _project();
                if (project == null)
                {
                    return new
                    {
                        success = false,
                        error = "No project selected",
                        messages = messages
                    };
                }
                // A missing file is reported before the provider is even requested.
                if (!File.Exists(documentPath))
                {
                    return new
                    {
                        success = false,
                        error = "File not found: " + documentPath,
                        messages = messages
                    };
                }
                HwdProvider service = project.GetService<HwdProvider>();
                if (service == null)
                {
                    return new
                    {
                        success = false,
                        error = "This TIA Portal offers no HWD import (HwdProvider)",
                        messages = messages
                    };
                }
                // ImportFromDocuments reads a whole directory, so the document is
                // staged alone, next to its lock file when one exists.
                string fileName = Path.GetFileName(documentPath);
                // For "C:\hw\Plant.yml" this gives "Plant", so the lock file looked for is
                // "C:\hw\Plant.tia.lock.json".
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(documentPath);
                // The directory is created inside the try block, so a failure there still yields a
                // result, and the finally block tries the deletion anyway.
                string stagingDirectory = Path.Combine(Path.GetTempPath(), $"TiaHwdImport_{Guid.NewGuid():N}");
                try
                {
                    Directory.CreateDirectory(stagingDirectory);
                    // Copying without overwrite cannot clash, because the staging directory was
                    // just created and is empty.
                    File.Copy(documentPath, Path.Combine(stagingDirectory, fileName));
                    string lockFilePath = Path.Combine(Path.GetDirectoryName(documentPath)!, fileNameWithoutExtension + LockFileSuffix);
                    if (File.Exists(lockFilePath))
                    {
                        File.Copy(lockFilePath, Path.Combine(stagingDirectory, fileNameWithoutExtension + LockFileSuffix));
                    }
                    // The device count is taken before the import. With 3 devices before and 5
                    // after, createdDevices is 2.
                    int count = project.Devices.Count;
                    HwdDocumentImportResult result = service.ImportFromDocuments(new DirectoryInfo(stagingDirectory), fileNameWithoutExtension, HwdImportDocumentOptions.None);
                    (List<string> issues, _) = DeviceLogParser.ExtractIssueLines(result.Messages.Select((HwdDocumentResultMessage message) => message.Message));
                    if (result.State == HwdDocumentResultState.Cancelled)
                    {
                        // Falls back to a generic text when the provider gave no issue lines, so
                        // the error is never empty.
                        string error = ((issues.Count > 0) ? string.Join(" ", issues) : "TIA Portal refused the HWD document");
                        messages.Add(ExportMessage.Error(fileName, "HWD", error, null, documentPath));
                        return new
                        {
                            success = false,
                            error = error,
                            messages = messages
                        };
                    }
                    foreach (string issue in issues)
                    {
                        messages.Add(ExportMessage.Warning(fileName, "HWD", issue, null, documentPath));
                    }
                    // The count is the difference in project devices, not a number reported by the
                    // provider.
                    int createdDevices = project.Devices.Count - count;
                    messages.Add(ExportMessage.Success(fileName, "HWD", documentPath, string.Format("Hardware created from {0}: {1} device(s)", fileName, createdDevices)));
                    return new
                    {
                        success = true,
                        path = documentPath,
                        createdDevices = createdDevices,
                        hasWarnings = (result.State != HwdDocumentResultState.Success),
                        messages = messages
                    };
                }
                catch (Exception ex)
                {
                    // Unlike the export, the import also records the failure as an error entry in
                    // messages.
                    string message = ExceptionFormatter.Format(ex);
                    messages.Add(ExportMessage.Error(fileName, "HWD", "Failed to import the HWD document", message, documentPath));
                    return new
                    {
                        success = false,
                        error = message,
                        messages = messages
                    };
                }
                finally
                {
                    try
                    {
                        // As in the export, cleanup failures are ignored so the staging directory
                        // may remain.
                        Directory.Delete(stagingDirectory, recursive: true);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }
}
