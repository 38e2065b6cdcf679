/*
 * Locates HMI software, screens, screen groups and tag tables in a project's object tree, creating
 * missing screen groups, tag table groups and tag tables on demand. Each search walks depth first.
 * Top-level collections are checked before groups, and the first match wins. Screen and tag table
 * lookups also report the chain of group names that leads to the match, from the outermost group
 * inward. An empty list means the top level.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using App.MultiLingual;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.HmiUnified;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace HmiExport;

internal static class HmiLookup
{
	/// <summary>
	/// Finds the first HMI software in a device tree, searching the device items recursively
	/// through their <see cref="SoftwareContainer"/>.
	/// </summary>
	internal static HmiSoftware? FindHmiSoftware(Device device)
	{
		foreach (DeviceItem deviceItem in device.DeviceItems)
		{
			HmiSoftware? software = FindHmiSoftware(deviceItem);
			if (software != null)
			{
				return software;
			}
		}
		return null;
	}

	/// <summary>
	/// Looks for the software on the item itself first, then on its children in order, so the first
	/// HMI software found in pre-order is returned.
	/// </summary>
	private static HmiSoftware? FindHmiSoftware(DeviceItem deviceItem)
	{
		// An exception from reading this item's software is ignored, so the search still goes on
		// into the item's children.
		try
		{
			HmiSoftware? software = deviceItem.GetService<SoftwareContainer>()?.Software as HmiSoftware;
			if (software != null)
			{
				return software;
			}
		}
		catch (Exception)
		{
		}
		foreach (DeviceItem item in deviceItem.DeviceItems)
		{
			HmiSoftware? software = FindHmiSoftware(item);
			if (software != null)
			{
				return software;
			}
		}
		return null;
	}

	/// <summary>
	/// The path holds group names from the outermost group inward. For example, a screen in
	/// subgroup "B" of top-level group "A" yields ["A", "B"]. A top-level screen yields an empty
	/// path.
	/// </summary>
	internal static ScreenLocation? FindScreenLocation(HmiSoftware software, string screenName)
	{
		HmiScreen hmiScreen = software.Screens.Find(screenName);
		if (hmiScreen != null)
		{
			return new ScreenLocation(hmiScreen, new List<string>());
		}
		foreach (HmiScreenGroup screenGroup in software.ScreenGroups)
		{
			ScreenLocation? location = FindScreenLocation(screenGroup, screenName, new List<string> { screenGroup.Name });
			if (location != null)
			{
				return location;
			}
		}
		return null;
	}

	private static ScreenLocation? FindScreenLocation(HmiScreenGroup group, string screenName, List<string> groupPath)
	{
		HmiScreen hmiScreen = group.Screens.Find(screenName);
		if (hmiScreen != null)
		{
			return new ScreenLocation(hmiScreen, groupPath);
		}
		foreach (HmiScreenGroup item in group.Groups)
		{
			// Each child gets its own copy of the path, so sibling branches never share or change
			// one list.
			ScreenLocation? location = FindScreenLocation(item, screenName, new List<string>(groupPath) { item.Name });
			if (location != null)
			{
				return location;
			}
		}
		return null;
	}

	/// <summary>
	/// This goes through FindOrCreateScreenGroup, so any group missing from the path is created as
	/// a side effect. FindExistingScreenGroup is the lookup that creates nothing.
	/// </summary>
	internal static HmiScreenGroup? FindScreenGroup(HmiSoftware software, IReadOnlyList<string> groupPath)
	{
		return FindOrCreateScreenGroup(software, groupPath, out var _);
	}

	/// <summary>
	/// Walks the path one segment at a time and creates any missing level. At each level it tries
	/// Find first, then ProjectLocator.NamesEqualOrAlias on each group's name. firstCreated is the
	/// outermost newly created group. For example, with ["A", "B", "C"] where only A exists, it
	/// creates B and then C, sets firstCreated to B and returns C. An empty path returns null and
	/// creates nothing.
	/// </summary>
	internal static HmiScreenGroup? FindOrCreateScreenGroup(HmiSoftware software, IReadOnlyList<string> groupPath, out HmiScreenGroup? firstCreated)
	{
		firstCreated = null;
		HmiScreenGroup? hmiScreenGroup = null;
		foreach (string current in groupPath)
		{
			HmiScreenGroupComposition hmiScreenGroupComposition = ((hmiScreenGroup == null) ? software.ScreenGroups : hmiScreenGroup.Groups);
			HmiScreenGroup? next = hmiScreenGroupComposition.Find(current) ?? hmiScreenGroupComposition.FirstOrDefault((HmiScreenGroup g) => ProjectLocator.NamesEqualOrAlias(g.Name, current));
			if (next == null)
			{
				next = hmiScreenGroupComposition.Create(current);
				if (firstCreated == null)
				{
					firstCreated = next;
				}
			}
			hmiScreenGroup = next;
		}
		return hmiScreenGroup;
	}

	/// <summary>
	/// Uses the same matching as FindOrCreateScreenGroup but returns null at the first segment that
	/// does not match. An empty path also returns null.
	/// </summary>
	internal static HmiScreenGroup? FindExistingScreenGroup(HmiSoftware software, IReadOnlyList<string> groupPath)
	{
		HmiScreenGroup? hmiScreenGroup = null;
		foreach (string current in groupPath)
		{
			HmiScreenGroupComposition hmiScreenGroupComposition = ((hmiScreenGroup == null) ? software.ScreenGroups : hmiScreenGroup.Groups);
			hmiScreenGroup = hmiScreenGroupComposition.Find(current) ?? hmiScreenGroupComposition.FirstOrDefault((HmiScreenGroup g) => ProjectLocator.NamesEqualOrAlias(g.Name, current));
			if (hmiScreenGroup == null)
			{
				return null;
			}
		}
		return hmiScreenGroup;
	}

	/// <summary>
	/// Matches like FindOrCreateScreenGroup and creates missing levels, without reporting which one
	/// was created first. An empty path returns null.
	/// </summary>
	internal static HmiTagTableGroup? FindOrCreateTagTableGroup(HmiSoftware software, IReadOnlyList<string> groupPath)
	{
		HmiTagTableGroup? hmiTagTableGroup = null;
		foreach (string current in groupPath)
		{
			HmiTagTableGroupComposition hmiTagTableGroupComposition = ((hmiTagTableGroup == null) ? software.TagTableGroups : hmiTagTableGroup.Groups);
			HmiTagTableGroup? next = hmiTagTableGroupComposition.Find(current) ?? hmiTagTableGroupComposition.FirstOrDefault((HmiTagTableGroup g) => ProjectLocator.NamesEqualOrAlias(g.Name, current));
			if (next == null)
			{
				next = hmiTagTableGroupComposition.Create(current);
			}
			hmiTagTableGroup = next;
		}
		return hmiTagTableGroup;
	}

	internal static HmiTagTable? FindTagTable(HmiSoftware software, string tableName)
	{
		return FindTagTableWithPath(software, tableName, out var _);
	}

	/// <summary>
	/// groupPath is left empty when the table is found at the top level or not found at all.
	/// </summary>
	internal static HmiTagTable? FindTagTableWithPath(HmiSoftware software, string tableName, out List<string> groupPath)
	{
		groupPath = new List<string>();
		HmiTagTable hmiTagTable = software.TagTables.Find(tableName);
		if (hmiTagTable != null)
		{
			return hmiTagTable;
		}
		foreach (HmiTagTableGroup tagTableGroup in software.TagTableGroups)
		{
			List<string> path = new List<string> { tagTableGroup.Name };
			HmiTagTable? found = FindTagTable(tagTableGroup, tableName, path);
			if (found != null)
			{
				groupPath = path;
				return found;
			}
		}
		return null;
	}

	/// <summary>
	/// The table is searched by name across the whole tree before groupPath is used. A table with
	/// this name in any group is returned even if it lies outside groupPath. Only a new table is
	/// placed under groupPath, or at the top level when the path is empty.
	/// </summary>
	internal static HmiTagTable FindOrCreateTagTable(HmiSoftware software, IReadOnlyList<string> groupPath, string tableName)
	{
		HmiTagTable? hmiTagTable = FindTagTable(software, tableName);
		if (hmiTagTable != null)
		{
			return hmiTagTable;
		}
		HmiTagTableGroup? hmiTagTableGroup = FindOrCreateTagTableGroup(software, groupPath);
		if (hmiTagTableGroup != null)
		{
			return hmiTagTableGroup.TagTables.Create(tableName);
		}
		return software.TagTables.Create(tableName);
	}

	/// <summary>
	/// All recursive calls share one path list. A name is added before descending and removed after
	/// a branch fails. On success the list is left holding the full chain, for example ["A", "B"]
	/// for a table in A/B.
	/// </summary>
	private static HmiTagTable? FindTagTable(HmiTagTableGroup group, string tableName, List<string> groupPath)
	{
		HmiTagTable hmiTagTable = group.TagTables.Find(tableName);
		if (hmiTagTable != null)
		{
			return hmiTagTable;
		}
		foreach (HmiTagTableGroup item in group.Groups)
		{
			groupPath.Add(item.Name);
			HmiTagTable? found = FindTagTable(item, tableName, groupPath);
			if (found != null)
			{
				return found;
			}
			// Removes this child's name again so the next sibling starts from the parent's path.
			groupPath.RemoveAt(groupPath.Count - 1);
		}
		return null;
	}

	/// <summary>
	/// Evaluated lazily. Top-level screens come first, then each group in pre-order. Screens in the
	/// same group share one path list.
	/// </summary>
	internal static IEnumerable<ScreenLocation> EnumerateScreenLocations(HmiSoftware software)
	{
		foreach (HmiScreen screen in software.Screens)
		{
			yield return new ScreenLocation(screen, new List<string>());
		}
		foreach (HmiScreenGroup group in software.ScreenGroups)
		{
			foreach (ScreenLocation item in EnumerateGroupScreenLocations(group, new List<string> { group.Name }))
			{
				yield return item;
			}
		}
	}

	internal static IEnumerable<List<string>> EnumerateGroupPaths(HmiSoftware software)
	{
		foreach (HmiScreenGroup group in software.ScreenGroups)
		{
			foreach (List<string> item in EnumerateSubGroupPaths(group, new List<string> { group.Name }))
			{
				yield return item;
			}
		}
	}

	/// <summary>
	/// The group's own path is yielded before its subgroups, so every group appears, including
	/// groups without screens or subgroups.
	/// </summary>
	private static IEnumerable<List<string>> EnumerateSubGroupPaths(HmiScreenGroup group, List<string> groupPath)
	{
		yield return groupPath;
		foreach (HmiScreenGroup subGroup in group.Groups)
		{
			foreach (List<string> item in EnumerateSubGroupPaths(subGroup, new List<string>(groupPath) { subGroup.Name }))
			{
				yield return item;
			}
		}
	}

	private static IEnumerable<ScreenLocation> EnumerateGroupScreenLocations(HmiScreenGroup group, List<string> groupPath)
	{
		foreach (HmiScreen screen in group.Screens)
		{
			yield return new ScreenLocation(screen, groupPath);
		}
		foreach (HmiScreenGroup subGroup in group.Groups)
		{
			foreach (ScreenLocation item in EnumerateGroupScreenLocations(subGroup, new List<string>(groupPath) { subGroup.Name }))
			{
				yield return item;
			}
		}
	}

	/// <summary>
	/// Pairs a screen with the group path it was found under. GetGroupPath returns the stored list
	/// itself rather than a copy.
	/// </summary>
	internal sealed class ScreenLocation
	{
		private readonly HmiScreen screen;

		private readonly List<string> groupPath;

		internal ScreenLocation(HmiScreen screen, List<string> groupPath)
		{
			this.screen = screen;
			this.groupPath = groupPath;
		}

		internal HmiScreen GetScreen()
		{
			return screen;
		}

		internal List<string> GetGroupPath()
		{
			return groupPath;
		}
	}
}
