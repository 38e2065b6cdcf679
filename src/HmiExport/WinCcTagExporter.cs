/*
 * Exports a PLC's tags to a SCADA export file through a provider type that is found only at
 * runtime by reflection, so this code builds and loads even where that provider is absent.
 * ExportAsync hands the work to RunExport on a worker thread. RunExport locates the PLC software
 * and its device, then resolves the provider type. It then asks a fixed, ordered list of owners
 * for the provider service and invokes its Export(FileInfo) method on the target path. It reports
 * results as anonymous objects carrying a success flag rather than throwing, and it also returns
 * the locator's own error object unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.SW;

namespace HmiExport
{
    /// <summary>
    /// Exports all PLC tags of a PLC of a TIA Portal project to a SIMATIC SCADA export file with
    ///   Siemens.Engineering.SCADAExporter.ScadaExportProvider
    /// which is only available when the TIA Portal add-on "SIMATIC SCADA export" is installed.
    /// </summary>
    public class WinCcTagExporter
    {
        /// <summary>
        /// The same name drives the type lookup and appears in the error text when that lookup
        /// fails.
        /// </summary>
        internal const string ProviderTypeName = "Siemens.Engineering.SCADAExporter.ScadaExportProvider";

        private readonly DeviceLocator devices;

        public WinCcTagExporter(DeviceLocator devices)
        {
            this.devices = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        /// <summary>
        /// Exports all PLC tags of the PLC as a SIMATIC SCADA export file on a worker thread.
        /// </summary>
        public Task<object> ExportAsync(Project project, string plcId, string exportFilePath)
        {
            // The caller gets whatever object RunExport returns, so export failures usually arrive
            // as a completed task holding an error object, not as a faulted task.
            return Task.Run(() => RunExport(project, plcId, exportFilePath));
        }

        /// <summary>Resolve the provider's Type from any loaded assembly.</summary>
        internal static Type FindProviderType()
        {
            // The assembly that defines Project is checked first, and throwOnError false yields
            // null instead of an exception when the type is absent there.
            Type projectAssemblyType = typeof(Project).Assembly.GetType(ProviderTypeName, throwOnError: false);
            if (projectAssemblyType != null)
            {
                return projectAssemblyType;
            }
            // Otherwise every loaded assembly is scanned in load order and the first match wins.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    Type candidate = asm.GetType(ProviderTypeName, throwOnError: false);
                    if (candidate != null)
                    {
                        return candidate;
                    }
                }
                catch { /* reflection-only / invalid assemblies */ }
            }
            return null;
        }

        /// <summary>
        /// Device items of the device, nested sub-items included, CPU items first, at most four.
        /// </summary>
        private static IEnumerable<DeviceItem> FindCpuItems(Device device)
        {
            List<DeviceItem> items = new List<DeviceItem>();
            try
            {
                // If enumeration throws partway through, the items collected so far are still
                // used.
                CollectDeviceItems(device.DeviceItems, items);
            }
            catch { }
            // OrderBy is stable, so CPUs move to the front while keeping depth-first order. For
            // example, [rack, PS, CPU, DI, DO] becomes [CPU, rack, PS, DI, DO], and Take(4) then
            // drops DO.
            return items.OrderBy(item => IsCpuItem(item) ? 0 : 1).Take(4);
        }

        private static bool IsCpuItem(DeviceItem item)
        {
            // Any exception while reading Classification counts as not being a CPU.
            try { return item.Classification == DeviceItemClassifications.CPU; }
            catch { return false; }
        }

        /// <summary>Calls the generic GetService of an engineering service provider with a runtime type.</summary>
        private static object GetServiceViaEngineeringServiceProvider(object owner, Type serviceType)
        {
            try
            {
                if (!(owner is IEngineeringServiceProvider provider))
                {
                    return null;
                }
                // This picks the parameterless generic GetService overload and closes it over a
                // type known only at runtime, acting like GetService<T>().
                var method = typeof(IEngineeringServiceProvider).GetMethods()
                    .FirstOrDefault(m => m.Name == "GetService" && m.IsGenericMethodDefinition &&
                                         m.GetParameters().Length == 0);
                // Any failure, including one from the invoked call, becomes null, so the caller
                // simply moves on to the next owner.
                return method?.MakeGenericMethod(serviceType).Invoke(provider, null);
            }
            catch { return null; }
        }

        private static void CollectDeviceItems(DeviceItemComposition items, List<DeviceItem> result)
        {
            // The walk is depth-first, adding each parent before its children.
            foreach (DeviceItem item in items)
            {
                result.Add(item);
                CollectDeviceItems(item.DeviceItems, result);
            }
        }

        private object RunExport(Project project, string plcId, string exportFilePath)
        {
            (PlcSoftware plc, Device device, object error) = PlcSoftwareLocator.FindDeviceAndPlc(devices, project, plcId);
            if (error != null)
            {
                return error;
            }

            Type providerType = FindProviderType();
            if (providerType == null)
            {
                return new
                {
                    success = false,
                    error = "Tag export to WinCC is not available: the TIA Portal add-on " +
                            "\"SIMATIC SCADA export\" (Export to SIMATIC SCADA, TiaPortalExport_x64) is " +
                            "not installed or this TIA Portal version has no " + ProviderTypeName +
                            " in Openness."
                };
            }

            // Owners are tried in this order: PlcSoftware, then up to four device items with CPUs
            // first, then Device, then Project. The first owner that yields the service is used.
            var owners = new List<(string, object)> { ("PlcSoftware", plc) };
            foreach (DeviceItem cpu in FindCpuItems(device))
            {
                owners.Add(("DeviceItem " + cpu.Name, cpu));
            }
            owners.Add(("Device", device));
            owners.Add(("Project", project));

            object service = null;
            string serviceOwner = "";
            List<string> triedOwners = new List<string>();
            foreach ((string ownerName, object owner) in owners)
            {
                // Null owners are skipped and left out of triedOwners, so the error text names
                // only owners that were actually asked.
                if (owner == null)
                {
                    continue;
                }
                triedOwners.Add(ownerName);
                service = GetServiceViaEngineeringServiceProvider(owner, providerType);
                if (service != null)
                {
                    serviceOwner = ownerName;
                    break;
                }
            }
            if (service == null)
            {
                return new
                {
                    success = false,
                    error = "The SCADA export provider is not offered for " + device.Name + " (tried: " +
                            string.Join(", ", triedOwners) + "). Only S7-1500 / S7-1200 / WinAC PLCs can be " +
                            "exported to WinCC."
                };
            }

            try
            {
                // A relative path is resolved against the process's current directory.
                string fullPath = Path.GetFullPath(exportFilePath);
                string folder = Path.GetDirectoryName(fullPath);
                // The folder is null for a root path, and no directory is created in that case.
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // Remove any previous export first.
                if (File.Exists(fullPath))
                {
                    // Deleting beforehand ensures that the Exists check after Export reflects this
                    // run and not a leftover file.
                    File.Delete(fullPath);
                }

                // The method is looked up by exact signature, a single FileInfo parameter, on the
                // resolved provider type.
                MethodInfo export = providerType.GetMethod("Export", new[] { typeof(FileInfo) });
                if (export == null)
                {
                    return new
                    {
                        success = false,
                        error = "Siemens.Engineering.SCADAExporter.ScadaExportProvider.Export(FileInfo) " +
                                "not found"
                    };
                }
                // Exceptions thrown inside Export surface here wrapped in
                // TargetInvocationException.
                export.Invoke(service, new object[] { new FileInfo(fullPath) });

                // A fresh FileInfo is created so that Exists and Length are read after the export
                // has run.
                FileInfo info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    return new
                    {
                        success = false,
                        error = "The SCADA export finished without writing " + fullPath
                    };
                }
                // serviceOwner tells the caller which owner supplied the provider.
                return new
                {
                    success = true,
                    exportFile = fullPath,
                    sizeBytes = info.Length,
                    plc = device.Name,
                    plcSoftware = plc.Name,
                    serviceOwner,
                    message = "Tags of " + plc.Name + " exported to WinCC (SIMATIC SCADA export file, " +
                              info.Length + " bytes)"
                };
            }
            catch (Exception exception)
            {
                // The wrapper is unwrapped so the provider's own message is reported. Directory,
                // delete and path errors from this block land here too, unwrapped.
                Exception inner = (exception as TargetInvocationException)?.InnerException ?? exception;
                return new
                {
                    success = false,
                    error = "Tag export to WinCC failed: " + inner.Message
                };
            }
        }
    }
}
