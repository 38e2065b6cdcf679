/*
 * Imports one exported classic WinCC object file into the HMI target of a named device in a TIA
 * Portal project, running on a thread-pool task and returning an anonymous result object that
 * carries a list of messages. ImportAsync checks the project, device, HMI target, file and object
 * type in turn, then searches the category's folder tree for an object of the same name and
 * redirects the import into that object's folder when it lies elsewhere. When asked, it exports
 * the existing object to a temporary file and compares it with the input so identical content can
 * be skipped. The import itself runs inside an exclusive access and an undoable transaction when
 * both can be obtained, and dispatches on the root element name to the matching Openness
 * composition, creating missing folders on the way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using FunctionChartExport;
using TiaOpennessWrapper.Models;
using Siemens.Engineering;
using Siemens.Engineering.Hmi;
using Siemens.Engineering.Hmi.Communication;
using Siemens.Engineering.Hmi.Cycle;
using Siemens.Engineering.Hmi.RuntimeScripting;
using Siemens.Engineering.Hmi.Screen;
using Siemens.Engineering.Hmi.Tag;
using Siemens.Engineering.Hmi.TextGraphicList;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using ExportOptions = Siemens.Engineering.ExportOptions;

namespace HmiExport
{
    /// <summary>
    /// Imports classic WinCC (WinCC Comfort / Advanced / Professional) objects exported as files,
    /// the counterpart of the HMI export - roundtrip: export, edit the files, import them again.
    /// </summary>
    public class HmiImporter
    {
        /// <summary>
        /// Device lookup by name; set once in the constructor and never null afterwards.
        /// </summary>
        private readonly DeviceLocator devices;

        public HmiImporter(DeviceLocator devices)
        {
            // Rejecting null here lets ImportAsync call FindDevice without a check of its own.
            this.devices = devices ?? throw new ArgumentNullException("devices");
        }

        /// <summary>
        /// Never throws for expected problems: every early failure returns an object with Success
        /// false, and any exception is caught at the end and turned into Error and ErrorDetails.
        /// overwriteExisting selects ImportOptions.Override, addOnly returns before anything is
        /// written, and compareContent only has an effect when the object already exists.
        /// </summary>
        public Task<object> ImportAsync(Project project, string deviceName, string filePath, bool overwriteExisting, bool addOnly, bool compareContent = false)
        {
            return Task.Run(() =>
            {
                // One list for the whole run; it is passed into IsIdentical, so comparison
                // warnings and the folder note below all end up in the returned Messages, also on
                // the error path.
                var messages = new List<ExportMessage>();
                try
                {
                    // The checks run from cheapest to most specific, and each returns at once, so
                    // later steps may assume a project, a device, an HMI target, an existing file
                    // and a known type.
                    if (project == null)
                    {
                        return (object)new { Success = false, Message = "No project selected", Messages = messages };
                    }

                    var device = devices.FindDevice(deviceName);
                    if (device == null)
                    {
                        return (object)new { Success = false, Message = "Device not found: " + deviceName, Messages = messages };
                    }

                    // Searches the device's items and their children recursively; a device without
                    // classic WinCC software gives null.
                    var target = FindHmiTarget(device.DeviceItems);
                    if (target == null)
                    {
                        return (object)new { Success = false, Message = deviceName + " has no classic WinCC software (WinCC Comfort / Advanced / Professional)", Messages = messages };
                    }

                    if (!File.Exists(filePath))
                    {
                        return (object)new { Success = false, Message = "File not found: " + filePath, Messages = messages };
                    }

                    // The file's root element name selects the FolderPattern; a name that matches
                    // no known category gives a null type and the message shows the element name,
                    // or a placeholder when there is none.
                    var elementClass = ExportFormat.ReadRootElementName(filePath);
                    var type = ExportFormat.FindObjectType(elementClass);
                    if (type == null)
                    {
                        return (object)new { Success = false, Message = Path.GetFileName(filePath) + " is no classic WinCC object of TIA Portal (" + (elementClass ?? "no Hmi.* element") + ")", Messages = messages };
                    }

                    var objectName = ExportFormat.GetDisplayName(filePath);
                    // Types that are not selectable are refused here, before any lookup in the
                    // project.
                    if (!type.IsSelectable)
                    {
                        return (object)new { Success = false, Message = "TIA Portal Openness cannot import the " + objectName + " - change it in TIA Portal", Messages = messages };
                    }

                    // The folder segments derived from where the file lies below its category;
                    // they decide the target folder unless an existing object overrides them.
                    var requestedFolderPath = ExportFormat.GetRelativeSegments(filePath, type);

                    // an object in TIA Portal is found by its name only - replace where it is
                    // if it is in another folder than the path of the exported file says
                    var existingFolderPath = FindFolderPath(target, type, objectName);
                    // Example: the object exists in ["A"] but the file says ["B"]; an Info message
                    // names both folders and the import goes into A, so no second object with the
                    // same name is created in B.
                    if (existingFolderPath != null && !ProjectLocator.SequencesMatch(existingFolderPath, requestedFolderPath))
                    {
                        messages.Add(ExportMessage.Info(objectName, type.RootElementName, "'" + objectName + "' is in the folder '" + FormatFolderPath(existingFolderPath) + "' in TIA Portal - replaced there (the file is in '" + FormatFolderPath(requestedFolderPath) + "')"));
                        requestedFolderPath = existingFolderPath;
                    }

                    // An empty list means the object exists at top level; only null means it was
                    // not found.
                    var exists = existingFolderPath != null;

                    // The screen number check runs for screens only and before any comparison or
                    // import, and it fails regardless of the overwrite and add-only flags.
                    if (type.RootElementName == "Hmi.Screen.Screen")
                    {
                        // TIA Portal stops on a screen whose screen number another screen has already
                        var duplicates = ExportFormat.FindSiblingScreens(filePath);
                        if (duplicates.Count > 0)
                        {
                            return (object)new { Success = false, Message = "Screen " + objectName + " has the screen number " + ExportFormat.ReadNumber(filePath) + " of " + string.Join(", ", duplicates) + " - TIA Portal would stop on this import. " +
                                                                            "Give one of the screens another number (<Number> in its file), then export again.", Messages = messages };
                        }
                    }

                    // compare the file with TIA Portal's own export of the existing object
                    var identical = exists && compareContent ? (bool?)IsIdentical(target, type, requestedFolderPath, objectName, filePath, messages) : null;
                    // Reads as addOnly || (exists && !overwriteExisting) || identical == true.
                    // identical is null unless the object exists and compareContent is set, so a
                    // new object is never skipped by the comparison. Trace: exists, overwrite on,
                    // compare on, files differ gives identical false, so the import proceeds.
                    if (addOnly || exists && !overwriteExisting || identical == true)
                    {
                        // In add-only mode no message is written and the result reports Skipped
                        // false and Unchanged 0.
                        if (!addOnly)
                        {
                            messages.Add(ExportMessage.Info(objectName, type.RootElementName, identical == true ? "'" + objectName + "' is identical - skipped" : "Exists in TIA Portal - skipped (overwriting is off)"));
                        }
                        return (object)new
                        {
                            Success = true,
                            AddedOnly = addOnly,
                            Skipped = !addOnly,
                            Identical = identical,
                            ObjectType = type.RootElementName,
                            ObjectName = objectName,
                            FolderPath = requestedFolderPath,
                            Replaced = exists,
                            Created = 0,
                            Updated = 0,
                            Unchanged = !addOnly ? 1 : 0,
                            Failed = 0,
                            Messages = messages
                        };
                    }

                    // When the project's parent is not a TiaPortal, both handles stay null and the
                    // null-conditional calls below import without exclusive access or transaction.
                    var tiaPortal = project.Parent as TiaPortal;
                    ExclusiveAccess exclusiveAccess = null;
                    Transaction transaction = null;
                    try
                    {
                        // Exclusive access must exist first because the transaction is created
                        // from it.
                        exclusiveAccess = tiaPortal?.ExclusiveAccess("PelsaRo Import for TiaPortal: importing " + objectName);
                        transaction = exclusiveAccess?.Transaction(project, "Import " + objectName);
                    }
                    catch (Exception ex)
                    {
                        // read-only server project or an editor lock - import anyway
                        messages.Add(ExportMessage.Warning(objectName, type.RootElementName, "No undoable transaction (" + ex.Message + ") - imported directly"));
                    }

                    List<string> importedNames;
                    try
                    {
                        // Override replaces an object of the same name. With None the object
                        // cannot already exist here, since that case returned above.
                        importedNames = ImportFile(target, type, requestedFolderPath, new FileInfo(filePath), overwriteExisting ? ImportOptions.Override : ImportOptions.None);
                        // Reached only if ImportFile did not throw; a transaction disposed without
                        // CommitOnDispose is rolled back by Openness, so a failed import leaves
                        // the project unchanged when a transaction was obtained.
                        transaction?.CommitOnDispose();
                    }
                    finally
                    {
                        // The transaction is disposed before the exclusive access it belongs to,
                        // on success and on failure alike.
                        transaction?.Dispose();
                        exclusiveAccess?.Dispose();
                    }

                    // Example: ["Main", "Sub"] gives " in Main/Sub"; the top level gives an empty
                    // suffix.
                    var folderText = requestedFolderPath.Count > 0 ? " in " + string.Join("/", requestedFolderPath) : "";
                    messages.Add(ExportMessage.Success(objectName, type.RootElementName, filePath, (exists ? "Replaced" : "Created") + folderText));
                    // Created is 1 for a replaced object too; Replaced and Updated both mirror
                    // whether the object existed.
                    return (object)new
                    {
                        Success = true,
                        ObjectType = type.RootElementName,
                        ObjectName = objectName,
                        FolderPath = requestedFolderPath,
                        Replaced = exists,
                        Updated = exists,
                        ImportedNames = importedNames,
                        Created = 1,
                        Total = 1,
                        Failed = 0,
                        Messages = messages
                    };
                }
                catch (Exception ex)
                {
                    // Any exception, including one rethrown from ImportFile after the transaction
                    // was disposed, lands here; messages added earlier are kept in the result.
                    messages.Add(ExportMessage.Error(Path.GetFileName(filePath), "HmiFile", ex.Message, ex.ToString(), filePath));
                    return (object)new { Success = false, Error = ex.Message, ErrorDetails = ex.ToString(), Messages = messages };
                }
            });
        }

        /// <summary>
        /// Dispatches on the root element name. The five folder-based categories walk folderPath
        /// with folder creation on; slide-ins, connections, cycles, text lists and graphic lists
        /// ignore folderPath. Returns the names of the imported objects, with slide-ins named by
        /// their SlideinType.
        /// </summary>
        private static List<string> ImportFile(HmiTarget target, ExportFormat.FolderPattern type, IList<string> folderPath, FileInfo file, ImportOptions importOptions)
        {
            switch (type.RootElementName)
            {
                case "Hmi.Screen.Screen":
                    return ToNameList(GetOrCreateScreenFolder(target.ScreenFolder, folderPath, true).Screens.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.Screen.ScreenTemplate":
                    return ToNameList(GetOrCreateScreenTemplateFolder(target.ScreenTemplateFolder, folderPath, true).ScreenTemplates.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.Screen.ScreenPopup":
                    return ToNameList(GetOrCreateScreenPopupFolder(target.ScreenPopupFolder, folderPath, true).ScreenPopups.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.Screen.ScreenSlidein":
                    return ToNameList(target.ScreenSlideinFolder.ScreenSlideins.Import(file, importOptions).Select(s => s.SlideinType.ToString()));

                case "Hmi.Tag.TagTable":
                    return ToNameList(GetOrCreateTagFolder(target.TagFolder, folderPath, true).TagTables.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.RuntimeScripting.VBScript":
                    return ToNameList(GetOrCreateVBScriptFolder(target.VBScriptFolder, folderPath, true).VBScripts.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.Communication.Connection":
                    return ToNameList(target.Connections.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.Cycle.Cycle":
                    return ToNameList(target.Cycles.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.TextGraphicList.TextList":
                    return ToNameList(target.TextLists.Import(file, importOptions).Select(s => s.Name));

                case "Hmi.TextGraphicList.GraphicList":
                    return ToNameList(target.GraphicLists.Import(file, importOptions).Select(s => s.Name));

                // This exception is caught by ImportAsync's outer handler and reported as an
                // error.
                default:
                    throw new NotSupportedException(type.RootElementName + " cannot be imported");
            }
        }

        /// <summary>
        /// Exports the existing object to a temporary file with a fresh GUID in its name and
        /// compares that file with the input through FileComparer. Any failure becomes a warning
        /// and false, so the caller imports rather than skips.
        /// </summary>
        private static bool IsIdentical(HmiTarget target, ExportFormat.FolderPattern type, IList<string> folderPath, string objectName, string filePath, List<ExportMessage> messages)
        {
            var exportedPath = Path.Combine(Path.GetTempPath(), "pelsaro-hmi-compare-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // Short-circuit: the comparison only runs when the object was found and exported;
                // false from ExportExisting means not identical.
                return ExportExisting(target, type, folderPath, objectName, new FileInfo(exportedPath)) && FileComparer.IsEquivalent(exportedPath, filePath, null);
            }
            catch (Exception ex)
            {
                messages.Add(ExportMessage.Warning(objectName, type.RootElementName, "Could not compare '" + objectName + "' with TIA Portal (" + ex.Message + ") - it is imported"));
                return false;
            }
            finally
            {
                // The delete has its own try so that failing to remove the temp file cannot
                // replace the result or the exception above.
                try
                {
                    if (File.Exists(exportedPath))
                    {
                        File.Delete(exportedPath);
                    }
                }
                catch (Exception)
                {
                    // only a temp file - leave it
                }
            }
        }

        /// <summary>
        /// Mirrors ImportFile but walks folders with creation off, so a missing folder yields null,
        /// the null-conditional gives null, and InvokeIfFound returns false; nothing is created
        /// while comparing.
        /// </summary>
        private static bool ExportExisting(HmiTarget target, ExportFormat.FolderPattern type, IList<string> folderPath, string objectName, FileInfo file)
        {
            switch (type.RootElementName)
            {
                case "Hmi.Screen.Screen":
                    return InvokeIfFound(GetOrCreateScreenFolder(target.ScreenFolder, folderPath, false)?.Screens.Find(objectName), screen => screen.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Screen.ScreenTemplate":
                    return InvokeIfFound(GetOrCreateScreenTemplateFolder(target.ScreenTemplateFolder, folderPath, false)?.ScreenTemplates.Find(objectName), screenTemplate => screenTemplate.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Screen.ScreenPopup":
                    return InvokeIfFound(GetOrCreateScreenPopupFolder(target.ScreenPopupFolder, folderPath, false)?.ScreenPopups.Find(objectName), screenPopup => screenPopup.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Screen.ScreenSlidein":
                    // Slide-ins are looked up by type: the name is parsed case-insensitively into
                    // SlideinType, and a name that is not a member returns false without
                    // exporting.
                    return Enum.TryParse<SlideinType>(objectName, true, out var slideinType) && InvokeIfFound(target.ScreenSlideinFolder.ScreenSlideins.Find(slideinType), screenSlidein => screenSlidein.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Tag.TagTable":
                    return InvokeIfFound(GetOrCreateTagFolder(target.TagFolder, folderPath, false)?.TagTables.Find(objectName), tagTable => tagTable.Export(file, ExportOptions.WithDefaults));

                case "Hmi.RuntimeScripting.VBScript":
                    return InvokeIfFound(GetOrCreateVBScriptFolder(target.VBScriptFolder, folderPath, false)?.VBScripts.Find(objectName), vbScript => vbScript.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Communication.Connection":
                    return InvokeIfFound(target.Connections.Find(objectName), connection => connection.Export(file, ExportOptions.WithDefaults));

                case "Hmi.Cycle.Cycle":
                    return InvokeIfFound(target.Cycles.Find(objectName), cycle => cycle.Export(file, ExportOptions.WithDefaults));

                case "Hmi.TextGraphicList.TextList":
                    return InvokeIfFound(target.TextLists.Find(objectName), textList => textList.Export(file, ExportOptions.WithDefaults));

                case "Hmi.TextGraphicList.GraphicList":
                    return InvokeIfFound(target.GraphicLists.Find(objectName), graphicList => graphicList.Export(file, ExportOptions.WithDefaults));

                default:
                    // Categories without an export case report not found, so IsIdentical treats
                    // them as different.
                    return false;
            }
        }

        /// <summary>
        /// Runs the action and returns true only when the object is non-null; the boolean lets
        /// callers tell "not found" apart from a completed export.
        /// </summary>
        private static bool InvokeIfFound<T>(T obj, Action<T> action) where T : class
        {
            if (obj == null)
            {
                return false;
            }
            action(obj);
            return true;
        }

        /// <summary>The folder path of a category, without creating anything - null when the object does not exist.</summary>
        private static List<string> FindFolderPath(HmiTarget target, ExportFormat.FolderPattern type, string objectName)
        {
            // Starts empty, meaning top level; categories without folders return this empty list
            // when the object exists and null otherwise.
            var folderPath = new List<string>();
            switch (type.RootElementName)
            {
                case "Hmi.Screen.Screen":
                    return FindFolderPath(target.ScreenFolder, objectName, folderPath);

                case "Hmi.Screen.ScreenTemplate":
                    return FindFolderPath(target.ScreenTemplateFolder, objectName, folderPath);

                case "Hmi.Screen.ScreenPopup":
                    return FindFolderPath(target.ScreenPopupFolder, objectName, folderPath);

                case "Hmi.Tag.TagTable":
                    return FindFolderPath(target.TagFolder, objectName, folderPath);

                case "Hmi.RuntimeScripting.VBScript":
                    return FindFolderPath(target.VBScriptFolder, objectName, folderPath);

                case "Hmi.Screen.ScreenSlidein":
                    return Enum.TryParse<SlideinType>(objectName, true, out var slideinType) && target.ScreenSlideinFolder.ScreenSlideins.Find(slideinType) != null ? folderPath : null;

                case "Hmi.Communication.Connection":
                    return target.Connections.Find(objectName) != null ? folderPath : null;

                case "Hmi.Cycle.Cycle":
                    return target.Cycles.Find(objectName) != null ? folderPath : null;

                case "Hmi.TextGraphicList.TextList":
                    return target.TextLists.Find(objectName) != null ? folderPath : null;

                case "Hmi.TextGraphicList.GraphicList":
                    return target.GraphicLists.Find(objectName) != null ? folderPath : null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Depth-first: the folder itself is checked before its subfolders, and the first match in
        /// enumeration order wins. Each level builds a new list, so sibling branches never share
        /// segments. Example: a screen in A/B gives ["A", "B"].
        /// </summary>
        private static List<string> FindFolderPath(ScreenFolder folder, string objectName, List<string> folderPath)
        {
            if (folder.Screens.Find(objectName) != null)
            {
                return folderPath;
            }
            foreach (var subFolder in folder.Folders)
            {
                var found = FindFolderPath(subFolder, objectName, folderPath.Concat(new[] { subFolder.Name }).ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same depth-first search as for screens, over screen template folders.
        /// </summary>
        private static List<string> FindFolderPath(ScreenTemplateFolder folder, string objectName, List<string> folderPath)
        {
            if (folder.ScreenTemplates.Find(objectName) != null)
            {
                return folderPath;
            }
            foreach (var subFolder in folder.Folders)
            {
                var found = FindFolderPath(subFolder, objectName, folderPath.Concat(new[] { subFolder.Name }).ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same depth-first search, over screen popup folders.
        /// </summary>
        private static List<string> FindFolderPath(ScreenPopupFolder folder, string objectName, List<string> folderPath)
        {
            if (folder.ScreenPopups.Find(objectName) != null)
            {
                return folderPath;
            }
            foreach (var subFolder in folder.Folders)
            {
                var found = FindFolderPath(subFolder, objectName, folderPath.Concat(new[] { subFolder.Name }).ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same depth-first search, over tag folders and their tag tables.
        /// </summary>
        private static List<string> FindFolderPath(TagFolder folder, string objectName, List<string> folderPath)
        {
            if (folder.TagTables.Find(objectName) != null)
            {
                return folderPath;
            }
            foreach (var subFolder in folder.Folders)
            {
                var found = FindFolderPath(subFolder, objectName, folderPath.Concat(new[] { subFolder.Name }).ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Same depth-first search, over VBScript folders.
        /// </summary>
        private static List<string> FindFolderPath(VBScriptFolder folder, string objectName, List<string> folderPath)
        {
            if (folder.VBScripts.Find(objectName) != null)
            {
                return folderPath;
            }
            foreach (var subFolder in folder.Folders)
            {
                var found = FindFolderPath(subFolder, objectName, folderPath.Concat(new[] { subFolder.Name }).ToList());
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>The folder path in TIA Portal's style: Folder/SubFolder.</summary>
        private static string FormatFolderPath(IEnumerable<string> folderPath)
        {
            var path = string.Join("/", folderPath);
            // An empty path, which stands for the top level, is shown as "(top level)" so messages
            // never contain empty quotes.
            return path.Length > 0 ? path : "(top level)";
        }

        /// <summary>Walks a folder path - missing folders are created only when createFolders is set.</summary>
        internal static ScreenFolder GetOrCreateScreenFolder(ScreenFolder folder, IList<string> folderPath, bool createFolders)
        {
            // Walks one segment at a time; a null result is possible only when createFolders is
            // false.
            var current = folder;
            foreach (var name in folderPath)
            {
                // An exact Find comes first; only when it fails is a folder accepted whose name
                // NamesEqualOrAlias considers equal, so an exact match is preferred over an alias.
                var next = current.Folders.Find(name) ?? current.Folders.FirstOrDefault(f => ProjectLocator.NamesEqualOrAlias(f.Name, name));
                if (next == null)
                {
                    if (!createFolders)
                    {
                        return null;
                    }
                    // A new folder takes the requested segment name, and the walk continues inside
                    // it, so a whole missing chain such as A/B is created level by level.
                    next = current.Folders.Create(name);
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Same walk as for screen folders, over screen template folders.
        /// </summary>
        internal static ScreenTemplateFolder GetOrCreateScreenTemplateFolder(ScreenTemplateFolder folder, IList<string> folderPath, bool createFolders)
        {
            var current = folder;
            foreach (var name in folderPath)
            {
                var next = current.Folders.Find(name) ?? current.Folders.FirstOrDefault(f => ProjectLocator.NamesEqualOrAlias(f.Name, name));
                if (next == null)
                {
                    if (!createFolders)
                    {
                        return null;
                    }
                    next = current.Folders.Create(name);
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Same walk, over screen popup folders.
        /// </summary>
        internal static ScreenPopupFolder GetOrCreateScreenPopupFolder(ScreenPopupFolder folder, IList<string> folderPath, bool createFolders)
        {
            var current = folder;
            foreach (var name in folderPath)
            {
                var next = current.Folders.Find(name) ?? current.Folders.FirstOrDefault(f => ProjectLocator.NamesEqualOrAlias(f.Name, name));
                if (next == null)
                {
                    if (!createFolders)
                    {
                        return null;
                    }
                    next = current.Folders.Create(name);
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Same walk, over tag folders.
        /// </summary>
        internal static TagFolder GetOrCreateTagFolder(TagFolder folder, IList<string> folderPath, bool createFolders)
        {
            var current = folder;
            foreach (var name in folderPath)
            {
                var next = current.Folders.Find(name) ?? current.Folders.FirstOrDefault(f => ProjectLocator.NamesEqualOrAlias(f.Name, name));
                if (next == null)
                {
                    if (!createFolders)
                    {
                        return null;
                    }
                    next = current.Folders.Create(name);
                }
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Same walk, over VBScript folders.
        /// </summary>
        internal static VBScriptFolder GetOrCreateVBScriptFolder(VBScriptFolder folder, IList<string> folderPath, bool createFolders)
        {
            var current = folder;
            foreach (var name in folderPath)
            {
                var next = current.Folders.Find(name) ?? current.Folders.FirstOrDefault(f => ProjectLocator.NamesEqualOrAlias(f.Name, name));
                if (next == null)
                {
                    if (!createFolders)
                    {
                        return null;
                    }
                    next = current.Folders.Create(name);
                }
                current = next;
            }
            return current;
        }

        private static List<string> ToNameList(IEnumerable<string> names)
        {
            // Forces the lazy Select at once, so the names are read inside ImportAsync's try
            // block, before the transaction and the exclusive access are disposed.
            return names.ToList();
        }

        /// <summary>The Comfort/Advanced/TP software of the device or its modules.</summary>
        internal static HmiTarget FindHmiTarget(DeviceItemComposition items)
        {
            // Depth-first over the device items: an item's own software is checked before its
            // children, and the first HmiTarget found is returned.
            foreach (var item in items)
            {
                try
                {
                    // An item whose service lookup throws is skipped, but its children are still
                    // searched below.
                    if (item.GetService<SoftwareContainer>()?.Software is HmiTarget target)
                    {
                        return target;
                    }
                }
                catch (Exception)
                {
                }
                var found = FindHmiTarget(item.DeviceItems);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
