using System;

namespace App.MultiLingual;

/// <summary>
/// Path rules for unit groups: a unit is an immediate child of a
/// <c>/Units/</c> group that does not lie within one of the PLC's own
/// system folders.
/// </summary>
internal static class UnitPath
{
    private const string UnitsSegment = "/Units/";
    private static readonly string[] SystemFolders = { "/Program blocks", "/PLC tags", "/PLC data types", "/Watch and force tables", "/Technology objects" };

    /// <summary>
    /// The unit name for a path below <c>/Units/</c>, or <c>null</c> when the
    /// path is not inside an immediate child of a <c>/Units</c> group. A
    /// <c>/Units/</c> segment within Program blocks / PLC tags / PLC data
    /// types / Watch and force tables / Technology objects is an ordinary
    /// group, not the unit-groups group.
    /// </summary>
    internal static string? GetUnitId(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // Only the first /Units/ segment counts; a later one in the same path is treated as an
        // ordinary group below the unit.
        int index = path.IndexOf(UnitsSegment, StringComparison.Ordinal);
        if (index < 0)
            return null;

        // A Units-named group living inside e.g. the PLC tag table group must
        // not be mistaken for the unit-groups group: ownership is decided
        // before the first /Units/ segment is taken.
        string prefix = path.Substring(0, index);
        // A system folder anywhere before the segment disqualifies the path, either as its last
        // group or as an ancestor, e.g. "/PLC tags/Units/A" and "/PLC tags/X/Units/A" both yield
        // null.
        foreach (string folder in SystemFolders)
            if (prefix.EndsWith(folder, System.StringComparison.Ordinal) || prefix.IndexOf(folder + "/", System.StringComparison.Ordinal) >= 0)
                return null;

        int start = index + UnitsSegment.Length;
        // "/Units/" at the very end of the path names no unit.
        if (start >= path.Length)
            return null;
        int end = path.IndexOf('/', start);
        string? id = end < 0 ? path.Substring(start) : path.Substring(start, end - start);
        // "/Units//X" gives an empty id and "/Units/ /X" a blank one; both count as no unit.
        return string.IsNullOrWhiteSpace(id) ? null : id;
    }

    /// <summary>
    /// True when <paramref name="path"/> names an object directly inside a
    /// unit folder, i.e. exactly one non-empty segment follows
    /// <c>/Units/&lt;unit&gt;/</c>.
    /// </summary>
    internal static bool IsUnitRoot(string? path)
    {
        string? unitId = GetUnitId(path);
        if (unitId is null)
            return false;
        string unitFolder = UnitsSegment + unitId + "/";
        // The unit id is already known, so the unit folder is searched again to locate where the
        // remainder starts.
        int index = path!.IndexOf(unitFolder, System.StringComparison.Ordinal);
        if (index < 0)
            return false;
        string rest = path.Substring(index + unitFolder.Length);
        // "/Units/A/B" is a root; "/Units/A/", "/Units/A/B/C" and "/Units/A" are not.
        return rest.Length > 0 && rest.IndexOf('/') < 0;
    }
}
