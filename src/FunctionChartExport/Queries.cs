using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering;
using Siemens.Engineering.HW;

namespace FunctionChartExport
{
    internal static class Queries
    {
        /// <summary>
        /// Every device of the project: top level first, then those in user groups and their
        /// subgroups, then the ungrouped ones.
        /// </summary>
        internal static IEnumerable<Device> AllDevices(Project project)
        {
            return project.Devices
                .Concat(project.DeviceGroups.SelectMany(GroupDevices))
                .Concat(project.UngroupedDevicesGroup?.Devices ?? Enumerable.Empty<Device>());
        }

        private static IEnumerable<Device> GroupDevices(DeviceUserGroup group)
        {
            return group.Devices.Concat(group.Groups.SelectMany(GroupDevices));
        }
    }
}
