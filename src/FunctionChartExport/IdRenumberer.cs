using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport;

/// <summary>
/// Renumbers the IDs of a CFC document consecutively from a start value and moves every <c>TargetID</c> along,
/// so that several documents can be combined without ID collisions.
/// <para/>
/// Every <c>ID</c> attribute gets the next number; a <c>TargetID</c> follows the first element that carried its old ID.
/// References that point to no ID of the document are returned unchanged as dangling.
/// </summary>
internal static class IdRenumberer
{
    /// <summary>
    /// NextFreeId is one past the last number handed out, so passing it as firstId for the next
    /// document keeps the numbers of all combined documents disjoint.
    /// </summary>
    internal static (IReadOnlyList<string> Dangling, int NextFreeId) RenumberIds(XElement root, int firstId = 1)
    {
        Dictionary<string, string> newIdByOld = new Dictionary<string, string>();
        int nextId = firstId;
        foreach (XElement element in root.DescendantsAndSelf())
        {
            XAttribute? id = element.Attribute("ID");
            if (id == null) continue;
            // Every ID attribute takes a number, duplicates included, so the numbers stay
            // consecutive in document order.
            string newId = (nextId++).ToString(CultureInfo.InvariantCulture);
            // A duplicated old ID maps to the first new number, so its references follow the first
            // element that carried it.
            if (!newIdByOld.ContainsKey(id.Value)) newIdByOld[id.Value] = newId;
            id.Value = newId;
        }

        List<string> dangling = [];
        foreach (XElement element in root.DescendantsAndSelf())
        {
            XAttribute? targetId = element.Attribute("TargetID");
            if (targetId == null) continue;
            // Only one leading '#' is removed; every rewritten reference gets exactly one '#'
            // back.
            string key = (targetId.Value.StartsWith("#") ? targetId.Value.Substring(1) : targetId.Value);
            if (newIdByOld.TryGetValue(key, out var newId)) targetId.Value = "#" + newId;
            else dangling.Add(targetId.Value);
        }

        // Dangling references keep their old text, so they can point to an ID that now belongs to
        // a different element.
        return (dangling, nextId);
    }

    /// <summary>
    /// The '#' is removed so the result can be compared with plain ID values; duplicate targets
    /// collapse into one.
    /// </summary>
    internal static HashSet<string> CollectTargetIds(XElement root)
        => new HashSet<string>(root.DescendantsAndSelf()
            .Select(static (XElement element) => element.Attribute("TargetID")?.Value)
            .Where(static (string? id) => id != null)
            .Select<string, string>(static (string id) => id.StartsWith("#") ? id.Substring(1) : id));
}
