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
        Dictionary<string, string> old = new Dictionary<string, string>();
        int num = firstId;
        foreach (XElement sv in root.DescendantsAndSelf())
        {
            XAttribute? xAttribute = sv.Attribute("ID");
            if (xAttribute == null) continue;
            // Every ID attribute takes a number, duplicates included, so the numbers stay
            // consecutive in document order.
            string value2 = (num++).ToString(CultureInfo.InvariantCulture);
            // A duplicated old ID maps to the first new number, so its references follow the first
            // element that carried it.
            if (!old.ContainsKey(xAttribute.Value)) old[xAttribute.Value] = value2;
            xAttribute.Value = value2;
        }

        List<string> dangling = [];
        foreach (XElement element in root.DescendantsAndSelf())
        {
            XAttribute? xAttribute2 = element.Attribute("TargetID");
            if (xAttribute2 == null) continue;
            // Only one leading '#' is removed; every rewritten reference gets exactly one '#'
            // back.
            string key = (xAttribute2.Value.StartsWith("#") ? xAttribute2.Value.Substring(1) : xAttribute2.Value);
            if (old.TryGetValue(key, out var value2)) xAttribute2.Value = "#" + value2;
            else dangling.Add(xAttribute2.Value);
        }

        // Dangling references keep their old text, so they can point to an ID that now belongs to
        // a different element.
        return (dangling, num);
    }

    /// <summary>
    /// The '#' is removed so the result can be compared with plain ID values; duplicate targets
    /// collapse into one.
    /// </summary>
    internal static HashSet<string> CollectTargetIds(XElement root)
        => new HashSet<string>(root.DescendantsAndSelf()
            .Select(static (XElement sv) => sv.Attribute("TargetID")?.Value)
            .Where(static (string? sv) => sv != null)
            .Select<string, string>(static (string sv) => sv.StartsWith("#") ? sv.Substring(1) : sv));
}
