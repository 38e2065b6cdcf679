using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.MultiLingual;
using HmiExport;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace FunctionChartExport
{
    /// <summary>
    /// Where the files of a folder tree belong among the groups of a PLC, and which objects of a
    /// group have no file (nor user group a folder) there: those are deleted, or in a dry run only listed.
    /// </summary>
    internal static class OrphanDeleter
    {
        /// <summary>
        /// The folder of <paramref name="filePath"/> relative to <paramref name="rootFolder"/>, e.g.
        /// "Motors\Pumps"; "" for a file in the root itself, null for one outside it.
        /// </summary>
        internal static string GetRelativeSubfolder(string filePath, string rootFolder)
        {
            string relative = Path.GetRelativePath(rootFolder, Path.GetDirectoryName(Path.GetFullPath(filePath)));
            return relative == "." ? "" : relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative) ? null : relative;
        }

        internal static PlcTypeGroup ResolveTargetTypeGroup(PlcTypeGroup baseGroup, string relativeFolder)
        {
            return ResolveGroup(baseGroup, relativeFolder);
        }

        /// <summary>
        /// The user group below <paramref name="group"/> (of blocks, types or tag tables) that the
        /// folders of <paramref name="relativeFolder"/> name one below the other, created where missing.
        /// </summary>
        internal static dynamic ResolveGroup(dynamic group, string relativeFolder)
        {
            foreach (string name in relativeFolder.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
                group = group.Groups.Find(name) ?? group.Groups.Create(name);
            return group;
        }

        /// <summary>The block, data type or tag table named <paramref name="name"/> in <paramref name="group"/> or a user group below it: a PLC holds each name once.</summary>
        internal static dynamic FindInTree(dynamic group, string name)
        {
            dynamic found = Items(group).Find(name);
            foreach (dynamic sub in group.Groups) found ??= FindInTree(sub, name);
            return found;
        }

        internal static dynamic Items(dynamic group) => group is PlcBlockGroup ? group.Blocks : group is PlcTypeGroup ? group.Types : group.TagTables;
    
        /// <summary>False, with a warning, when <paramref name="folder"/> holds no file: an empty or wrong folder would make every object an orphan.</summary>
        internal static bool IsSafeToClean(string folder, OperationContext context)
        {
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any())
                return true;
            context.Warnings.Add("Nothing deleted below " + folder + ": it holds no files");
            return false;
        }

        internal static void DeleteOrphanBlocks(PlcBlockGroup group, string folder, List<string> blocks, OperationContext context)
        {
            Clean(group, folder, "", g => g.Blocks, null, blocks, context);
        }

        internal static void DeleteOrphanFolders(PlcBlockGroup group, string folder, List<string> folders, OperationContext context)
        {
            Clean(group, folder, "", g => g.Blocks, folders, null, context);
        }

        internal static void DeleteOrphanTypes(PlcTypeGroup group, string folder, List<string> folders, List<string> types, OperationContext context)
        {
            Clean(group, folder, "", g => g.Types, folders, types, context);
        }

        internal static void DeleteOrphanTagTables(PlcTagTableGroup group, string folder, List<string> folders, List<string> tagTables, OperationContext context)
        {
            Clean(group, folder, "", g => g.TagTables, folders, tagTables, context);
        }

        /// <summary>
        /// Into <paramref name="items"/> (when given) the objects of <paramref name="group"/> without a file of
        /// their name in <paramref name="folder"/>; into <paramref name="folders"/> (when given) the user groups
        /// without a folder; then the same below each user group that has one. Names carry their group path, e.g. "Motors/M1".
        /// </summary>
        private static void Clean(dynamic group, string folder, string prefix, Func<dynamic, IEnumerable> objects, List<string> folders, List<string> items, OperationContext context)
        {
            var files = new HashSet<string>(Directory.GetFiles(folder).Select(Path.GetFileNameWithoutExtension), StringComparer.OrdinalIgnoreCase);
            foreach (dynamic item in ((IEnumerable)objects(group)).Cast<object>().ToList())
            {
                if (items != null && !files.Contains(BlockNameIndex.SanitizeFileName(item.Name)))
                    Delete(item, prefix + item.Name, items, context);
            }
            foreach (dynamic sub in ((IEnumerable)group.Groups).Cast<object>().ToList())
            {
                string subFolder = Path.Combine(folder, BlockNameIndex.SanitizeFileName(sub.Name));
                if (Directory.Exists(subFolder))
                    Clean(sub, subFolder, prefix + sub.Name + "/", objects, folders, items, context);
                else if (folders != null)
                    Delete(sub, prefix + sub.Name, folders, context);
            }
        }

        private static void Delete(dynamic item, string name, List<string> deleted, OperationContext context)
        {
            try
            {
                if (!context.IsDryRun) item.Delete();
                deleted.Add(name);
            }
            catch (Exception ex)
            {
                context.Errors.Add("Failed to delete '" + name + "': " + ex.Message);
            }
        }
    }
}
