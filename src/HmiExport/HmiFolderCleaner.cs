/*
 * Finds HMI objects and folders of a device that no longer have a matching file in an export
 * folder, and either lists them or deletes them. It also creates project folders that appear in an
 * export folder but are missing from the project. Both public methods resolve the device and its
 * HMI software, preferring unified HMI over the classic HMI target. For deletion, the Collect
 * methods build a FolderNode tree of the project objects and compare each name with the names read
 * from the export files. Every orphan is recorded in a DeletionPlan as a callback, so nothing
 * changes until the plan is run in sorted order. The run happens inside an exclusive-access
 * transaction when one can be opened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering.Hmi;
using HmiUnifiedNs = Siemens.Engineering.HmiUnified;

namespace HmiExport
{
    /// <summary>
    /// Deletes HMI objects that no longer have a file in an HMI export folder, and creates
    /// folders of an HMI export folder that are missing in the project.
    ///
    /// Unified HMI and non-unified HMI have separate object models - both are covered.
    ///
    /// Safety rules (nothing is deleted when):
    /// - no files of the object type exist in the export folder, or
    /// - the object is a default object (default tag table), or
    /// - a screen holds grouped items (it is listed with the reason instead).
    /// A folder is only deleted when everything inside it is deleted and it has no export folder.
    /// </summary>
    public class HmiFolderCleaner
    {
        /// <summary>
        /// Used by both public methods to resolve the device by name; the constructor ensures it is
        /// never null.
        /// </summary>
        private readonly DeviceLocator _devices;

        public HmiFolderCleaner(DeviceLocator devices)
        {
            _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        /// <summary>
        /// Checks what would be deleted in an HMI export folder that is no longer in the export folder
        /// and, unless previewOnly is true, deletes it.
        /// </summary>
        public Task<object> DeleteHmiObjectsAsync(Siemens.Engineering.Project project, string deviceName, string folder, bool previewOnly)
        {
            // All work runs on a thread-pool task. Every outcome, including unexpected exceptions,
            // is returned as an anonymous object with an ok flag instead of being thrown to the
            // caller.
            return Task.Run<object>(() =>
            {
                try
                {
                    if (project == null)
                    {
                        return new { ok = false, error = "No project selected" };
                    }

                    Siemens.Engineering.HW.Device device = _devices.FindDevice(deviceName);
                    if (device == null)
                    {
                        return new { ok = false, error = "Device not found: " + deviceName };
                    }
                    // Root.Root is the export base directory; every later path is built from it. A
                    // null result means the selected path is not inside a recognised export
                    // layout.
                    ProjectLocator.ProjectRoot root = ProjectLocator.FindProjectRoot(folder);
                    if (root == null)
                    {
                        return new { ok = false, error = folder + " is no folder of an HMI export (the HMI device folder, Screens, HMI Tags, Alarms …)" };
                    }

                    // The Collect methods only record descriptions and delete callbacks here. No
                    // project object is touched until the plan's callbacks are run further below.
                    DeletionPlan plan = new DeletionPlan();

                    // Unified HMI takes precedence. The classic HMI target is only searched when
                    // no unified software is found.
                    HmiUnifiedNs.HmiSoftware unifiedHmi = HmiLookup.FindHmiSoftware(device);
                    if (unifiedHmi != null)
                    {
                        CollectUnifiedHmi(unifiedHmi, root, plan);
                    }
                    else
                    {
                        HmiTarget hmiTarget = HmiImporter.FindHmiTarget(device.DeviceItems);
                        if (hmiTarget == null)
                        {
                            return new { ok = false, error = deviceName + " has no HMI software" };
                        }
                        CollectHmi(hmiTarget, root, plan);
                    }

                    // In preview, or when nothing is planned, no callback is called. Count is 0 in
                    // both cases, and orphans lists the descriptions in the same order a real run
                    // would use.
                    if (previewOnly || plan.PlannedCount == 0)
                    {
                        return new
                        {
                            ok = true,
                            willDelete = previewOnly,
                            orphans = plan.OrderedPlannedDeletions.Select(d => d.Description).ToList(),
                            count = 0,
                            keptOrphans = plan.KeptOrphans,
                            warnings = plan.Warnings
                        };
                    }

                    // Everything is deleted inside one transaction so that a single undo
                    // restores all of it. Without an undoable transaction the objects are
                    // deleted one by one.
                    List<string> deleted = new List<string>();
                    List<string> deleteErrors = new List<string>();
                    // When the parent is not a TiaPortal, tiaPortal is null. Then neither the
                    // exclusive access nor the transaction is opened, no warning is added, and the
                    // objects are deleted one by one.
                    Siemens.Engineering.TiaPortal tiaPortal = project.Parent as Siemens.Engineering.TiaPortal;
                    Siemens.Engineering.ExclusiveAccess exclusiveAccess = null;
                    Siemens.Engineering.Transaction transaction = null;
                    try
                    {
                        // The exclusive access must exist first, because the transaction is
                        // requested from it.
                        exclusiveAccess = tiaPortal?.ExclusiveAccess("PelsaRo Import for TiaPortal: deleting HMI objects without a file");
                        transaction = exclusiveAccess?.Transaction(project, "Delete HMI objects without a file");
                    }
                    catch (Exception exception)
                    {
                        // If only the transaction call throws, exclusiveAccess is already set and
                        // is still disposed in the finally block.
                        plan.Warnings.Add("No undoable transaction (" + exception.Message + ") - deleted one by one");
                    }

                    try
                    {
                        // The ordering puts the objects before the groups or folders that contain
                        // them, and deeper folders before their parents. A folder is therefore
                        // already empty when its own callback runs.
                        foreach (PlannedDeletion deletion in plan.OrderedPlannedDeletions)
                        {
                            // Each deletion is isolated. A failing callback is recorded in
                            // deleteErrors and the loop continues with the next one.
                            try
                            {
                                deletion.Callback();
                                deleted.Add(deletion.Description);
                            }
                            catch (Exception exception)
                            {
                                deleteErrors.Add(deletion.Description + ": " + exception.Message);
                            }
                        }
                        // This only marks the transaction. The actual commit belongs to the
                        // Dispose in the finally block. If an exception escapes the loop, the mark
                        // is never set.
                        transaction?.CommitOnDispose();
                    }
                    finally
                    {
                        // The transaction is disposed before the exclusive access it was opened
                        // from.
                        transaction?.Dispose();
                        exclusiveAccess?.Dispose();
                    }

                    // A partial run still lists every successful deletion in deleted, while ok
                    // turns false as soon as one deletion failed.
                    return new
                    {
                        ok = deleteErrors.Count == 0,
                        error = deleteErrors.Count > 0 ? string.Format("{0} HMI object(s) could not be deleted", deleteErrors.Count) : null,
                        willDelete = false,
                        deleted = deleted,
                        count = deleted.Count,
                        keptOrphans = plan.KeptOrphans,
                        warnings = plan.Warnings,
                        deleteErrors = deleteErrors
                    };
                }
                catch (Exception ex)
                {
                    // The full exception text, including the stack trace, is returned so the
                    // caller can show it.
                    return new { ok = false, error = ex.Message, stackTrace = ex.ToString() };
                }
            });
        }

        /// <summary>
        /// Creates the folders of HMI export folders that do not exist in the TIA Portal project.
        /// </summary>
        /// <param name="folders">Export folders (e.g. "Screens/Smart Parts"); unknown folders are ignored.</param>
        /// <param name="previewOnly">True: only list the folders that would be created.</param>
        /// <returns>Object with properties: ok (bool), error (string|null), willCreate (bool), created (List&lt;string&gt;), count (int), warnings (List&lt;string&gt;).</returns>
        public Task<object> CreateFoldersAsync(Siemens.Engineering.Project project, string deviceName, IList<string> folders, bool previewOnly)
        {
            return Task.Run<object>(() =>
            {
                List<string> created = new List<string>();
                List<string> failures = new List<string>();
                try
                {
                    if (project == null)
                    {
                        return new { ok = false, error = "No project selected" };
                    }

                    Siemens.Engineering.HW.Device device = _devices.FindDevice(deviceName);
                    if (device == null)
                    {
                        return new { ok = false, error = "Device not found: " + deviceName };
                    }
                    HmiUnifiedNs.HmiSoftware unifiedHmi = HmiLookup.FindHmiSoftware(device);
                    // Same precedence as in DeleteHmiObjectsAsync: hmiTarget is only looked up
                    // when no unified software exists, so at most one of the two is non-null.
                    HmiTarget hmiTarget = unifiedHmi == null ? HmiImporter.FindHmiTarget(device.DeviceItems) : null;
                    if (unifiedHmi == null && hmiTarget == null)
                    {
                        return new { ok = false, error = deviceName + " has no HMI software" };
                    }

                    // Each folder is handled independently. Paths that do not map to an export
                    // layout are skipped without a warning.
                    foreach (string folder in folders)
                    {
                        ProjectLocator.ProjectRoot root = ProjectLocator.FindProjectRoot(folder);
                        if (root == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Null means the folders already exist, or that the path selects
                            // nothing this method can create.
                            string result = unifiedHmi != null
                                ? EnsureUnifiedHmiFolder(unifiedHmi, root, previewOnly)
                                : EnsureHmiFolder(hmiTarget, root, previewOnly);
                            if (result != null)
                            {
                                created.Add(result);
                            }
                        }
                        catch (Exception exception)
                        {
                            // A failing folder does not stop the others. The failures are returned
                            // as warnings, and the error text gives their count.
                            failures.Add(folder + ": " + exception.Message);
                        }
                    }

                    // In preview, created lists the paths that would be created. In that mode
                    // willCreate is true and nothing in the project has changed.
                    return new
                    {
                        ok = failures.Count == 0,
                        error = failures.Count > 0 ? string.Format("{0} folder(s) could not be created", failures.Count) : null,
                        willCreate = previewOnly,
                        created = created,
                        count = created.Count,
                        warnings = failures
                    };
                }
                catch (Exception ex)
                {
                    return new { ok = false, error = ex.Message, stackTrace = ex.ToString() };
                }
            });
        }

        /// <summary>
        /// Creates the folders of an unified HMI export folder that do not exist.
        /// </summary>
        /// <returns>Created path, or null if the folders already existed.</returns>
        private static string EnsureUnifiedHmiFolder(HmiUnifiedNs.HmiSoftware hmi, ProjectLocator.ProjectRoot root, bool previewOnly)
        {
            List<string> names;
            // A selection of the Screens folder itself yields no names, so there is nothing to
            // create. Names [A, B] are reported as "Screens/A/B".
            if (ProjectLocator.TryMatchRelativePath(root, new[] { "Screens" }, out names) && names.Count > 0)
            {
                // Probing first means an existing group returns null, so it is not reported as
                // created.
                if (HmiLookup.FindExistingScreenGroup(hmi, names) != null)
                {
                    return null;
                }
                if (!previewOnly)
                {
                    // The call is made only outside preview, and its result is not used. The path
                    // below is reported in both modes.
                    HmiLookup.FindScreenGroup(hmi, names);
                }
                return "Screens/" + string.Join("/", names);
            }

            List<string> tagNames;
            if (ProjectLocator.TryMatchRelativePath(root, new[] { "HMI Tags" }, out tagNames) && tagNames.Count > 0)
            {
                // The local FindTagTableGroup only reads the group tree, so the existence probe
                // behaves the same in preview and in a real run.
                if (FindTagTableGroup(hmi, tagNames) != null)
                {
                    return null;
                }
                if (!previewOnly)
                {
                    HmiLookup.FindOrCreateTagTableGroup(hmi, tagNames);
                }
                return "HMI Tags/" + string.Join("/", tagNames);
            }
            // Unified folders other than Screens and HMI Tags produce no result.
            return null;
        }

        /// <summary>
        /// Finds an existing tag table group by its folder names.
        /// </summary>
        private static HmiUnifiedNs.HmiTags.HmiTagTableGroup FindTagTableGroup(HmiUnifiedNs.HmiSoftware hmi, IReadOnlyList<string> names)
        {
            // A null group means the walk is still at the top level of the software. Each name
            // descends one level.
            HmiUnifiedNs.HmiTags.HmiTagTableGroup group = null;
            foreach (string name in names)
            {
                HmiUnifiedNs.HmiTags.HmiTagTableGroupComposition groups = group == null ? hmi.TagTableGroups : group.Groups;
                // An exact Find is tried first, then a scan that accepts equal or alias names. For
                // names [A, B], A is looked up in hmi.TagTableGroups and B in A.Groups. Any
                // missing level returns null.
                group = groups.Find(name) ?? groups.FirstOrDefault(g => ProjectLocator.NamesEqualOrAlias(g.Name, name));
                if (group == null)
                {
                    return null;
                }
            }
            return group;
        }

        /// <summary>
        /// Creates the folders of an HMI RT export folder that do not exist.
        /// </summary>
        /// <returns>Created path, or null if the folders already existed.</returns>
        private static string EnsureHmiFolder(HmiTarget hmi, ProjectLocator.ProjectRoot root, bool previewOnly)
        {
            // The five object types are probed in this order. The first pattern that matches with
            // at least one folder name decides the result, so later types are not checked.
            foreach (string entry in new[] { "Hmi.Screen.Screen", "Hmi.Screen.ScreenTemplate", "Hmi.Screen.ScreenPopup", "Hmi.Tag.TagTable", "Hmi.RuntimeScripting.VBScript" })
            {
                ExportFormat.FolderPattern pattern = ExportFormat.GetObjectType(entry);
                List<string> names;
                if (ProjectLocator.TryMatchRelativePath(root, pattern.FolderSegments, out names) && names.Count != 0)
                {
                    // With create false the call serves as a pure existence probe: true means the
                    // folder is already there.
                    if (FindOrCreateFolder(hmi, entry, names, false))
                    {
                        return null;
                    }
                    if (!previewOnly)
                    {
                        FindOrCreateFolder(hmi, entry, names, true);
                    }
                    // The reported path uses the pattern's display name, not the type identifier.
                    return pattern.DisplayName + "/" + string.Join("/", names);
                }
            }
            return null;
        }

        /// <summary>
        /// Finds (and with create, creates) the folder of an object type of an HMI RT device.
        /// </summary>
        private static bool FindOrCreateFolder(HmiTarget hmi, string typeIdentifier, IList<string> names, bool create)
        {
            // Any identifier not listed, including the VB script one, falls through to the VB
            // script folder.
            switch (typeIdentifier)
            {
                case "Hmi.Screen.Screen":
                    return HmiImporter.GetOrCreateScreenFolder(hmi.ScreenFolder, names, create) != null;
                case "Hmi.Screen.ScreenTemplate":
                    return HmiImporter.GetOrCreateScreenTemplateFolder(hmi.ScreenTemplateFolder, names, create) != null;
                case "Hmi.Screen.ScreenPopup":
                    return HmiImporter.GetOrCreateScreenPopupFolder(hmi.ScreenPopupFolder, names, create) != null;
                case "Hmi.Tag.TagTable":
                    return HmiImporter.GetOrCreateTagFolder(hmi.TagFolder, names, create) != null;
                default:
                    return HmiImporter.GetOrCreateVBScriptFolder(hmi.VBScriptFolder, names, create) != null;
            }
        }

        #region Checking

        /// <summary>
        /// Adds the objects and folders below the export folder that are missing from the export folder to the delete plan.
        /// </summary>
        private static void Collect(FolderNode root, IList<string> names, string path, ISet<string> namesInFolder, ObjectKind kind, DeletionPlan plan)
        {
            // Walks the project tree from its root along the selected folder names. Only the
            // subtree under the selected folder is then examined.
            FolderNode node = root;
            List<string> nodePath = new List<string>();
            string directory = path;
            foreach (string name in names)
            {
                // Names are compared as equal-or-alias, so an export folder name may differ from
                // the project name where an alias applies.
                FolderNode child = node.Children.FirstOrDefault(c => ProjectLocator.NamesEqualOrAlias(c.Name, name));
                if (child == null)
                {
                    // If the selected folder does not exist in the project, nothing of this kind
                    // is planned and no warning is added.
                    return;
                }
                node = child;
                // nodePath keeps the project's own names for the descriptions, while directory
                // follows the names as selected.
                nodePath.Add(node.Name);
                directory = Path.Combine(directory, name);
            }
            // isTop is true so that the selected folder itself is never planned for deletion, only
            // its contents.
            CollectNode(node, nodePath, directory, true, namesInFolder, kind, plan);
        }

        /// <summary>
        /// Adds the objects of a folder, its subfolders and - when it becomes empty and has no
        /// export folder - the folder itself to the delete plan.
        /// </summary>
        /// <returns>True if the folder itself is planned for deletion.</returns>
        private static bool CollectNode(FolderNode node, List<string> path, string directory, bool isTop, ISet<string> namesInFolder, ObjectKind kind, DeletionPlan plan)
        {
            // Stays true only if every entry and every child folder below this node is planned for
            // deletion.
            bool allPlanned = true;
            foreach (DeleteEntry entry in node.Entries)
            {
                // A kept entry, such as a default tag table, or a name found in the export set
                // counts as present. Either one also blocks deletion of this folder. The set's
                // comparer ignores case.
                if (entry.IsKept || namesInFolder.Contains(entry.Name))
                {
                    allPlanned = false;
                }
                else
                {
                    // KeepReason is evaluated lazily, only for orphans. For unified screens this
                    // is where the screen items are read.
                    string keepReason = entry.KeepReason?.Invoke();
                    if (keepReason != null)
                    {
                        plan.KeptOrphans.Add(kind.Label + " " + JoinPath(path, entry.Name) + " - " + keepReason);
                        allPlanned = false;
                    }
                    else
                    {
                        // Objects get secondary order 0, so within the same primary order they
                        // come after every folder, since the folders' depth is 1 or more.
                        plan.AddPlannedDeletion(kind.SortOrder, 0, kind.Label + " " + JoinPath(path, entry.Name), entry.Callback);
                    }
                }
            }
            foreach (FolderNode child in node.Children)
            {
                List<string> childPath = new List<string>(path) { child.Name };
                // The child directory is named after the sanitized folder name, matching how
                // export folders are named on disk.
                if (!CollectNode(child, childPath, Path.Combine(directory, ScreenFile.SanitizeFileName(child.Name)), false, namesInFolder, kind, plan))
                {
                    allPlanned = false;
                }
            }
            // A folder stays when it is the selected one, has no delete action, still holds
            // something, or still has an export directory. An empty project folder whose directory
            // still exists on disk is therefore kept.
            if (isTop || node.DeleteAction == null || !allPlanned || Directory.Exists(directory))
            {
                return false;
            }
            // The primary order is the kind's folder order, and the secondary order is the depth.
            // Example: classic screen folders A (depth 1) and A/B (depth 2) both get 70, and the
            // descending secondary sort deletes A/B before A.
            plan.AddPlannedDeletion(kind.SecondaryOrder, path.Count, kind.FolderLabel + " " + string.Join("/", path), node.DeleteAction);
            return true;
        }

        /// <summary>
        /// Example: path [A, B] with name S gives "A/B/S". An empty path gives just "S".
        /// </summary>
        private static string JoinPath(IEnumerable<string> path, string name)
        {
            return string.Join("/", path.Concat(new[] { name }));
        }

        /// <summary>
        /// Reads the names of the objects in an export folder.
        /// </summary>
        /// <returns>Names, or null if nothing could be read.</returns>
        private static HashSet<string> ReadNamesInFolder(string path, string objectType, Func<string, string> nameOf, string pattern, DeletionPlan plan)
        {
            // A missing export directory returns null without a warning, so the caller plans
            // nothing for this type.
            if (!Directory.Exists(path))
            {
                return null;
            }

            // Names are compared case-insensitively throughout the checks that use this set.
            HashSet<string> namesInFolder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // All subdirectories are searched. An object whose file lies anywhere under the type's
            // folder counts as present, even if it sits in a different subfolder.
            foreach (string file in Directory.GetFiles(path, pattern, SearchOption.AllDirectories))
            {
                // nameOf returns null for files that are not of this object type, and those files
                // are ignored.
                string name = nameOf(file);
                if (name != null)
                {
                    namesInFolder.Add(name);
                }
            }
            // When no file of the type exists, nothing is deleted for the type. An export folder
            // without matching files therefore never wipes the project's objects.
            if (namesInFolder.Count == 0)
            {
                plan.Warnings.Add(objectType + ": " + path + " holds none of them - nothing deleted");
                return null;
            }

            return namesInFolder;
        }

        /// <summary>
        /// Name of a screen export file; for YAML files this is the name inside the file.
        /// </summary>
        private static string ReadName(string file)
        {
            // For a YAML screen file, the screen name is taken from inside the file rather than
            // from the file name.
            if (ScreenFiles.IsScreenYamlFile(file))
            {
                string content = "";
                try
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        // Only the first 8192 characters are read and passed to
                        // GetFirstScreenName.
                        char[] head = new char[8192];
                        // ReadBlock returns the number of characters actually read, so a shorter
                        // file gives a shorter string rather than trailing null characters.
                        content = new string(head, 0, reader.ReadBlock(head, 0, head.Length));
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                // Read failures are swallowed and leave content empty, so the name derived from
                // the file path is used instead.
                return ScreenFiles.GetFirstScreenName(content) ?? ScreenFiles.GetScreenName(file);
            }
            // Files that are neither screen YAML nor JSON return null, so they do not count as
            // screens.
            return file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? ProjectLocator.ReadScreenName(file) : null;
        }

        /// <summary>
        /// Name of a tag table export file.
        /// </summary>
        private static string UnifiedTagTableName(string file)
        {
            // For JSON exports, the table name is read from the file content.
            if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return ProjectLocator.ReadTagTableName(file);
            }
            // Text library files share the .hmi.yml ending but are not tag tables, so they are
            // excluded.
            if (!file.EndsWith(".hmi.yml", StringComparison.OrdinalIgnoreCase) || TextLibraryFiles.IsTextLibraryFile(file))
            {
                return null;
            }
            string fileName = Path.GetFileName(file);
            // Example: "Motor.hmi.yml" gives "Motor".
            return fileName.Substring(0, fileName.Length - ".hmi.yml".Length);
        }

        /// <summary>
        /// Checks the screens, screen groups, tag tables, tag table groups, tags and alarms of an unified HMI.
        /// </summary>
        private static void CollectUnifiedHmi(HmiUnifiedNs.HmiSoftware hmi, ProjectLocator.ProjectRoot root, DeletionPlan plan)
        {
            List<string> screenNames;
            // The screen check runs only when the selected folder lies within the Screens folder.
            // screenNames then holds the path from Screens down to the selection.
            if (ProjectLocator.TryMatchRelativePath(root, new[] { "Screens" }, out screenNames))
            {
                string screenPath = Path.Combine(root.Root, "Screens");
                // The pattern "*.*" lists every file; ReadName decides which files count as
                // screens.
                HashSet<string> screens = ReadNamesInFolder(screenPath, "Screens", ReadName, "*.*", plan);
                if (screens != null)
                {
                    // The screen tree is only built once the export folder is known to contain
                    // screen names.
                    Collect(CollectUnifiedScreens(hmi), screenNames, screenPath, screens, UnifiedScreenKind, plan);
                }
            }

            List<string> tagTableNames;
            if (ProjectLocator.TryMatchRelativePath(root, new[] { "HMI Tags" }, out tagTableNames))
            {
                string tagPath = Path.Combine(root.Root, "HMI Tags");
                HashSet<string> tagTables = ReadNamesInFolder(tagPath, "Tag tables", UnifiedTagTableName, "*.*", plan);
                if (tagTables != null)
                {
                    Collect(CollectUnifiedTagTables(hmi), tagTableNames, tagPath, tagTables, UnifiedTagTableKind, plan);
                    // Only tag files under the selected group are checked for tags. Example:
                    // tagTableNames [Line1] scans <root>/HMI Tags/Line1.
                    string tagsPath = Path.Combine(new[] { tagPath }.Concat(tagTableNames).ToArray());
                    if (Directory.Exists(tagsPath))
                    {
                        foreach (string file in Directory.GetFiles(tagsPath, "*.json", SearchOption.AllDirectories))
                        {
                            // Each JSON file is treated as one tag table export. Its tags are
                            // compared against the table of the same name in the project.
                            CollectUnifiedTagsInTagTable(hmi, file, plan);
                        }
                    }
                }
            }
            foreach (ObjectFiles.CatalogEntry entry in ObjectFiles.Catalog)
            {
                KeyValuePair<string, int> kind;
                // Only catalog entries that are required and have a label and order in AlarmKinds
                // are checked.
                if (!entry.IsRequired || !AlarmKinds.TryGetValue(entry.Name, out kind))
                {
                    continue;
                }
                // The first segment of the catalog's relative path names the folder the alarm file
                // lives in. Both directory separators are accepted.
                string parent = entry.RelativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
                List<string> parentSegments;
                // Alarm kinds are checked only when the selection is exactly that parent folder,
                // with no deeper segments.
                if (!ProjectLocator.TryMatchRelativePath(root, new[] { parent }, out parentSegments) || parentSegments.Count > 0)
                {
                    continue;
                }
                string path = Path.Combine(root.Root, entry.RelativePath);
                // Without the objects file, that kind is left alone entirely.
                if (!File.Exists(path))
                {
                    continue;
                }
                // Entries without a Name become "", which never matches a real object name.
                HashSet<string> entries = new HashSet<string>(ObjectFiles.GetItems(ObjectFiles.ReadObjectsFile(path)).Select(GetName), StringComparer.OrdinalIgnoreCase);
                // The composition is looked up by its catalog name. A result that is not
                // enumerable skips the kind.
                IEnumerable collection = ((Siemens.Engineering.IEngineeringObject)hmi).GetComposition(entry.Name) as IEnumerable;
                if (collection == null)
                {
                    continue;
                }
                foreach (object alarmObject in collection)
                {
                    Siemens.Engineering.IEngineeringObject alarm = alarmObject as Siemens.Engineering.IEngineeringObject;
                    if (alarm == null)
                    {
                        continue;
                    }
                    string name = StringifyName(alarm);
                    // An object whose name could not be read yields "" and is never planned for
                    // deletion.
                    if (name.Length != 0 && !entries.Contains(name))
                    {
                        // The delete call is invoked by name with no parameters. Each lambda
                        // captures its own alarm, because the foreach variable is fresh on every
                        // iteration.
                        plan.AddPlannedDeletion(kind.Value, 0, kind.Key + " " + name, () => alarm.Invoke("Delete", Enumerable.Empty<KeyValuePair<Type, object>>()));
                    }
                }
            }
        }

        /// <summary>
        /// Collects the screens and screen groups of an unified HMI.
        /// </summary>
        private static FolderNode CollectUnifiedScreens(HmiUnifiedNs.HmiSoftware hmi)
        {
            // The root node has an empty name and no delete action, so the software level itself
            // can never be deleted.
            FolderNode root = new FolderNode("", null);
            foreach (HmiUnifiedNs.UI.Screens.HmiScreen screen in hmi.Screens)
            {
                root.Entries.Add(CollectUnifiedScreen(screen));
            }
            foreach (HmiUnifiedNs.UI.ScreenGroup.HmiScreenGroup group in hmi.ScreenGroups)
            {
                root.Children.Add(CollectUnifiedScreenGroup(group));
            }
            return root;
        }

        /// <summary>
        /// Collects an unified screen; a screen with grouped items is kept.
        /// </summary>
        private static DeleteEntry CollectUnifiedScreen(HmiUnifiedNs.UI.Screens.HmiScreen screen)
        {
            // isKept is false. Whether the screen is kept is decided by the lazy reason function,
            // and only if the screen is an orphan.
            return new DeleteEntry(screen.Name, () => screen.Delete(), false, () =>
            {
                try
                {
                    // Any screen item found counts as grouped content and keeps the screen. If
                    // reading the items throws, the screen may have groups, so it is kept too.
                    return EngineeringObjectReader.CollectScreenItemBounds(screen).Count > 0 ? ScreenFile.GroupedItemsKeptReason() : null;
                }
                catch (Exception)
                {
                    // A failure while reading is treated like having grouped items.
                    return ScreenFile.GroupedItemsKeptReason();
                }
            });
        }

        /// <summary>
        /// Collects the tag tables and tag table groups of an unified HMI.
        /// </summary>
        private static FolderNode CollectUnifiedTagTables(HmiUnifiedNs.HmiSoftware hmi)
        {
            FolderNode root = new FolderNode("", null);
            foreach (HmiUnifiedNs.HmiTags.HmiTagTable tagTable in hmi.TagTables)
            {
                root.Entries.Add(CollectUnifiedTagTable(tagTable));
            }
            foreach (HmiUnifiedNs.HmiTags.HmiTagTableGroup group in hmi.TagTableGroups)
            {
                root.Children.Add(CollectUnifiedTagTableGroup(group));
            }
            return root;
        }

        /// <summary>
        /// Collects an unified screen group.
        /// </summary>
        private static FolderNode CollectUnifiedScreenGroup(HmiUnifiedNs.UI.ScreenGroup.HmiScreenGroup group)
        {
            // Each screen group carries its own delete action, so it can be removed once
            // CollectNode finds it empty and without an export directory.
            FolderNode node = new FolderNode(group.Name, () => group.Delete());
            foreach (HmiUnifiedNs.UI.Screens.HmiScreen screen in group.Screens)
            {
                node.Entries.Add(CollectUnifiedScreen(screen));
            }
            foreach (HmiUnifiedNs.UI.ScreenGroup.HmiScreenGroup subGroup in group.Groups)
            {
                node.Children.Add(CollectUnifiedScreenGroup(subGroup));
            }
            return node;
        }

        /// <summary>
        /// Collects an unified tag table group.
        /// </summary>
        private static FolderNode CollectUnifiedTagTableGroup(HmiUnifiedNs.HmiTags.HmiTagTableGroup group)
        {
            FolderNode node = new FolderNode(group.Name, () => group.Delete());
            foreach (HmiUnifiedNs.HmiTags.HmiTagTable tagTable in group.TagTables)
            {
                node.Entries.Add(CollectUnifiedTagTable(tagTable));
            }
            foreach (HmiUnifiedNs.HmiTags.HmiTagTableGroup subGroup in group.Groups)
            {
                node.Children.Add(CollectUnifiedTagTableGroup(subGroup));
            }
            return node;
        }

        /// <summary>
        /// Collects an unified tag table.
        /// </summary>
        private static DeleteEntry CollectUnifiedTagTable(HmiUnifiedNs.HmiTags.HmiTagTable tagTable)
        {
            // A default tag table is marked as kept, so it is never deleted and it keeps its group
            // from being deleted.
            return new DeleteEntry(tagTable.Name, () => tagTable.Delete(), IsDefaultObject(tagTable, tagTable.Name), null);
        }

        /// <summary>
        /// Checks whether the object is the default object of its folder.
        /// </summary>
        private static bool IsDefaultObject(object obj, string name)
        {
            try
            {
                Siemens.Engineering.IEngineeringObject engineeringObject = obj as Siemens.Engineering.IEngineeringObject;
                if (engineeringObject != null)
                {
                    // The IsDefault attribute is preferred whenever it can be read and holds a
                    // bool.
                    object isDefault = engineeringObject.GetAttribute("IsDefault");
                    if (isDefault is bool)
                    {
                        return (bool)isDefault;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Fallback when the attribute is missing, not a bool, or throws: the name is compared
            // with "Default tag table", ignoring case.
            return string.Equals(name, "Default tag table", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds the tags of a tag table that are missing from its export file to the delete plan.
        /// </summary>
        private static void CollectUnifiedTagsInTagTable(HmiUnifiedNs.HmiSoftware hmi, string file, DeletionPlan plan)
        {
            // A file without a readable table name is skipped.
            string tagTable = ProjectLocator.ReadTagTableName(file);
            if (tagTable == null)
            {
                return;
            }
            // If the table is not in the project, no tags are planned from this file. Orphaned
            // tables are handled by the tag table check instead.
            HmiUnifiedNs.HmiTags.HmiTagTable tagTableObject = HmiLookup.FindTagTable(hmi, tagTable);
            if (tagTableObject == null)
            {
                return;
            }
            // Tag names from the export file, compared case-insensitively against the project
            // tags.
            HashSet<string> names = new HashSet<string>(ObjectFiles.GetItems(ObjectFiles.ReadObjectsFile(file)).Select(GetName), StringComparer.OrdinalIgnoreCase);
            foreach (HmiUnifiedNs.HmiTags.HmiTag tag in tagTableObject.Tags)
            {
                if (!names.Contains(tag.Name))
                {
                    // Order 10 runs tags before unified tag tables (20) and tag table groups (30).
                    // Tags of a table that is itself deleted therefore go first.
                    plan.AddPlannedDeletion(10, 0, "Tag " + tagTableObject.Name + "/" + tag.Name, () => tag.Delete());
                }
            }
        }

        /// <summary>
        /// Name of an object in a JSON entry.
        /// </summary>
        private static string GetName(IDictionary<string, object> node)
        {
            // A missing Name yields "", so such entries can never match a project object.
            return Convert.ToString(ScreenFile.GetProperty(node, "Name")) ?? "";
        }

        /// <summary>
        /// Name of an object in TIA Portal.
        /// </summary>
        private static string StringifyName(Siemens.Engineering.IEngineeringObject obj)
        {
            try
            {
                // Any failure while reading the attribute yields "". The caller treats that as a
                // name to skip.
                return Convert.ToString(obj.GetAttribute("Name")) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Checks the screens, tag tables, scripts, lists, cycles and connections of a non-unified HMI.
        /// </summary>
        private static void CollectHmi(HmiTarget hmi, ProjectLocator.ProjectRoot root, DeletionPlan plan)
        {
            // Screens, pop-up screens and screen templates with their folders.
            CollectComposition(hmi, root, "Hmi.Screen.Screen", () => CollectFolder(hmi.ScreenFolder, "", null), new ObjectKind("Screen", "Screen folder", 10, 70), plan);
            // Primary orders for the classic HMI: screens 10, pop-ups 20, templates 30, scripts 40
            // and tag tables 50. Every folder kind uses 70, so all objects are deleted before any
            // folder.
            CollectComposition(hmi, root, "Hmi.Screen.ScreenPopup", () => CollectFolder(hmi.ScreenPopupFolder, "", null), new ObjectKind("Pop-up screen", "Pop-up screen folder", 20, 70), plan);
            CollectComposition(hmi, root, "Hmi.Screen.ScreenTemplate", () => CollectFolder(hmi.ScreenTemplateFolder, "", null), new ObjectKind("Screen template", "Template folder", 30, 70), plan);

            // Scripts.
            CollectComposition(hmi, root, "Hmi.RuntimeScripting.VBScript", () => CollectFolder(hmi.VBScriptFolder, "", null), new ObjectKind("VB script", "Script folder", 40, 70), plan);

            // Tag tables, text and graphic lists, cycles and connections.
            CollectComposition(hmi, root, "Hmi.Tag.TagTable", () => CollectFolder(hmi.TagFolder, "", null), new ObjectKind("Tag table", "Tag folder", 50, 70), plan);

            // Text and graphic lists (80), cycles (85) and connections (90) come after all
            // folders. None of these entries is ever marked as kept.
            CollectList(root, "Hmi.TextGraphicList.TextList", "Text list", 80, () => hmi.TextLists.Select(list => new DeleteEntry(list.Name, () => list.Delete(), false, null)), plan);
            CollectList(root, "Hmi.TextGraphicList.GraphicList", "Graphic list", 80, () => hmi.GraphicLists.Select(list => new DeleteEntry(list.Name, () => list.Delete(), false, null)), plan);
            CollectList(root, "Hmi.Cycle.Cycle", "Cycle", 85, () => hmi.Cycles.Select(cycle => new DeleteEntry(cycle.Name, () => cycle.Delete(), false, null)), plan);
            CollectList(root, "Hmi.Communication.Connection", "Connection", 90, () => hmi.Connections.Select(connection => new DeleteEntry(connection.Name, () => connection.Delete(), false, null)), plan);
        }

        /// <summary>
        /// Checks the objects of a type that lives in folders.
        /// </summary>
        private static void CollectComposition(HmiTarget hmi, ProjectLocator.ProjectRoot root, string typeIdentifier, Func<FolderNode> collectRootFolder, ObjectKind kind, DeletionPlan plan)
        {
            // The pattern supplies the type's folder segments below the export root and the
            // display name used in warnings.
            ExportFormat.FolderPattern pattern = ExportFormat.GetObjectType(typeIdentifier);
            List<string> names;
            if (!ProjectLocator.TryMatchRelativePath(root, pattern.FolderSegments, out names))
            {
                return;
            }
            // This is the type's whole export folder, not the selected subfolder. The name set
            // therefore covers every subfolder.
            string path = Path.Combine(new[] { root.Root }.Concat(pattern.FolderSegments).ToArray());
            // Only XML files whose root element equals the type identifier count. Other object
            // types stored in the same folder are ignored.
            HashSet<string> namesInFolder = ReadNamesInFolder(path, pattern.DisplayName, file => ExportFormat.ReadRootElementName(file) == typeIdentifier ? ExportFormat.GetDisplayName(file) : null, "*.xml", plan);
            if (namesInFolder == null)
            {
                return;
            }
            // The project tree is built only here, through the deferred function, after export
            // names were found.
            Collect(collectRootFolder(), names, path, namesInFolder, kind, plan);
        }

        /// <summary>
        /// Checks a text list, a graphic list, a cycle or a connection at the root level.
        ///
        /// These types do not have folders.
        /// </summary>
        private static void CollectList(ProjectLocator.ProjectRoot root, string typeIdentifier, string itemScope, int order, Func<IEnumerable<DeleteEntry>> entries, DeletionPlan plan)
        {
            ExportFormat.FolderPattern pattern = ExportFormat.GetObjectType(typeIdentifier);
            List<string> names;
            // These types have no folders, so the check runs only when the selection is exactly
            // the type's folder.
            if (!ProjectLocator.TryMatchRelativePath(root, pattern.FolderSegments, out names) || names.Count > 0)
            {
                return;
            }
            string path = Path.Combine(new[] { root.Root }.Concat(pattern.FolderSegments).ToArray());
            HashSet<string> namesInFolder = ReadNamesInFolder(path, pattern.DisplayName, file => ExportFormat.ReadRootElementName(file) == typeIdentifier ? ExportFormat.GetDisplayName(file) : null, "*.xml", plan);
            if (namesInFolder == null)
            {
                return;
            }
            // Entries are produced lazily from the project collection. The IsKept flag is not
            // consulted here.
            foreach (DeleteEntry entry in entries())
            {
                if (!namesInFolder.Contains(entry.Name))
                {
                    plan.AddPlannedDeletion(order, 0, itemScope + " " + entry.Name, entry.Callback);
                }
            }
        }

        /// <summary>
        /// Builds the screen folder tree recursively. The top call passes "" and null, so the
        /// system folder gets no delete action and cannot be deleted.
        /// </summary>
        private static FolderNode CollectFolder(Siemens.Engineering.Hmi.Screen.ScreenFolder folder, string name, Action delete)
        {
            FolderNode node = new FolderNode(name, delete);
            foreach (Siemens.Engineering.Hmi.Screen.Screen screen in folder.Screens)
            {
                node.Entries.Add(new DeleteEntry(screen.Name, () => screen.Delete(), false, null));
            }
            foreach (Siemens.Engineering.Hmi.Screen.ScreenUserFolder userFolder in folder.Folders)
            {
                node.Children.Add(CollectFolder(userFolder, userFolder.Name, () => userFolder.Delete()));
            }
            return node;
        }

        /// <summary>
        /// Same recursion as the screen overload, for screen templates and their user folders.
        /// </summary>
        private static FolderNode CollectFolder(Siemens.Engineering.Hmi.Screen.ScreenTemplateFolder folder, string name, Action delete)
        {
            FolderNode node = new FolderNode(name, delete);
            foreach (Siemens.Engineering.Hmi.Screen.ScreenTemplate template in folder.ScreenTemplates)
            {
                node.Entries.Add(new DeleteEntry(template.Name, () => template.Delete(), false, null));
            }
            foreach (Siemens.Engineering.Hmi.Screen.ScreenTemplateUserFolder userFolder in folder.Folders)
            {
                node.Children.Add(CollectFolder(userFolder, userFolder.Name, () => userFolder.Delete()));
            }
            return node;
        }

        /// <summary>
        /// Same recursion for pop-up screens and their user folders.
        /// </summary>
        private static FolderNode CollectFolder(Siemens.Engineering.Hmi.Screen.ScreenPopupFolder folder, string name, Action delete)
        {
            FolderNode node = new FolderNode(name, delete);
            foreach (Siemens.Engineering.Hmi.Screen.ScreenPopup popup in folder.ScreenPopups)
            {
                node.Entries.Add(new DeleteEntry(popup.Name, () => popup.Delete(), false, null));
            }
            foreach (Siemens.Engineering.Hmi.Screen.ScreenPopupUserFolder userFolder in folder.Folders)
            {
                node.Children.Add(CollectFolder(userFolder, userFolder.Name, () => userFolder.Delete()));
            }
            return node;
        }

        /// <summary>
        /// Same recursion for VB scripts and their user folders.
        /// </summary>
        private static FolderNode CollectFolder(Siemens.Engineering.Hmi.RuntimeScripting.VBScriptFolder folder, string name, Action delete)
        {
            FolderNode node = new FolderNode(name, delete);
            foreach (Siemens.Engineering.Hmi.RuntimeScripting.VBScript script in folder.VBScripts)
            {
                node.Entries.Add(new DeleteEntry(script.Name, () => script.Delete(), false, null));
            }
            foreach (Siemens.Engineering.Hmi.RuntimeScripting.VBScriptUserFolder userFolder in folder.Folders)
            {
                node.Children.Add(CollectFolder(userFolder, userFolder.Name, () => userFolder.Delete()));
            }
            return node;
        }

        /// <summary>
        /// Unlike the other overloads, this one marks default tag tables as kept.
        /// </summary>
        private static FolderNode CollectFolder(Siemens.Engineering.Hmi.Tag.TagFolder folder, string name, Action delete)
        {
            FolderNode node = new FolderNode(name, delete);
            foreach (Siemens.Engineering.Hmi.Tag.TagTable tagTable in folder.TagTables)
            {
                node.Entries.Add(new DeleteEntry(tagTable.Name, () => tagTable.Delete(), IsDefaultObject(tagTable, tagTable.Name), null));
            }
            foreach (Siemens.Engineering.Hmi.Tag.TagUserFolder userFolder in folder.Folders)
            {
                node.Children.Add(CollectFolder(userFolder, userFolder.Name, () => userFolder.Delete()));
            }
            return node;
        }

        #endregion

        /// <summary>
        /// Unified orders: tag tables 20 with their groups at 30, and screens 80 with their groups
        /// at 90. Objects are always deleted before their groups.
        /// </summary>
        private static readonly ObjectKind UnifiedScreenKind = new ObjectKind("Screen", "Screen group", 80, 90);
        private static readonly ObjectKind UnifiedTagTableKind = new ObjectKind("Tag table", "Tag table group", 20, 30);

        /// <summary>
        /// Maps a unified composition name, matched case-sensitively, to the label used in
        /// descriptions and the primary order of its deletions.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<string, int>> AlarmKinds = new Dictionary<string, KeyValuePair<string, int>>(StringComparer.Ordinal)
            {
                { "DiscreteAlarms", new KeyValuePair<string, int>("Discrete alarm", 40) },
                { "AnalogAlarms", new KeyValuePair<string, int>("Analog alarm", 40) },
                { "AlarmClasses", new KeyValuePair<string, int>("Alarm class", 50) },
                { "AlarmLogs", new KeyValuePair<string, int>("Alarm log", 60) },
                { "DataLogs", new KeyValuePair<string, int>("Data log", 60) },
                { "Connections", new KeyValuePair<string, int>("Connection", 70) }
            };

        #region Plan types

        /// <summary>
        /// Holds the planned deletions, the orphans kept with a reason, and the warnings gathered
        /// while collecting. The warnings list is appended to again when no transaction can be
        /// opened.
        /// </summary>
        private sealed class DeletionPlan
        {
            private readonly List<PlannedDeletion> _deletions = new List<PlannedDeletion>();
            private readonly List<string> _keptOrphans = new List<string>();
            private readonly List<string> _warnings = new List<string>();

            internal List<string> KeptOrphans
            {
                get
                {
                    return _keptOrphans;
                }
            }

            internal List<string> Warnings
            {
                get
                {
                    return _warnings;
                }
            }

            internal int PlannedCount
            {
                get
                {
                    return _deletions.Count;
                }
            }

            /// <summary>
            /// The order is recomputed on every enumeration. OrderBy is stable, so entries with
            /// equal orders keep the order in which they were added.
            /// </summary>
            internal IEnumerable<PlannedDeletion> OrderedPlannedDeletions
            {
                get
                {
                    return _deletions.OrderBy(d => d.PrimaryOrder).ThenByDescending(d => d.SecondaryOrder);
                }
            }

            internal void AddPlannedDeletion(int primaryOrder, int secondaryOrder, string description, Action callback)
            {
                _deletions.Add(new PlannedDeletion(primaryOrder, secondaryOrder, description, callback));
            }
        }

        /// <summary>
        /// Immutable record of one planned deletion: its two sort keys, the text reported to the
        /// caller, and the callback that performs it.
        /// </summary>
        private sealed class PlannedDeletion
        {
            private readonly int primaryOrder;
            private readonly int secondaryOrder;
            private readonly string description;
            private readonly Action callback;

            internal PlannedDeletion(int primaryOrder, int secondaryOrder, string description, Action callback)
            {
                this.primaryOrder = primaryOrder;
                this.secondaryOrder = secondaryOrder;
                this.description = description;
                this.callback = callback;
            }

            internal int PrimaryOrder
            {
                get { return primaryOrder; }
            }

            internal int SecondaryOrder
            {
                get { return secondaryOrder; }
            }

            internal string Description
            {
                get { return description; }
            }

            internal Action Callback
            {
                get { return callback; }
            }
        }

        /// <summary>
        /// Mirrors one project folder: the objects directly in it, its subfolders, and the action
        /// that deletes the folder. A null action marks a folder that must not be deleted.
        /// </summary>
        private sealed class FolderNode
        {
            private readonly string name;
            private readonly Action delete;
            private readonly List<DeleteEntry> entries = new List<DeleteEntry>();
            private readonly List<FolderNode> children = new List<FolderNode>();

            internal FolderNode(string name, Action delete)
            {
                this.name = name;
                this.delete = delete;
            }

            internal string Name
            {
                get { return name; }
            }

            internal Action DeleteAction
            {
                get { return delete; }
            }

            internal List<DeleteEntry> Entries
            {
                get { return entries; }
            }

            internal List<FolderNode> Children
            {
                get { return children; }
            }
        }

        /// <summary>
        /// IsKept protects an entry unconditionally. KeepReason is asked only for orphans, and a
        /// non-null reason lists the entry in KeptOrphans instead of deleting it.
        /// </summary>
        private sealed class DeleteEntry
        {
            private readonly string name;
            private readonly Action callback;
            private readonly bool isKept;
            private readonly Func<string> keepReason;

            internal DeleteEntry(string name, Action callback, bool isKept = false, Func<string> keepReason = null)
            {
                this.name = name;
                this.callback = callback;
                this.isKept = isKept;
                this.keepReason = keepReason;
            }

            internal string Name
            {
                get { return name; }
            }

            internal Action Callback
            {
                get { return callback; }
            }

            internal bool IsKept
            {
                get { return isKept; }
            }

            internal Func<string> KeepReason
            {
                get { return keepReason; }
            }
        }

        /// <summary>
        /// SortOrder is the primary order for objects of the kind. SecondaryOrder is used as the
        /// primary order of its folders, with the folder depth as their secondary order.
        /// </summary>
        private sealed class ObjectKind
        {
            private readonly string label;
            private readonly string folderLabel;
            private readonly int sortOrder;
            private readonly int secondaryOrder;

            internal ObjectKind(string label, string folderLabel, int sortOrder, int secondaryOrder)
            {
                this.label = label;
                this.folderLabel = folderLabel;
                this.sortOrder = sortOrder;
                this.secondaryOrder = secondaryOrder;
            }

            internal string Label
            {
                get { return label; }
            }

            internal string FolderLabel
            {
                get { return folderLabel; }
            }

            internal int SortOrder
            {
                get { return sortOrder; }
            }

            internal int SecondaryOrder
            {
                get { return secondaryOrder; }
            }
        }

        #endregion
    }
}
