/*
 * Maps a group path to the PLC software group that holds its blocks, types or tag tables. When
 * UnitPath yields a unit id and UnitLookup finds that unit with a matching group, that group is
 * returned. Otherwise the software's root group is returned. The three group getters repeat this
 * pattern, and the other two methods forward to UnitPath.
 */
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace App.MultiLingual;

/// <summary>
/// Resolves a unit-group path back to its live group object, falling back to
/// the software's root group when the path names no existing unit.
/// </summary>
internal static class UnitGroupResolver
{
    public static string? GetUnitId(string? path)
    {
        return UnitPath.GetUnitId(path);
    }

    public static PlcBlockGroup GetBlockGroup(PlcSoftware software, string? path)
    {
        // A null or empty path, a path without /Units/, or one under a system folder such as /PLC
        // tags gives no id, so the root group is used.
        if (GetUnitId(path) is { } unitId)
        {
            PlcBlockGroup? group = UnitLookup.FindUnit(software, unitId, null)?.BlockGroup();
            // A unit that is not found, or that has no group of this kind, also falls back to the
            // root instead of returning null.
            if (group != null)
                return group;
        }
        return software.BlockGroup;
    }

    public static PlcTypeGroup GetTypeGroup(PlcSoftware software, string? path)
    {
        if (GetUnitId(path) is { } unitId)
        {
            PlcTypeGroup? group = UnitLookup.FindUnit(software, unitId, null)?.TypeGroup();
            if (group != null)
                return group;
        }
        return software.TypeGroup;
    }

    public static PlcTagTableGroup GetTagTableGroup(PlcSoftware software, string? path)
    {
        if (GetUnitId(path) is { } unitId)
        {
            PlcTagTableGroup? group = UnitLookup.FindUnit(software, unitId, null)?.TagTableGroup();
            if (group != null)
                return group;
        }
        return software.TagTableGroup;
    }

    public static bool IsUnitRoot(string? path)
    {
        return UnitPath.IsUnitRoot(path);
    }
}
