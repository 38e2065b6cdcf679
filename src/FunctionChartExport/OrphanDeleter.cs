using System;
using System.IO;
using Siemens.Engineering.SW.Types;

namespace FunctionChartExport
{
    /// <summary>Where the files of a folder tree belong among the groups of a PLC.</summary>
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
    }
}
