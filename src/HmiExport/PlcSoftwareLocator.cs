using System.Collections.Generic;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Looks up a device (and its PLC software) by name, returning a failure
    /// object instead of throwing when something is missing.
    /// </summary>
    internal static class PlcSoftwareLocator
    {
        /// <summary>
        /// Finds the device named <paramref name="deviceName"/> and its PLC software.
        /// The third item is a failure object, or null on success.
        /// </summary>
        internal static (PlcSoftware Plc, Device Device, object Error) FindDeviceAndPlc(DeviceLocator locator, Project project, string deviceName)
        {
            // Checked first, so a missing project reports "No project selected" even when the
            // device name would also fail.
            if (project == null)
            {
                return (null, null, Fail("No project selected"));
            }

            var device = locator.FindDevice(deviceName);
            if (device == null)
            {
                return (null, null, Fail("Device not found"));
            }

            var plc = locator.GetPlcSoftware(device);
            if (plc == null)
            {
                // The device is still returned here, so callers can use it when only the PLC
                // software is missing.
                return (null, device, Fail("PLC software not found"));
            }

            return (plc, device, null);
        }

        /// <summary>
        /// Finds the device named <paramref name="deviceName"/>.
        /// The second item is a failure object, or null on success.
        /// </summary>
        internal static (Device Device, object Error) FindDevice(DeviceLocator locator, Project project, string deviceName)
        {
            if (project == null)
            {
                return (null, Fail("No project selected"));
            }

            var device = locator.FindDevice(deviceName);
            if (device == null)
            {
                return (null, Fail("Device not found"));
            }

            return (device, null);
        }

        /// <summary>
        /// Every failure has the same shape, with a new empty Messages list per call so no list is
        /// shared between results.
        /// </summary>
        private static object Fail(string message)
        {
            return new
            {
                Success = false,
                Error = message,
                Messages = new List<ExportMessage>()
            };
        }
    }
}
