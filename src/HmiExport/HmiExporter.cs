/*
 * Writes the classic WinCC parts of a TIA Portal HMI device to XML files under a root folder,
 * using each object's Openness Export call: screens, templates, pop-ups, slide-ins, tag tables,
 * connections, cycles, text and graphic lists, and VBScripts. ExportAll is the entry point. It
 * locates the device and its HmiTarget, then runs the four public export methods in a fixed order
 * on one exporter instance. Every object goes through SafeExport, which shares the options, the
 * message list and the three counters, so a failed object is recorded and the walk continues.
 * Folder trees are walked recursively, items before subfolders, and user folders become
 * directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.TextGraphicList;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Exports HMI objects to XML files
    /// </summary>
    internal sealed class HmiExporter
    {
        /// <summary>
        /// Only OverwriteExisting is read, in SafeExport, to choose between skipping and replacing
        /// an existing file.
        /// </summary>
        private readonly TiaExportOptions _options;
        /// <summary>
        /// This is the caller's list, held by reference. Each export appends its Success, Info or
        /// Error message here, in the order objects are visited.
        /// </summary>
        private readonly List<ExportMessage> _messages;

        /// <summary>
        /// Only SafeExport increments the counters. All three start at zero and accumulate across
        /// every export method called on the same instance.
        /// </summary>
        internal int SuccessCount { get; private set; }

        internal int ErrorCount { get; private set; }

        /// <summary>
        /// Counts files left in place because they already existed while overwriting was off.
        /// ExportAll turns overwriting on, so on that route this stays zero.
        /// </summary>
        internal int SkippedCount { get; private set; }

        internal HmiExporter(TiaExportOptions options, List<ExportMessage> messages)
        {
            _options = options;
            _messages = messages;
        }

        /// <summary>
        /// The ExportAllHmi route: all four parts of the device's classic WinCC software into one
        /// root folder, counted into one result.
        /// </summary>
        internal static ExportResult ExportAll(DeviceLocator devices, string deviceName, string exportPath)
        {
            // A missing device ends the call with only Error set; no counts or file path are
            // filled in.
            var device = devices.FindDevice(deviceName);
            if (device == null)
                return new ExportResult { Error = "Device not found: " + deviceName };
            var hmiTarget = HmiImporter.FindHmiTarget(device.DeviceItems);
            // A device without classic WinCC software goes to the WinCC Unified branch here.
            if (hmiTarget == null)
                return HmiTagExporter.ExportAll(device, exportPath);
            var result = new ExportResult { FilePath = exportPath };
            // Overwrite is forced on, so any existing file at a target path is deleted and
            // rewritten. Passing result.Messages makes the exporter's messages land directly on
            // the result.
            var exporter = new HmiExporter(new TiaExportOptions { OverwriteExisting = true }, result.Messages);
            // The four parts run in this order and share the counters; a failed object in one part
            // does not stop the later parts.
            exporter.ExportHmi(hmiTarget, exportPath);
            exporter.ExportTags(hmiTarget, exportPath);
            exporter.ExportConnections(hmiTarget, exportPath);
            exporter.ExportCyclesAndLists(hmiTarget, exportPath);
            result.SuccessCount = exporter.SuccessCount;
            result.ErrorCount = exporter.ErrorCount;
            result.SkippedCount = exporter.SkippedCount;
            // An optional object that fails only adds an Info message and touches no counter, so
            // it is not in ItemCount. For example, 10 successes, 2 errors and 1 skip give
            // ItemCount 13 and Success false.
            result.ItemCount = exporter.SuccessCount + exporter.ErrorCount + exporter.SkippedCount;
            // Skips do not count against success; only errors do.
            result.Success = exporter.ErrorCount == 0;
            return result;
        }

        /// <summary>
        /// Export entire HMI structure from HmiTarget
        /// </summary>
        internal void ExportHmi(HmiTarget hmiTarget, string rootFolder)
        {
            // Export Screens
            ExportScreenFolder(hmiTarget.ScreenFolder, MakeFolder(rootFolder, "Hmi.Screen.Screen"));
            ExportScreenTemplateFolder(hmiTarget.ScreenTemplateFolder, MakeFolder(rootFolder, "Hmi.Screen.ScreenTemplate"));
            ExportScreenPopupFolder(hmiTarget.ScreenPopupFolder, MakeFolder(rootFolder, "Hmi.Screen.ScreenPopup"));
            
            // Slide-ins are one flat collection with no user folders, so there is no recursion.
            var slideInFolder = MakeFolder(rootFolder, "Hmi.Screen.ScreenSlidein");
            foreach (var slideIn in hmiTarget.ScreenSlideinFolder.ScreenSlideins)
            {
                // The file is named after the slide-in type value rather than an object name,
                // giving one file per type, and this name is not passed through SanitizeFileName.
                var name = slideIn.SlideinType.ToString();
                SafeExport(
                    name,
                    "SlideinScreen",
                    Path.Combine(slideInFolder, name + ".xml"),
                    f => slideIn.Export(f, ExportOptions.WithDefaults)
                );
            }

            // The global elements and the overview are single objects exported as optional, so a
            // failure is logged as Info and does not fail the result. The target path is the
            // type's folder path itself; SafeExport creates its parent directory and the export
            // writes to that path.
            SafeExport("Global screen",
                "GlobalScreen",
                MakeFolder(rootFolder, "Hmi.Screen.ScreenGlobalElements"),
                f => hmiTarget.ScreenGlobalElements.Export(f, ExportOptions.WithDefaults),
                true);

            SafeExport("Screen overview",
                "ScreenOverview",
                MakeFolder(rootFolder, "Hmi.Screen.ScreenOverview"),
                f => hmiTarget.ScreenOverview.Export(f, ExportOptions.WithDefaults),
                true);
        }

        /// <summary>
        /// Depth-first walk: the folder's own screens are written first, then each user subfolder
        /// is recursed into under a directory of its sanitized name, so the directory tree follows
        /// the folder tree.
        /// </summary>
        private void ExportScreenFolder(ScreenFolder folder, string parentPath)
        {
            foreach (var screen in folder.Screens)
            {
                SafeExport(screen.Name, 
                    "Screen",
                    Path.Combine(parentPath, ScreenFile.SanitizeFileName(screen.Name) + ".xml"),
                    f => screen.Export(f, ExportOptions.WithDefaults));
            }
            
            foreach (var userFolder in folder.Folders)
            {
                // MakeDirectory creates the subfolder directory at once, so an empty user folder
                // still leaves an empty directory. The top-level type folder appears only when
                // SafeExport writes a file into it.
                ExportScreenFolder(userFolder, MakeDirectory(parentPath, userFolder.Name));
            }
        }

        /// <summary>
        /// Same items-then-subfolders walk as ExportScreenFolder, over screen templates.
        /// </summary>
        private void ExportScreenTemplateFolder(ScreenTemplateFolder folder, string parentPath)
        {
            foreach (var template in folder.ScreenTemplates)
            {
                SafeExport(template.Name,
                    "ScreenTemplate",
                    Path.Combine(parentPath, ScreenFile.SanitizeFileName(template.Name) + ".xml"),
                    f => template.Export(f, ExportOptions.WithDefaults));
            }
            
            foreach (var userFolder in folder.Folders)
            {
                ExportScreenTemplateFolder(userFolder, MakeDirectory(parentPath, userFolder.Name));
            }
        }

        /// <summary>
        /// Same walk, over pop-up screens.
        /// </summary>
        private void ExportScreenPopupFolder(ScreenPopupFolder folder, string parentPath)
        {
            foreach (var popup in folder.ScreenPopups)
            {
                SafeExport(popup.Name,
                    "PopupScreen",
                    Path.Combine(parentPath, ScreenFile.SanitizeFileName(popup.Name) + ".xml"),
                    f => popup.Export(f, ExportOptions.WithDefaults));
            }
            
            foreach (var userFolder in folder.Folders)
            {
                ExportScreenPopupFolder(userFolder, MakeDirectory(parentPath, userFolder.Name));
            }
        }

        /// <summary>
        /// Export all tag tables from HmiTarget
        /// </summary>
        internal void ExportTags(HmiTarget hmiTarget, string rootFolder)
        {
            // Tag tables keep their user-folder hierarchy through the same recursive walk used for
            // screens.
            ExportTagFolder(hmiTarget.TagFolder, MakeFolder(rootFolder, "Hmi.Tag.TagTable"));
        }

        private void ExportTagFolder(TagFolder folder, string parentPath)
        {
            foreach (var tagTable in folder.TagTables)
            {
                SafeExport(tagTable.Name,
                    "TagTable",
                    Path.Combine(parentPath, ScreenFile.SanitizeFileName(tagTable.Name) + ".xml"),
                    f => tagTable.Export(f, ExportOptions.WithDefaults));
            }
            
            foreach (var userFolder in folder.Folders)
            {
                ExportTagFolder(userFolder, MakeDirectory(parentPath, userFolder.Name));
            }
        }

        /// <summary>
        /// Export all connections from HmiTarget
        /// </summary>
        internal void ExportConnections(HmiTarget hmiTarget, string rootFolder)
        {
            // Connections are a flat collection, so all their files go straight into this one
            // folder.
            var path = MakeFolder(rootFolder, "Hmi.Communication.Connection");
            foreach (var connection in hmiTarget.Connections)
            {
                SafeExport(connection.Name,
                    "Connection",
                    Path.Combine(path, ScreenFile.SanitizeFileName(connection.Name) + ".xml"),
                    f => connection.Export(f, ExportOptions.WithDefaults));
            }
        }

        /// <summary>
        /// Export runtime scripting objects from HmiTarget
        /// </summary>
        internal void ExportCyclesAndLists(HmiTarget hmiTarget, string rootFolder)
        {
            // Export cycles
            var cyclesPath = MakeFolder(rootFolder, "Hmi.Cycle.Cycle");
            // Cycles, text lists and graphic lists are flat collections, each written into its own
            // type folder. VBScripts follow, using the recursive folder walk.
            foreach (var cycle in hmiTarget.Cycles)
            {
                SafeExport(cycle.Name,
                    "Cycle",
                    Path.Combine(cyclesPath, ScreenFile.SanitizeFileName(cycle.Name) + ".xml"),
                    f => cycle.Export(f, ExportOptions.WithDefaults));
            }
            
            // Export text lists
            var textListsPath = MakeFolder(rootFolder, "Hmi.TextGraphicList.TextList");
            foreach (var textList in hmiTarget.TextLists)
            {
                SafeExport(textList.Name,
                    "TextList",
                    Path.Combine(textListsPath, ScreenFile.SanitizeFileName(textList.Name) + ".xml"),
                    f => textList.Export(f, ExportOptions.WithDefaults));
            }
            
            // Export graphic lists
            var graphicListsPath = MakeFolder(rootFolder, "Hmi.TextGraphicList.GraphicList");
            foreach (var graphicList in hmiTarget.GraphicLists)
            {
                SafeExport(graphicList.Name,
                    "GraphicList",
                    Path.Combine(graphicListsPath, ScreenFile.SanitizeFileName(graphicList.Name) + ".xml"),
                    f => graphicList.Export(f, ExportOptions.WithDefaults));
            }
            
            // Export VBScripts
            ExportVBScriptFolder(hmiTarget.VBScriptFolder, MakeFolder(rootFolder, "Hmi.RuntimeScripting.VBScript"));
        }

        /// <summary>
        /// Same items-then-subfolders recursion as the screen folders, over VBScripts.
        /// </summary>
        private void ExportVBScriptFolder(VBScriptFolder folder, string parentPath)
        {
            foreach (var script in folder.VBScripts)
            {
                SafeExport(script.Name,
                    "VBScript",
                    Path.Combine(parentPath, ScreenFile.SanitizeFileName(script.Name) + ".xml"),
                    f => script.Export(f, ExportOptions.WithDefaults));
            }
            
            foreach (var userFolder in folder.Folders)
            {
                ExportVBScriptFolder(userFolder, MakeDirectory(parentPath, userFolder.Name));
            }
        }

        /// <summary>
        /// Builds the path from the root plus the folder segments ExportFormat gives for the type
        /// name. It creates nothing on disk; that happens in SafeExport when the first file is
        /// written.
        /// </summary>
        private static string MakeFolder(string rootFolder, string typeName)
        {
            return Path.Combine(Enumerable.Concat(new string[] { rootFolder }, ExportFormat.GetObjectType(typeName).FolderSegments).ToArray());
        }

        /// <summary>
        /// Unlike MakeFolder, this creates the directory immediately. The name is sanitized because
        /// user folder names go straight into the path.
        /// </summary>
        private static string MakeDirectory(string path, string dir)
        {
            string folder = Path.Combine(path, ScreenFile.SanitizeFileName(dir));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs one export action against a file path and turns the outcome into a message and a
        /// counter update. Any exception, including one from creating the directory or deleting the
        /// old file, is caught here so the caller's loop continues.
        /// </summary>
        private void SafeExport(string name, string type, string path, Action<FileInfo> act, bool isOptional = false)
        {
            try
            {
                // With overwriting off, an existing file is kept and reported as skipped, and
                // nothing is exported.
                if (File.Exists(path) && !_options.OverwriteExisting)
                {
                    _messages.Add(ExportMessage.Info(name, type, "File already exists - skipped"));
                    ++SkippedCount;
                    return;
                }

                // Creates the whole directory chain of the target; this is how the type folders
                // built by MakeFolder come into existence.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // An existing file is removed first so the export action starts with nothing at
                // the path.
                if (File.Exists(path))
                    File.Delete(path);
                    
                act.Invoke(new FileInfo(path));
                _messages.Add(ExportMessage.Success(name, type, path, "Exported to " + path));
                ++SuccessCount;
            }
            catch (Exception ex)
            {
                // An optional failure adds only an Info message and leaves every counter
                // unchanged.
                if (isOptional)
                {
                    _messages.Add(ExportMessage.Info(name, type, "Not exported: " + ex.Message));
                }
                else
                {
                    // A required failure records the short message, the full exception text and
                    // the path, and counts as an error.
                    _messages.Add(ExportMessage.Error(name, type, ex.Message, ex.ToString(), path));
                    ++ErrorCount;
                }
            }
        }
    }
}
