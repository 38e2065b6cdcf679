/*
 * Exports the project's PROFINET network (devices with their Ethernet interface, modules, start
 * addresses, IP settings, IO systems, MRP roles and port links) to a text file, and imports such a
 * file back into the project. Export walks the devices found by CollectDeviceEntries and turns
 * each into a NetworkFile.DeviceSpec inside a NetworkDocument, which NetworkFile serializes.
 * Import parses the file and reads the project's current state with the same export code. It then
 * lets NetworkFile.BuildPlan derive the steps, and either lists them (dry run) or hands them to
 * NetworkApplier, which executes them kind by kind inside an exclusive access and undoable
 * transaction when TIA Portal grants them. Both public methods run on the thread pool and report
 * everything, failures included, as an anonymous result object with Success and a Result list of
 * messages instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using TiaOpennessWrapper.Models;

namespace App.MultiLingual
{
    /// <summary>
    /// Has no instance fields: all state lives in the locals of one call and in the NetworkApplier
    /// built for one import, so one instance can serve repeated calls.
    /// </summary>
    public class NetworkTransferService
    {
        /// <summary>
        /// Exports the network of the opened project - every device with its
        /// PROFINET interface, its modules and its port links - to a file.
        /// The project is not modified.
        /// </summary>
        public async Task<object> ExportNetworkAsync(Project project, string filePath)
        {
            // The Openness calls are synchronous; Task.Run moves them off the caller's thread, and
            // every branch returns an anonymous object typed as object, so callers read the
            // result's properties by name.
            return await Task.Run<object>(() =>
            {
                var res = new List<ExportMessage>();
                // A null project yields a failure with an empty message list; no file or directory
                // is touched.
                if (project == null)
                    return new { Success = false, Message = "No project selected", Result = res };

                try
                {
                    // The whole export is built before the directory is created or the file
                    // written, so a failure while reading the project leaves the file system
                    // unchanged.
                    var data = BuildNetworkExport(project, res);
                    // GetFullPath comes first so that a bare file name gives the current directory
                    // instead of an empty directory name; CreateDirectory does nothing when the
                    // folder exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
                    // UTF8Encoding(false) writes no byte order mark, and one trailing newline is
                    // appended after the serialized document.
                    File.WriteAllText(filePath, NetworkFile.SerializeNetwork(data) + Environment.NewLine, new UTF8Encoding(false));
                    // Modules are summed per device with null counted as zero, e.g. three devices
                    // with 2, 0 and null modules give "3 device(s), 2 module(s), n link(s)".
                    var summary = string.Format("{0} device(s), {1} module(s), {2} link(s)",
                        data.Devices.Count, data.Devices.Sum(d => d.Modules?.Count ?? 0), data.Links.Count);
                    // Inserted at index 0 so the success line comes first, ahead of anything
                    // already in the list.
                    res.Insert(0, ExportMessage.Success(Path.GetFileName(filePath), "Network", filePath, "Network exported: " + summary));
                    return new { Success = true, FilePath = filePath, DeviceCount = data.Devices.Count, LinkCount = data.Links.Count, ModuleCount = data.Devices.Sum(d => d.Modules?.Count ?? 0), Result = res };
                }
                catch (Exception ex)
                {
                    // Any exception, from reading the project or from writing the file, becomes a
                    // failure result carrying the formatted exception text.
                    var msg = FunctionChartExport.ExceptionFormatter.Format(ex);
                    res.Add(ExportMessage.Error("Network", "Network", "Network export failed", msg, null));
                    return new { Success = false, Message = msg, Result = res };
                }
            });
        }

        // ------------------------------------------------------------------
        // Import
        // ------------------------------------------------------------------

        /// <summary>
        /// Imports a network file into the opened project. Devices are created,
        /// replaced and configured so that the project equals the file. Nothing of the
        /// technology - blocks, tags, motion control - is touched; only devices,
        /// modules, addresses, IP settings and links are changed.
        /// A dry run checks the whole file and the project without changing anything.
        /// </summary>
        public async Task<object> ImportNetworkAsync(Project project, string filePath, bool dryRun)
        {
            return await Task.Run<object>(() =>
            {
                var res = new List<ExportMessage>();
                var fileName = Path.GetFileName(filePath);
                if (project == null)
                    return new { Success = false, Message = "No project selected", Result = res };
                // Missing file is reported as a result, not an exception, before anything is
                // parsed.
                if (!File.Exists(filePath))
                    return new { Success = false, Message = "File not found: " + filePath, Result = res };

                // Parsing does not throw on bad content; problems are collected in Errors and
                // reflected by IsValid.
                NetworkFile.ParseResult parsed = NetworkFile.ParseNetwork(File.ReadAllText(filePath));
                // Parse warnings are reported even when the file turns out to be invalid.
                foreach (var warning in parsed.Warnings)
                    res.Add(ExportMessage.Warning(fileName, "Network", warning, null, filePath));

                if (!parsed.IsValid)
                {
                    foreach (var error in parsed.Errors)
                        res.Add(ExportMessage.Error(fileName, "Network", error, null, filePath));
                    // The summary message shows at most five errors and counts the rest, e.g. 8
                    // errors give the first five followed by " (+3 more)"; all eight are still in
                    // Result.
                    return new { Success = false, Message = fileName + ": " + string.Join(" ", parsed.Errors.Take(5)) + (parsed.Errors.Count > 5 ? string.Format(" (+{0} more)", parsed.Errors.Count - 5) : ""),
                        ErrorCount = parsed.Errors.Count, Result = res };
                }

                var file = parsed.Network;
                NetworkFile.NetworkDocument current;
                try
                {
                    // The project's current state is read with the same code the export uses, so
                    // the plan compares two documents of the same shape; no messages are collected
                    // from this read.
                    current = BuildNetworkExport(project, null);
                }
                catch (Exception ex)
                {
                    var msg = FunctionChartExport.ExceptionFormatter.Format(ex);
                    res.Add(ExportMessage.Error(fileName, "Network", "Cannot read the network of the project", msg, filePath));
                    return new { Success = false, Message = msg, Result = res };
                }

                // BuildPlan derives the steps from the file and the current state; its warnings
                // are only reported, while any of its errors stops the import below before the
                // project is changed.
                var plan = NetworkFile.BuildPlan(file, current);
                foreach (var warning in plan.Warnings)
                    res.Add(ExportMessage.Warning(fileName, "Network", warning, null, filePath));

                // Counted before the error check, so even a plan with errors reports how many
                // steps of each kind it would have had.
                var directionCounts = plan.CountByOperation();
                var deviceCount = file.Devices.Count;
                if (plan.Errors.Count > 0)
                {
                    foreach (var error in plan.Errors)
                        res.Add(ExportMessage.Error(fileName, "Network", error, null, filePath));
                    return new { Success = false, Message = fileName + ": " + string.Join(" ", plan.Errors.Take(5)) + (plan.Errors.Count > 5 ? string.Format(" (+{0} more)", plan.Errors.Count - 5) : ""),
                        ErrorCount = plan.Errors.Count, DirectionCounts = directionCounts, DeviceCount = deviceCount, Result = res };
                }

                var actions = plan.Steps;
                // Case-insensitive, matching how the applier looks devices up by name; this count
                // is reported as both the changed and the updated device count.
                var distinctDevices = actions.Select(a => a.DeviceName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                // With no steps the import succeeds as identical whether or not a dry run was
                // asked for, and every device of the file counts as unchanged.
                if (!plan.HasSteps)
                {
                    res.Add(ExportMessage.Info(fileName, "Network", string.Format("The project matches the file ({0} device(s), {1} link(s)) - nothing to change", deviceCount, file.Links.Count)));
                    return new
                    {
                        Success = true, Identical = true, DryRun = dryRun, DirectionCounts = directionCounts, DeviceCount = deviceCount,
                        ChangedCount = 0, UpdatedCount = 0, UnchangedCount = deviceCount, SkippedCount = 0, Result = res
                    };
                }

                // A dry run stops here without opening a transaction; messages and Steps hold at
                // most the first 400 steps, while ActionCount holds the full number.
                if (dryRun)
                {
                    foreach (var action in actions.Take(400))
                        res.Add(ExportMessage.Info(action.DeviceName, "Network", action.ToString()));
                    return new
                    {
                        Success = true, DryRun = true, DirectionCounts = directionCounts,
                        Steps = actions.Take(400).Select(a => a.ToString()).ToList(), ActionCount = actions.Count, DeviceCount = deviceCount,
                        ChangedCount = distinctDevices, Result = res
                    };
                }

                // The whole apply is wrapped in an undoable transaction so a
                // mid-file failure rolls back.
                var timer = Stopwatch.StartNew();
                // When the project's parent is not a TiaPortal, neither exclusive access nor a
                // transaction is opened and each step is written directly.
                var tiaPortal = project.Parent as TiaPortal;
                ExclusiveAccess access = null;
                Siemens.Engineering.Transaction transaction = null;
                if (tiaPortal != null)
                {
                    try
                    {
                        // The exclusive access carries the text shown to the user during the
                        // import; the transaction is created on that access, so it needs the
                        // access first.
                        access = tiaPortal.ExclusiveAccess("PelsaRo Import for TiaPortal: importing network " + fileName);
                        transaction = access.Transaction(project, "Import network " + fileName);
                    }
                    catch (Exception ex)
                    {
                        // Failing to get access or transaction only warns and the import goes on
                        // without rollback; if the access was obtained but the transaction failed,
                        // the access is still kept and used for progress text.
                        res.Add(ExportMessage.Warning(fileName, "Network", "No undoable transaction (" + ex.Message + ") - written step by step", null, null));
                    }
                }

                // The applier gets the access so it can update its progress text, and its
                // constructor reads all current devices of the project.
                var applier = new NetworkApplier(project, file, res, access);
                var commitTransaction = false;
                try
                {
                    // CommitOnDispose only marks the transaction; the commit happens when it is
                    // disposed in the finally block, and commitTransaction becomes true only after
                    // Apply returned normally.
                    applier.Apply(plan);
                    transaction?.CommitOnDispose();
                    commitTransaction = true;
                }
                catch (Exception ex)
                {
                    var message = FunctionChartExport.ExceptionFormatter.Format(ex);
                    // CurrentStep still holds the description of the step that threw; it is null
                    // when the failure came before the first step.
                    var title = applier.CurrentStep ?? "preparing";
                    // The wording depends on whether a transaction existed: with one, disposing it
                    // without CommitOnDispose undoes the earlier steps; without one they remain in
                    // the project.
                    var stepSummary = transaction != null
                        ? "Network import stopped at \"" + title + "\": " + FirstLine(message) + " - nothing was changed in TIA Portal (rolled back)."
                        : "Network import stopped at \"" + title + "\": " + FirstLine(message) + " - the steps before it stay in TIA Portal.";
                    res.Add(ExportMessage.Error(fileName, "Network", stepSummary, message, filePath));
                    // Both objects are disposed here, before the return, and then set to null so
                    // the finally block that still runs does not dispose them a second time.
                    try { transaction?.Dispose(); } catch { }
                    transaction = null;
                    try { access?.Dispose(); } catch { }
                    access = null;
                    return new
                    {
                        Success = false, Message = stepSummary, DirectionCounts = directionCounts,
                        DeviceCount = deviceCount, FailedSteps = 1, Result = res
                    };
                }
                finally
                {
                    // On the success path this dispose commits the marked transaction; the
                    // transaction is disposed before the exclusive access it was created on.
                    try { transaction?.Dispose(); } catch { }
                    try { access?.Dispose(); } catch { }
                }

                // One part per operation kind, sorted by kind name, e.g. counts Link 3 and
                // SetIpAddress 2 give "3 link(s), 2 IP address(es)".
                var kinds = string.Join(", ", directionCounts.OrderBy(g => g.Key)
                    .Select(g => string.Format("{0} {1}", g.Value, DescribeOperation(g.Key))));
                res.Insert(0, ExportMessage.Success(fileName, "Network", filePath,
                    string.Format("Network imported in {0:0} s: {1}", timer.Elapsed.TotalSeconds, kinds)));
                res.Add(ExportMessage.Info(fileName, "Network", "Time per step: " + string.Join(", ", applier.GetStepTimings())));
                // As in the dry run, at most the first 400 executed steps are listed.
                foreach (var action in actions.Take(400))
                    res.Add(ExportMessage.Info(action.DeviceName, "Network", action.ToString()));
                return new
                {
                    Success = commitTransaction, Kind = "Network", File = fileName, DirectionCounts = directionCounts,
                    DeviceCount = deviceCount, ChangedCount = distinctDevices, UpdatedCount = distinctDevices,
                    UnchangedCount = deviceCount - Math.Min(deviceCount, distinctDevices), SkippedCount = 0, Result = res
                };
            });
        }

        /// <summary>The first line of a message, trimmed.</summary>
        private static string FirstLine(string text)
        {
            // Null becomes an empty string; splitting on '\n' and trimming also drops the '\r' of
            // a "\r\n" line end.
            return (text ?? "").Split('\n')[0].Trim();
        }

        /// <summary>A readable description of an operation kind, for the import summary.</summary>
        private static string DescribeOperation(string operation)
        {
            // Any kind not listed here is shown by its raw name.
            switch (operation)
            {
                case "CreateDevice":
                    return "device(s) created";
                case "ReplaceDevice":
                    return "device(s) replaced";
                case "CreateIoSystem":
                    return "IO system(s) created";
                case "RemoveModule":
                    return "module(s) removed";
                case "PlugModule":
                    return "module(s) plugged";
                case "RenameModule":
                    return "module(s) renamed";
                case "SetModuleAddress":
                    return "module address(es)";
                case "SetDeviceAddress":
                    return "device address(es)";
                case "ConnectSubnet":
                    return "subnet connection(s)";
                case "ConnectIoSystem":
                    return "IO system connection(s)";
                case "SetIpAddress":
                    return "IP address(es)";
                case "SetSubnetMask":
                    return "subnet mask(s)";
                case "SetPnDeviceName":
                    return "PROFINET name(s)";
                case "SetPnDeviceNumber":
                    return "device number(s)";
                case "SetMrpRole":
                    return "MRP role(s)";
                case "Unlink":
                    return "link(s) removed";
                case "Link":
                    return "link(s)";
                default:
                    return operation;
            }
        }

        // ------------------------------------------------------------------
        // Export
        // ------------------------------------------------------------------

        /// <summary>
        /// Builds the network export of the whole project. A device without a head
        /// item or without an Ethernet interface is not exported.
        /// </summary>
        internal static NetworkFile.NetworkDocument BuildNetworkExport(Project project, List<ExportMessage> messages)
        {
            var data = new NetworkFile.NetworkDocument();
            // The device entries are read once and walked twice: first to index every port, then
            // to emit devices and links.
            var entries = CollectDeviceEntries(project, null);
            // Maps each port service to its device's head item name and its 1-based position in
            // entry.Ports, so a connected partner port can be named; ports of devices that were
            // not collected are absent from the map.
            var portsByPort = new Dictionary<NetworkPort, (string, int)>();
            foreach (var entry in entries)
            {
                for (int i = 0; i < entry.Ports.Count; i++)
                {
                    var port = entry.Ports[i].GetService<NetworkPort>();
                    if (port != null)
                        portsByPort[port] = (entry.HeadItem.Name, i + 1);
                }
            }

            // Each link is written once, from the side that is met first.
            string primarySubnet = null;
            // The first IO system met on any IO controller and the first subnet met on any
            // interface become the document-wide values.
            string firstIoSystem = null;
            // Links whose Key has already been added are skipped, so a link reached again from its
            // other end is written at most once when both ends produce the same Key.
            var emitted = new HashSet<string>(StringComparer.Ordinal);

            foreach (var entry in entries)
            {
                var exported = new NetworkFile.DeviceSpec { Name = entry.HeadItem.Name };
                exported.TypeIdentifier = GetTypeIdentifier(entry.HeadItem);
                exported.Groups.AddRange(EntryPathPrefix(entry.Device));
                exported.HasSoftware = HasSoftware(entry.Device);
                exported.PortCount = entry.Ports.Count;
                // The head's addresses include those of its direct children that have no network
                // interface.
                var (inputAddress, outputAddress) = GetStartAddresses(entry.HeadItem, true);
                exported.InputAddress = inputAddress;
                exported.OutputAddress = outputAddress;

                if (entry.NetworkInterface != null)
                {
                    var node = new NetworkFile.InterfaceSpec();
                    // Only the first node of the interface is exported; an interface with no node
                    // gets an empty InterfaceSpec.
                    Node firstNode = entry.NetworkInterface.Nodes.Count > 0 ? entry.NetworkInterface.Nodes[0] : null;
                    if (firstNode != null)
                    {
                        node.Subnet = firstNode.ConnectedSubnet?.Name;
                        // GetAttributeText gives null for unreadable or empty attributes, so such
                        // values are simply absent from the file.
                        node.IpAddress = GetAttributeText(firstNode, "Address");
                        node.SubnetMask = GetAttributeText(firstNode, "SubnetMask");
                        node.PnDeviceName = GetAttributeText(firstNode, "PnDeviceName");
                    }
                    // IsIoController is set as soon as the interface has a controller, even one
                    // without an IO system; the IO system name is set only when one exists.
                    if (entry.NetworkInterface.IoControllers.Count > 0)
                    {
                        exported.IsIoController = true;
                        var ioSystem = entry.NetworkInterface.IoControllers[0].IoSystem;
                        if (ioSystem != null)
                        {
                            exported.IoSystemName = ioSystem.Name;
                            exported.IoController = true;
                            node.IoSystem = ioSystem.Name;
                            firstIoSystem = firstIoSystem ?? ioSystem.Name;
                        }
                    }
                    // A device can be both controller and connected IO device; then node.IoSystem
                    // ends up holding the system it is connected to as a device.
                    if (entry.NetworkInterface.IoConnectors.Count > 0)
                    {
                        var connector = entry.NetworkInterface.IoConnectors[0];
                        var ioSystem = connector.ConnectedToIoSystem;
                        if (ioSystem != null)
                        {
                            node.IoSystem = ioSystem.Name;
                            try
                            {
                                // Any failure reading or converting the device number leaves it
                                // unset rather than stopping the export.
                                node.PnDeviceNumber = Convert.ToInt32(connector.GetAttribute("PnDeviceNumber"));
                            }
                            catch { }
                        }
                    }

                    var mrp = entry.InterfaceItem?.GetService<MrpInstancesOwner>();
                    if (mrp != null && mrp.MrpInstances.Count > 0)
                    {
                        var role = GetAttributeText(mrp.MrpInstances[0], "MediaRedundancyRole");
                        // "NotInRing" is treated like no role, so only ring members carry an
                        // MrpRole in the file.
                        if (role != null && role != "NotInRing")
                            node.MrpRole = role;
                    }

                    if (node.Subnet != null)
                        primarySubnet = primarySubnet ?? node.Subnet;
                    exported.Interface = node;
                }

                var modules = new List<NetworkFile.ModuleSpec>();
                // Modules are the top-level items other than the first item and the head item,
                // with system types left out, in slot order.
                foreach (DeviceItem module in GetOtherNamedItems(entry.Device, entry.HeadItem))
                {
                    var (moduleInput, moduleOutput) = GetStartAddresses(module, true);
                    var spec = new NetworkFile.ModuleSpec();
                    spec.Position = module.PositionNumber;
                    spec.Name = module.Name;
                    spec.TypeIdentifier = GetTypeIdentifier(module) ?? "";
                    spec.InputAddress = moduleInput;
                    spec.OutputAddress = moduleOutput;
                    modules.Add(spec);
                }
                exported.Modules = NetworkFile.DistinctModulesByPosition(modules);
                data.Devices.Add(exported);

                // Port numbers are the 1-based indexes into entry.Ports, which FillDeviceEntry
                // orders by slot; GetPort on import uses the same numbering, so both must keep
                // this ordering.
                for (int i = 0; i < entry.Ports.Count; i++)
                {
                    var networkPort = entry.Ports[i].GetService<NetworkPort>();
                    if (networkPort == null)
                        continue;
                    foreach (NetworkPort other in networkPort.ConnectedPorts)
                    {
                        // A partner port on a device that was not collected, for instance one
                        // without a head item or Ethernet interface, produces no link.
                        if (!portsByPort.TryGetValue(other, out var to))
                            continue;
                        var link = new NetworkFile.LinkSpec();
                        link.FirstDevice = entry.HeadItem.Name;
                        link.FirstPort = i + 1;
                        link.SecondDevice = to.Item1;
                        link.SecondPort = to.Item2;
                        if (!emitted.Add(link.Key))
                            continue;
                        data.Links.Add(link);
                    }
                }
            }

            data.Subnet = primarySubnet;
            data.IoSystem = firstIoSystem;
            return data;
        }

        /// <summary>
        /// Every device of the project that has a head item and an Ethernet interface,
        /// with its interface and ports.
        /// </summary>
        internal static List<DeviceEntry> CollectDeviceEntries(Project project, List<ExportMessage> messages)
        {
            var entries = new List<DeviceEntry>();
            // Devices without a head item are skipped, and so are those for which FillDeviceEntry
            // finds no Ethernet interface with a node; no interface name is given, so the first
            // such interface is taken.
            foreach (Siemens.Engineering.HW.Device device in FunctionChartExport.Queries.AllDevices(project))
            {
                var head = FindPrimaryDeviceItem(device);
                if (head == null)
                    continue;
                var entry = new DeviceEntry { Device = device, HeadItem = head };
                FillDeviceEntry(device, null, entry);
                if (entry.NetworkInterface != null)
                    entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// The head item of a device: an item classified as CPU or head module, else the
        /// first non-system item with a network interface below it, else the first
        /// non-system item.
        /// </summary>
        internal static DeviceItem FindPrimaryDeviceItem(Siemens.Engineering.HW.Device device)
        {
            DeviceItem byClassification = null;
            DeviceItem byPort = null;
            // Only the device's top-level items are examined.
            foreach (DeviceItem item in device.DeviceItems)
            {
                DeviceItemClassifications classification = 0;
                // A classification that cannot be read counts as none, so the item can still be
                // chosen by the fallbacks below.
                try { classification = item.Classification; } catch { }
                // The first CPU or head module wins at once, even when a fallback candidate was
                // already found earlier in the loop.
                if (classification == DeviceItemClassifications.CPU || classification == DeviceItemClassifications.HM)
                    return item;

                string type = GetTypeIdentifier(item);
                // Items whose type cannot be read, or whose type starts with "System:", are never
                // chosen.
                if (type == null || type.StartsWith("System:", StringComparison.Ordinal))
                    continue;
                byPort = byPort ?? item;
                // The first candidate with a network interface anywhere below it is preferred over
                // the first candidate; e.g. a system rack, then module A without an interface,
                // then module B with one, gives B.
                if (byClassification == null && EnumerateDeviceItems(item.DeviceItems).Any(m => m.GetService<NetworkInterface>() != null))
                    byClassification = item;
            }
            return byClassification ?? byPort;
        }

        /// <summary>
        /// The Ethernet interface of a device: the first item with a connected node,
        /// looked for below the head item first and then in all items of the device.
        /// A preferred interface by name may be given. The ports of the interface are
        /// collected in slot order.
        /// </summary>
        internal static void FillDeviceEntry(Siemens.Engineering.HW.Device device, string interfaceName, DeviceEntry into)
        {
            // Two scopes in turn: the head item's direct children, then every item of the device
            // depth-first; the lambdas keep the second walk from running when the first already
            // found an interface.
            foreach (Func<IEnumerable<DeviceItem>> scope in new Func<IEnumerable<DeviceItem>>[] { () => into.HeadItem.DeviceItems, () => EnumerateDeviceItems(device.DeviceItems) })
            {
                foreach (DeviceItem item in scope())
                {
                    var service = item.GetService<NetworkInterface>();
                    if (service == null)
                        continue;
                    try
                    {
                        // Non-Ethernet interfaces and interfaces without nodes are passed over,
                        // and so is any interface whose properties throw when read.
                        if (service.InterfaceType != NetType.Ethernet || service.Nodes.Count == 0)
                            continue;
                    }
                    catch { continue; }
                    // With a name given, only an item of that name (ignoring case) is accepted; if
                    // none matches, InterfaceItem stays null, the device keeps no interface and
                    // ports, and CollectDeviceEntries drops it.
                    if (interfaceName == null || string.Equals(item.Name, interfaceName, StringComparison.OrdinalIgnoreCase))
                    {
                        into.InterfaceItem = item;
                        into.NetworkInterface = service;
                        // Break leaves only the inner loop; the check after it stops the outer
                        // loop over the scopes.
                        break;
                    }
                }
                if (into.InterfaceItem != null)
                    break;
            }
            if (into.InterfaceItem == null)
                return;
            // Ports are searched in widening steps, each only if the previous found none: direct
            // children of the interface item, then children of the top-level items, then all
            // items; each result is sorted by slot.
            into.Ports = into.InterfaceItem.DeviceItems.Where(i => i.GetService<NetworkPort>() != null).OrderBy(i => i.PositionNumber).ToList();
            if (into.Ports.Count == 0)
                into.Ports = device.DeviceItems.SelectMany(i => i.DeviceItems).Where(i => i.GetService<NetworkPort>() != null && !NestedBelowOtherItem(i, into.InterfaceItem)).OrderBy(i => i.PositionNumber).ToList();
            if (into.Ports.Count == 0)
                into.Ports = EnumerateDeviceItems(device.DeviceItems).Where(i => i.GetService<NetworkPort>() != null && !NestedBelowOtherItem(i, into.InterfaceItem)).OrderBy(i => i.PositionNumber).ToList();
        }

        /// <summary>
        /// True when an item lies below an item with a network interface other than
        /// the given one.
        /// </summary>
        private static bool NestedBelowOtherItem(DeviceItem item, DeviceItem head)
        {
            // Walks up through the enclosing device items; the walk ends at the first parent that
            // is not a DeviceItem, such as the device itself.
            IEngineeringObject parent = item.Parent;
            while (parent is DeviceItem enclosing)
            {
                if (enclosing.GetService<NetworkInterface>() != null && !enclosing.Equals(head))
                    return true;
                parent = enclosing.Parent;
            }
            return false;
        }

        /// <summary>
        /// The items of a device except its first item and the head item, without
        /// system items, ordered by slot.
        /// </summary>
        internal static List<DeviceItem> GetOtherNamedItems(Siemens.Engineering.HW.Device device, DeviceItem head)
        {
            var all = new List<DeviceItem>();
            var first = true;
            // Only top-level items are considered; the first of them is always skipped, along with
            // the head item wherever it stands.
            foreach (DeviceItem item in device.DeviceItems)
            {
                var isFirst = first;
                first = false;
                if (isFirst || item.Equals(head))
                    continue;
                string type = GetTypeIdentifier(item);
                if (type == null || type.StartsWith("System:", StringComparison.Ordinal))
                    continue;
                all.Add(item);
            }
            // Sorted by slot; the import finds a module by its PositionNumber among these items,
            // so a module outside this list cannot be removed, renamed or addressed.
            return all.OrderBy(i => i.PositionNumber).ToList();
        }

        /// <summary>
        /// The first input and output start address of an item, optionally also looked
        /// for in its direct children that have no network interface.
        /// </summary>
        internal static (int?, int?) GetStartAddresses(DeviceItem item, bool includeChildren)
        {
            int? input = null;
            int? output = null;
            // Scope is the item itself plus, when asked, its direct children; children that have a
            // network interface are skipped because their addresses belong to that interface.
            IEnumerable<DeviceItem> items = includeChildren ? new[] { item }.Concat(item.DeviceItems) : new[] { item };
            foreach (DeviceItem candidate in items)
            {
                if (!ReferenceEquals(candidate, item) && candidate.GetService<NetworkInterface>() != null)
                    continue;
                try
                {
                    // For each I/O type the first address met is kept, e.g. the head having input
                    // 0 and a child having input 10 and output 20 gives (0, 20); an item whose
                    // addresses cannot be read is skipped.
                    foreach (Address address in candidate.Addresses)
                    {
                        if (address.IoType == AddressIoType.Input && !input.HasValue)
                            input = address.StartAddress;
                        if (address.IoType == AddressIoType.Output && !output.HasValue)
                            output = address.StartAddress;
                    }
                }
                catch { }
                // Stops early once both start addresses are known.
                if (input.HasValue && output.HasValue)
                    break;
            }
            return (input, output);
        }

        /// <summary>
        /// The first address of the given kind of an item, optionally also looked for
        /// in its direct children that have no network interface.
        /// </summary>
        internal static Address FindAddress(DeviceItem item, bool includeChildren, AddressIoType ioType)
        {
            // Same scope and skipping rule as GetStartAddresses, but returns the Address object of
            // the first match of one type, or null when there is none.
            IEnumerable<DeviceItem> items = includeChildren ? new[] { item }.Concat(item.DeviceItems) : new[] { item };
            foreach (DeviceItem candidate in items)
            {
                if (!ReferenceEquals(candidate, item) && candidate.GetService<NetworkInterface>() != null)
                    continue;
                try
                {
                    foreach (Address address in candidate.Addresses)
                    {
                        if (address.IoType == ioType)
                            return address;
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>The folder path of a device below the project root.</summary>
        private static List<string> EntryPathPrefix(Siemens.Engineering.HW.Device device)
        {
            var path = new List<string>();
            IEngineeringObject parent = device.Parent;
            // Collects user group names from the device upward, inserting each at the front, so
            // Project/A/B/device gives ["A", "B"]; at a system group it stops and returns the
            // groups below it.
            while (parent != null && !(parent is Project))
            {
                if (parent is DeviceUserGroup group)
                    path.Insert(0, group.Name);
                else if (parent is DeviceSystemGroup)
                    break;
                parent = parent.Parent;
            }
            return path;
        }

        /// <summary>True when any item of a device carries software.</summary>
        private static bool HasSoftware(Siemens.Engineering.HW.Device device)
        {
            // Every item at any depth is checked; an item that throws is skipped, and the first
            // container with software ends the search.
            foreach (DeviceItem item in EnumerateDeviceItems(device.DeviceItems))
            {
                try
                {
                    if (item.GetService<SoftwareContainer>()?.Software != null)
                        return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>The type identifier of a device item, or null when it cannot be read.</summary>
        internal static string GetTypeIdentifier(DeviceItem item)
        {
            // Any exception reading the type identifier yields null, which callers treat as
            // unusable.
            try { return item.TypeIdentifier; } catch { return null; }
        }

        /// <summary>A value attribute as text, or null when it is not readable.</summary>
        internal static string GetAttributeText(IEngineeringObject target, string name)
        {
            try
            {
                object value = target.GetAttribute(name);
                // Invariant culture keeps the text independent of the thread's culture; an empty
                // result is turned into null just like a missing value.
                var text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Every item of a composition, each followed by all items below it.
        /// </summary>
        internal static IEnumerable<DeviceItem> EnumerateDeviceItems(DeviceItemComposition composition)
        {
            // Depth-first, each item before its children, produced lazily: A with child A1, then
            // B, gives A, A1, B.
            foreach (DeviceItem item in composition)
            {
                yield return item;
                foreach (DeviceItem child in EnumerateDeviceItems(item.DeviceItems))
                    yield return child;
            }
        }

        /// <summary>
        /// One collected device: its head item's name is the key used on import, the interface item
        /// and service are null when no matching Ethernet interface exists, and Ports starts empty
        /// so its count is zero in that case.
        /// </summary>
        internal sealed class DeviceEntry
        {
            internal Siemens.Engineering.HW.Device Device;
            internal DeviceItem HeadItem;
            internal DeviceItem InterfaceItem;
            internal NetworkInterface NetworkInterface;
            internal List<DeviceItem> Ports = new List<DeviceItem>();
        }

        // ------------------------------------------------------------------
        // Network import
        // ------------------------------------------------------------------

        /// <summary>
        /// Applies a plan to the opened project, one kind of operation after another
        /// in a fixed order.
        /// </summary>
        private sealed class NetworkApplier
        {
            private readonly Project project;
            private readonly NetworkFile.NetworkDocument target;
            private readonly List<ExportMessage> messages;
            private readonly ExclusiveAccess access;
            /// <summary>
            /// Keyed by head item name, ignoring case; any step that recreates or restructures a
            /// device has to refresh its entry through RegisterDevice, since later steps read head
            /// item, interface and ports from here.
            /// </summary>
            private readonly Dictionary<string, DeviceEntry> deviceByName = new Dictionary<string, DeviceEntry>(StringComparer.OrdinalIgnoreCase);
            private readonly List<string> timings = new List<string>();
            private string currentStep;
            /// <summary>
            /// Caches nodes by value for one attribute at a time; asking for a different attribute
            /// discards the cache and builds it anew.
            /// </summary>
            private Dictionary<string, Node> nodesByValue;
            private string nodesAttribute;
            /// <summary>
            /// Per IO system name, the device numbers in use and the connector holding each; built
            /// lazily per system on the first number change there.
            /// </summary>
            private Dictionary<string, Dictionary<int, IoConnector>> idNumbers;

            // Whether an attribute can be written, per object type and attribute name.
            private static readonly Dictionary<string, bool> WritabilityByAttributeType = new Dictionary<string, bool>(StringComparer.Ordinal);

            /// <summary>
            /// Set before each step by Note and cleared only when Apply finishes, so after an
            /// exception it names the step that failed.
            /// </summary>
            internal string CurrentStep { get { return currentStep; } private set { currentStep = value; } }

            internal List<string> GetStepTimings()
            {
                return timings;
            }

            /// <summary>
            /// Reads every current device once; all later lookups go through this map instead of
            /// searching the project again.
            /// </summary>
            internal NetworkApplier(Project project, NetworkFile.NetworkDocument target, List<ExportMessage> messages, ExclusiveAccess access)
            {
                this.project = project;
                this.target = target;
                this.messages = messages;
                this.access = access;
                foreach (var entry in CollectDeviceEntries(project, null))
                    deviceByName[entry.HeadItem.Name] = entry;
            }

            /// <summary>
            /// An unknown device name throws, which aborts Apply and lets the caller roll back.
            /// </summary>
            private DeviceEntry Entry(string name)
            {
                if (deviceByName.TryGetValue(name, out var entry))
                    return entry;
                throw new InvalidOperationException("Device \"" + name + "\" not found in the project");
            }

            /// <summary>
            /// Reads a device (just created, or already known) again and stores its entry.
            /// </summary>
            private void RegisterDevice(string device, Siemens.Engineering.HW.Device created = null)
            {
                // The handle comes from the freshly created device or from the known entry; head
                // item, interface and ports are then read again and the entry is replaced.
                Siemens.Engineering.HW.Device handle = created ?? (deviceByName.TryGetValue(device, out var known) ? known.Device : null);
                if (handle == null)
                    throw new InvalidOperationException("Device \"" + device + "\" not found after it was created");

                DeviceItem head = FindPrimaryDeviceItem(handle) ?? throw new InvalidOperationException("Device \"" + device + "\" has no head module");

                var entry = new DeviceEntry { Device = handle, HeadItem = head };
                var spec = target.FindDevice(device);
                // The interface is chosen by the name the file gives for this device, if any; when
                // the file names an interface the device lacks, the stored entry has no interface
                // and no ports.
                FillDeviceEntry(handle, spec?.Interface?.Name, entry);
                deviceByName[device] = entry;
            }

            /// <summary>
            /// Progress text is updated only for plans of more than 20 steps and only on every
            /// tenth step, e.g. 45 steps update it at 10, 20, 30 and 40; failures to set it are
            /// ignored.
            /// </summary>
            private void Note(string title, int done, int total)
            {
                CurrentStep = title;
                if (access != null && total > 20 && done % 10 == 0)
                {
                    try
                    {
                        access.Text = string.Format("PelsaRo Import for TiaPortal: network import {0}/{1} - {2}", done, total, title);
                    }
                    catch { }
                }
            }

            internal void Apply(NetworkFile.PlanResult plan)
            {
                var steps = plan.Steps;
                var total = steps.Count;
                var done = 0;
                // Kinds run in this order so each finds what earlier kinds set up: devices before
                // their modules and addresses, IO systems created before devices connect to them,
                // and links removed before new ones are made. Steps of a kind not listed here are
                // not executed.
                var order = new[]
                {
                    NetworkFile.OperationKind.ReplaceDevice, NetworkFile.OperationKind.CreateDevice, NetworkFile.OperationKind.RemoveModule,
                    NetworkFile.OperationKind.PlugModule, NetworkFile.OperationKind.RenameModule, NetworkFile.OperationKind.SetModuleAddress,
                    NetworkFile.OperationKind.SetDeviceAddress, NetworkFile.OperationKind.ConnectSubnet, NetworkFile.OperationKind.CreateIoSystem,
                    NetworkFile.OperationKind.ConnectIoSystem, NetworkFile.OperationKind.SetIpAddress, NetworkFile.OperationKind.SetSubnetMask,
                    NetworkFile.OperationKind.SetPnDeviceName, NetworkFile.OperationKind.SetPnDeviceNumber, NetworkFile.OperationKind.SetMrpRole,
                    NetworkFile.OperationKind.Unlink, NetworkFile.OperationKind.Link
                };
                foreach (var kind in order)
                {
                    // Within a kind the plan's order is kept, except for the reorderings just
                    // below.
                    var batch = steps.Where(s => s.Operation == kind).ToList();
                    if (batch.Count == 0)
                        continue;
                    var watch = Stopwatch.StartNew();
                    // Removals run per device from the highest slot down, plugs from the lowest
                    // slot up, e.g. removing slots 2, 5 and 3 runs 5, 3, 2.
                    if (kind == NetworkFile.OperationKind.RemoveModule)
                        batch = batch.OrderBy(s => s.DeviceName).ThenByDescending(s => s.Position).ToList();
                    if (kind == NetworkFile.OperationKind.PlugModule)
                        batch = batch.OrderBy(s => s.DeviceName).ThenBy(s => s.Position).ToList();
                    if (kind == NetworkFile.OperationKind.SetModuleAddress || kind == NetworkFile.OperationKind.SetDeviceAddress)
                    {
                        // Address steps go through ApplyAddresses, which may defer and reorder
                        // them to avoid overlapping ranges.
                        ApplyAddresses(batch, step =>
                        {
                            // done counts across all kinds, so progress is measured over the whole
                            // plan, not per batch.
                            done++;
                            Note(step.ToString(), done, total);
                            SetAddress(step);
                        });
                    }
                    else
                    {
                        foreach (var step in batch)
                        {
                            done++;
                            Note(step.ToString(), done, total);
                            ApplyStep(step);
                        }
                    }
                    // One timing entry per executed kind, with the number of steps and the elapsed
                    // seconds to one decimal.
                    timings.Add(string.Format("{0} x{1}: {2:0.0} s", NetworkFile.OperationName(kind), batch.Count, watch.Elapsed.TotalSeconds));
                }
                CurrentStep = null;
            }

            /// <summary>
            /// Writes start addresses so that no address range overlaps another one of the
            /// same kind while it is written: a step whose range is taken is tried again in
            /// the next round, at most three times, then written anyway.
            /// </summary>
            private void ApplyAddresses(List<NetworkFile.PlanStep> steps, Action<NetworkFile.PlanStep> apply)
            {
                if (steps.Count == 0)
                    return;
                var pending = steps;
                int round = 0;
                while (pending.Count > 0)
                {
                    // The used ranges are read again from the project at the start of every round,
                    // over all known devices.
                    var used = CollectUsedAddresses();
                    var deferred = new List<NetworkFile.PlanStep>();
                    foreach (var step in pending)
                    {
                        // A step whose address cannot be found is passed straight to apply, which
                        // reports it as a warning.
                        var address = FindStepAddress(step);
                        if (address == null)
                        {
                            apply(step);
                            continue;
                        }
                        // Non-numeric values throw here and abort the import.
                        int start = int.Parse(step.Value, CultureInfo.InvariantCulture);
                        // End is inclusive: start 100 with a 16-bit length is 2 bytes, giving the
                        // range 100 to 101.
                        int end = start + ByteLength(address.Length) - 1;
                        // A step is deferred while another address of the same I/O type, other
                        // than its own, intersects the new range; from round 3 on nothing is
                        // deferred. E.g. A wants input 0 held by B, and B moves to 10: round 0
                        // defers A and writes B, round 1 then writes A.
                        if (used.Any(u => !u.Item4.Equals(address) && u.Item1 == address.IoType && u.Item2 <= end && start <= u.Item3) && round < 3)
                        {
                            deferred.Add(step);
                        }
                        else
                        {
                            apply(step);
                            // The address's old range is replaced by its new one, so steps later
                            // in the same round see the change.
                            used.RemoveAll(u => u.Item4.Equals(address));
                            used.Add((address.IoType, start, end, address));
                        }
                    }
                    if (deferred.Count == pending.Count && round >= 3)
                        break;
                    pending = deferred;
                    round++;
                }
            }

            /// <summary>
            /// Bits rounded up to whole bytes, at least one: 0 and 1 to 8 bits give 1, 9 bits give
            /// 2.
            /// </summary>
            private static int ByteLength(int bits)
            {
                return Math.Max(1, (bits + 7) / 8);
            }

            /// <summary>
            /// Only input and output addresses are collected, each as type, start, inclusive end
            /// and the Address itself; items whose addresses throw are skipped.
            /// </summary>
            private List<(AddressIoType, int, int, Address)> CollectUsedAddresses()
            {
                var used = new List<(AddressIoType, int, int, Address)>();
                foreach (var entry in deviceByName.Values)
                {
                    foreach (DeviceItem item in EnumerateDeviceItems(entry.Device.DeviceItems))
                    {
                        try
                        {
                            foreach (Address address in item.Addresses)
                            {
                                if (address.IoType == AddressIoType.Input || address.IoType == AddressIoType.Output)
                                    used.Add((address.IoType, address.StartAddress, address.StartAddress + ByteLength(address.Length) - 1, address));
                            }
                        }
                        catch { }
                    }
                }
                return used;
            }

            private Address FindStepAddress(NetworkFile.PlanStep step)
            {
                var entry = Entry(step.DeviceName);
                // NewValue "Input" selects input addresses; any other value selects output
                // addresses.
                var ioType = step.NewValue == "Input" ? AddressIoType.Input : AddressIoType.Output;
                if (step.Operation == NetworkFile.OperationKind.SetDeviceAddress)
                    return FindAddress(entry.HeadItem, true, ioType);
                // Mirrors the lookup in SetAddress, the module's own address first and then its
                // children's, so the range checked for overlap is the one that will be written; a
                // missing module gives null.
                DeviceItem module = GetOtherNamedItems(entry.Device, entry.HeadItem).FirstOrDefault(i => i.PositionNumber == step.Position);
                Address address;
                if (module != null)
                {
                    address = FindAddress(module, false, ioType);
                    if (address == null)
                        return FindAddress(module, true, ioType);
                }
                else
                {
                    address = null;
                }
                return address;
            }

            private void ApplyStep(NetworkFile.PlanStep step)
            {
                switch (step.Operation)
                {
                    // -------------------------------------------------- create
                    case NetworkFile.OperationKind.CreateDevice:
                    {
                        CreateDevice(step.DeviceName, step.Value);
                        return;
                    }

                    // -------------------------------------------------- replace
                    case NetworkFile.OperationKind.ReplaceDevice:
                    {
                        // The old device is deleted and its entry dropped before the new one is
                        // created under the same name with the new type.
                        Entry(step.DeviceName).Device.Delete();
                        deviceByName.Remove(step.DeviceName);
                        CreateDevice(step.DeviceName, step.Value);
                        return;
                    }

                    // -------------------------------------------------- modules
                    case NetworkFile.OperationKind.RemoveModule:
                    {
                        var entry = Entry(step.DeviceName);
                        // First throws when no module stands at that slot; for slots of 100 and
                        // above the device entry is then read again, since its head item,
                        // interface and ports are taken from the entry by later steps.
                        GetOtherNamedItems(entry.Device, entry.HeadItem).First(i => i.PositionNumber == step.Position).Delete();
                        if (step.Position >= 100)
                            RegisterDevice(step.DeviceName);
                        return;
                    }
                    case NetworkFile.OperationKind.PlugModule:
                    {
                        var entry = Entry(step.DeviceName);
                        // New modules are plugged into the first top-level item of the device.
                        DeviceItem rack = entry.Device.DeviceItems.First();
                        var spec = target.FindDevice(step.DeviceName);
                        var defaultName = string.Format("M{0}", step.Position);
                        // The name comes from the file's module at that slot, else "M" followed by
                        // the slot number.
                        var moduleName = spec?.Modules?.FirstOrDefault(m => m.Position == step.Position)?.Name ?? defaultName;
                        DeviceItem occupant = GetOtherNamedItems(entry.Device, entry.HeadItem).FirstOrDefault(i => i.PositionNumber == step.Position);
                        if (occupant != null)
                        {
                            var occupantType = GetTypeIdentifier(occupant);
                            // An occupant of an equivalent type is kept and at most renamed; a
                            // different occupant is deleted before plugging.
                            if (occupantType != null && NetworkFile.AreEquivalentNames(occupantType, step.Value))
                            {
                                // The module that belongs there is already in the slot - only its name may differ.
                                if (string.Equals(occupant.Name, moduleName, StringComparison.Ordinal) || moduleName == defaultName)
                                    return;
                                occupant.Name = moduleName;
                                return;
                            }
                            occupant.Delete();
                        }

                        // CanPlugNew is asked first so a slot that cannot take the type fails with
                        // a readable message naming device, type and slot.
                        if (!rack.CanPlugNew(step.Value, moduleName, step.Position.Value))
                        {
                            throw new InvalidOperationException(string.Format(
                                "{0}: {1} cannot be plugged at position {2}", step.DeviceName, step.Value, step.Position));
                        }
                        rack.PlugNew(step.Value, moduleName, step.Position.Value);
                        // As for removals, slots of 100 and above make the device entry be read
                        // again.
                        if (step.Position >= 100)
                            RegisterDevice(step.DeviceName);
                        return;
                    }

                    // -------------------------------------------------- rename
                    case NetworkFile.OperationKind.RenameModule:
                    {
                        var entry = Entry(step.DeviceName);
                        // First throws when no module stands at that slot.
                        DeviceItem module = GetOtherNamedItems(entry.Device, entry.HeadItem).First(i => i.PositionNumber == step.Position);
                        module.Name = step.Value;
                        return;
                    }

                    // -------------------------------------------------- subnet
                    case NetworkFile.OperationKind.ConnectSubnet:
                    {
                        var node = GetNode(step.DeviceName);
                        // A node already on the named subnet is left alone; one on another subnet
                        // is disconnected first.
                        if (node.ConnectedSubnet != null)
                        {
                            if (node.ConnectedSubnet.Name == step.Value)
                                return;
                            node.DisconnectFromSubnet();
                        }
                        // An existing subnet is matched by exact name; without one a subnet of
                        // that name is created and connected.
                        var subnet = project.Subnets.FirstOrDefault(s => s.Name == step.Value);
                        if (subnet == null)
                            node.CreateAndConnectToSubnet(step.Value);
                        else
                            node.ConnectToSubnet(subnet);
                        return;
                    }

                    // -------------------------------------------------- IO system
                    case NetworkFile.OperationKind.CreateIoSystem:
                    {
                        var entry = Entry(step.DeviceName);
                        if (entry.NetworkInterface == null || entry.NetworkInterface.IoControllers.Count == 0)
                            throw new InvalidOperationException(step.DeviceName + " has no IO controller");
                        var controller = entry.NetworkInterface.IoControllers[0];
                        // An existing IO system is kept as it is and not renamed to the file's
                        // name.
                        if (controller.IoSystem == null)
                            controller.CreateIoSystem(step.Value);
                        return;
                    }
                    case NetworkFile.OperationKind.ConnectIoSystem:
                    {
                        var entry = Entry(step.DeviceName);
                        if (entry.NetworkInterface == null || entry.NetworkInterface.IoConnectors.Count == 0)
                            throw new InvalidOperationException(step.DeviceName + " cannot be an IO device");
                        // The IO system is looked up among the controllers of known devices, which
                        // relies on CreateIoSystem steps having run earlier.
                        var ioSystem = FindIoSystem(step.Value) ?? throw new InvalidOperationException("IO system \"" + step.Value + "\" not found");
                        var connector = entry.NetworkInterface.IoConnectors[0];
                        if (connector.ConnectedToIoSystem != null)
                        {
                            if (connector.ConnectedToIoSystem.Name == ioSystem.Name)
                                return;
                            connector.DisconnectFromIoSystem();
                        }
                        connector.ConnectToIoSystem(ioSystem);
                        return;
                    }

                    // -------------------------------------------------- attributes
                    case NetworkFile.OperationKind.SetIpAddress:
                    {
                        // An IP address held by another node is first moved to a free address in
                        // that node's subnet.
                        SetUniqueAttribute(step, "Address", n => FreeIpAddress(n));
                        return;
                    }
                    case NetworkFile.OperationKind.SetSubnetMask:
                    {
                        var node = GetNode(step.DeviceName);
                        if (GetAttributeText(node, "SubnetMask") == step.Value)
                            return;
                        // An unwritable mask only warns and leaves the current value, unlike IP
                        // address and PROFINET name, where an unwritable attribute throws.
                        if (!IsWritable(node, "SubnetMask"))
                        {
                            messages.Add(ExportMessage.Warning(step.DeviceName, "Network",
                                "Subnet mask " + step.Value + " not set: TIA Portal does not allow it here (it stays " +
                                (GetAttributeText(node, "SubnetMask") ?? "unknown") + ")", null, null));
                            return;
                        }
                        node.SetAttribute("SubnetMask", step.Value);
                        return;
                    }
                    case NetworkFile.OperationKind.SetPnDeviceName:
                    {
                        var node = GetNode(step.DeviceName);
                        // Automatic name generation is switched off first, when on and writable,
                        // so the explicit name can be written.
                        if (object.Equals(node.GetAttribute("PnDeviceNameAutoGeneration"), true) && IsWritable(node, "PnDeviceNameAutoGeneration"))
                            node.SetAttribute("PnDeviceNameAutoGeneration", false);
                        // The placeholder for a node that holds the wanted name is "tmp-" followed
                        // by 12 characters of a new GUID, so it differs from every name in use.
                        SetUniqueAttribute(step, "PnDeviceName", n => "tmp-" + Guid.NewGuid().ToString("N").Substring(0, 12));
                        return;
                    }
                    case NetworkFile.OperationKind.SetPnDeviceNumber:
                    {
                        // The number is parsed with the invariant culture; non-numeric values
                        // throw.
                        SetIoDeviceNumber(step.DeviceName, int.Parse(step.Value, CultureInfo.InvariantCulture));
                        return;
                    }
                    case NetworkFile.OperationKind.SetMrpRole:
                    {
                        var entry = Entry(step.DeviceName);
                        // Enum.Parse is case-sensitive here and throws on an unknown role name.
                        var role = (MediaRedundancyRole)Enum.Parse(typeof(MediaRedundancyRole), step.Value);
                        var mrp = entry.InterfaceItem?.GetService<MrpInstancesOwner>();
                        if (mrp == null || mrp.MrpInstances.Count == 0)
                            throw new InvalidOperationException(step.DeviceName + " does not support media redundancy (MRP)");
                        mrp.MrpInstances[0].SetAttribute("MediaRedundancyRole", role);
                        return;
                    }

                    // -------------------------------------------------- links
                    case NetworkFile.OperationKind.Unlink:
                    {
                        var link = step.Link;
                        var first = GetPort(link.FirstDevice, link.FirstPort);
                        var second = GetPort(link.SecondDevice, link.SecondPort);
                        // Disconnects only when the two ports are actually connected; otherwise
                        // the step does nothing.
                        if (first.ConnectedPorts.Contains(second))
                            first.DisconnectFromPort(second);
                        return;
                    }
                    case NetworkFile.OperationKind.Link:
                    {
                        var link = step.Link;
                        var first = GetPort(link.FirstDevice, link.FirstPort);
                        var second = GetPort(link.SecondDevice, link.SecondPort);
                        if (first.ConnectedPorts.Contains(second))
                            return;
                        // A port connects with one partner only - free both ports first.
                        foreach (var other in first.ConnectedPorts.ToList())
                            first.DisconnectFromPort(other);
                        foreach (var other in second.ConnectedPorts.ToList())
                            second.DisconnectFromPort(other);
                        first.ConnectToPort(second);
                        return;
                    }
                    default:
                        throw new InvalidOperationException("unknown action " + step.Operation);
                }
            }

            /// <summary>
            /// Creates a device with the given head item, in the groups the file names for it.
            /// </summary>
            private void CreateDevice(string device, string typeIdentifier)
            {
                var spec = target.FindDevice(device);
                DeviceComposition composition = project.Devices;
                // Groups are found or created level by level, e.g. ["Line1", "Cell2"] gives
                // project group Line1 with subgroup Cell2, and the device goes into the innermost
                // one.
                if (spec != null && spec.Groups.Count > 0)
                {
                    DeviceUserGroup parent = null;
                    foreach (var name in spec.Groups)
                    {
                        DeviceUserGroupComposition container = parent == null ? project.DeviceGroups : parent.Groups;
                        parent = container.Find(name) ?? container.Create(name);
                    }
                    composition = parent.Devices;
                }

                // The file's device name serves both as the name of the new head item and as the
                // device name.
                Siemens.Engineering.HW.Device created = composition.CreateWithItem(typeIdentifier, device, device);
                RegisterDevice(device, created);
            }

            private void SetAddress(NetworkFile.PlanStep step)
            {
                var entry = Entry(step.DeviceName);
                var ioType = step.NewValue == "Input" ? AddressIoType.Input : AddressIoType.Output;
                Address address;
                if (step.Operation == NetworkFile.OperationKind.SetDeviceAddress)
                {
                    address = FindAddress(entry.HeadItem, true, ioType);
                }
                else
                {
                    DeviceItem module = GetOtherNamedItems(entry.Device, entry.HeadItem).First(i => i.PositionNumber == step.Position);
                    // The module's own address is tried first, then those of its children without
                    // a network interface.
                    address = FindAddress(module, false, ioType) ?? FindAddress(module, true, ioType);
                }
                // A missing address only warns, so the remaining address steps still run.
                if (address == null)
                {
                    messages.Add(ExportMessage.Warning(step.DeviceName, "Network",
                        string.Format("{0}: the module has no {1} address - ignored", step, step.NewValue?.ToLowerInvariant()), null, null));
                    return;
                }
                address.StartAddress = int.Parse(step.Value, CultureInfo.InvariantCulture);
            }

            private static bool IsWritable(IEngineeringObject target, string attribute)
            {
                // Cached per runtime type and attribute name in a static map, so later imports
                // reuse earlier answers; a failure reading the attribute infos is cached as not
                // writable.
                var key = target.GetType().FullName + "|" + attribute;
                if (WritabilityByAttributeType.TryGetValue(key, out var writable))
                    return writable;
                writable = false;
                try
                {
                    var info = target.GetAttributeInfos().FirstOrDefault(i => i.Name == attribute);
                    writable = info != null && info.AccessMode == EngineeringAttributeAccessMode.ReadWrite;
                }
                catch { }
                WritabilityByAttributeType[key] = writable;
                return writable;
            }

            /// <summary>
            /// The nodes of all known devices by the value of an attribute; built once per
            /// attribute and kept up to date while values are written.
            /// </summary>
            private Dictionary<string, Node> NodesByValue(string attribute)
            {
                if (nodesByValue != null && nodesAttribute == attribute)
                    return nodesByValue;
                nodesByValue = new Dictionary<string, Node>(StringComparer.Ordinal);
                nodesAttribute = attribute;
                foreach (var entry in deviceByName.Values)
                {
                    // Only the first node of each known device is indexed; when two nodes share a
                    // value, the first one met keeps it.
                    if (entry.NetworkInterface == null || entry.NetworkInterface.Nodes.Count == 0)
                        continue;
                    var node = entry.NetworkInterface.Nodes[0];
                    var value = GetAttributeText(node, attribute);
                    if (value != null && !nodesByValue.ContainsKey(value))
                        nodesByValue[value] = node;
                }
                return nodesByValue;
            }

            /// <summary>
            /// Writes an attribute that must be unique among the nodes. A node that holds
            /// the value already gets a placeholder value first.
            /// </summary>
            private void SetUniqueAttribute(NetworkFile.PlanStep step, string attribute, Func<Node, string> placeholder)
            {
                var node = GetNode(step.DeviceName);
                var nodes = NodesByValue(attribute);
                // Nothing is written when the node already holds the wanted value.
                var previous = GetAttributeText(node, attribute);
                if (previous == step.Value)
                    return;
                if (!IsWritable(node, attribute))
                    throw new InvalidOperationException(step.DeviceName + ": TIA Portal does not allow " + attribute + " to be written");

                if (nodes.TryGetValue(step.Value, out var holder) && !holder.Equals(node))
                {
                    if (attribute == "PnDeviceName" && object.Equals(holder.GetAttribute("PnDeviceNameAutoGeneration"), true) && IsWritable(holder, "PnDeviceNameAutoGeneration"))
                        holder.SetAttribute("PnDeviceNameAutoGeneration", false);
                    var moved = placeholder(holder);
                    holder.SetAttribute(attribute, moved);
                    nodes[moved] = holder;
                }
                node.SetAttribute(attribute, step.Value);
                // The map is kept current: the node's old value is removed only when it still
                // points to this node, and the new value now points to it.
                if (previous != null && nodes.TryGetValue(previous, out var owner) && owner.Equals(node))
                    nodes.Remove(previous);
                nodes[step.Value] = node;
            }

            /// <summary>
            /// An IP address in the subnet of a node that neither the file nor the project uses.
            /// </summary>
            private string FreeIpAddress(Node node)
            {
                // Taken addresses are those in the file plus those currently on the project's
                // nodes, so the placeholder collides with neither the old nor the new state.
                var taken = new HashSet<string>(target.Devices.Select(d => d.Interface?.IpAddress).Where(a => a != null), StringComparer.Ordinal);
                foreach (var address in NodesByValue("Address").Keys)
                    taken.Add(address);
                // The first three octets of the holder's address form the prefix; an unreadable or
                // malformed address falls back to the 192.168.0 prefix.
                var parts = (GetAttributeText(node, "Address") ?? "192.168.0.1").Split('.');
                var prefix = parts.Length == 4 ? parts[0] + "." + parts[1] + "." + parts[2] + "." : "192.168.0.";
                // Searches hosts from 254 down to 2, so the highest free address is used; if every
                // one is taken the step throws.
                for (int host = 254; host >= 2; host--)
                {
                    if (!taken.Contains(prefix + host.ToString()))
                        return prefix + host.ToString();
                }
                throw new InvalidOperationException("No free IP address left to move a device out of the way");
            }

            private void SetIoDeviceNumber(string device, int number)
            {
                var entry = Entry(device);
                if (entry.NetworkInterface == null || entry.NetworkInterface.IoConnectors.Count == 0)
                    throw new InvalidOperationException(device + " is not an IO device");
                var ownConnector = entry.NetworkInterface.IoConnectors[0];
                var ioSystem = ownConnector.ConnectedToIoSystem
                    ?? throw new InvalidOperationException(device + " is not connected to an IO system");
                // An unchanged number ends the step without touching any other device.
                int current = Convert.ToInt32(ownConnector.GetAttribute("PnDeviceNumber"));
                if (current == number)
                    return;

                // The number is unique in the IO system: move another IO device that
                // holds it to a free number, then give it to this one.
                idNumbers = idNumbers ?? new Dictionary<string, Dictionary<int, IoConnector>>(StringComparer.Ordinal);
                Dictionary<int, IoConnector> numbers;
                // The numbers of one IO system are collected from the first connector of every
                // known device connected to it; numbers that cannot be read are skipped.
                if (!idNumbers.TryGetValue(ioSystem.Name, out numbers))
                {
                    numbers = new Dictionary<int, IoConnector>();
                    foreach (var other in deviceByName.Values)
                    {
                        if (other.NetworkInterface == null || other.NetworkInterface.IoConnectors.Count == 0)
                            continue;
                        var connector = other.NetworkInterface.IoConnectors[0];
                        if (connector.ConnectedToIoSystem == null || connector.ConnectedToIoSystem.Name != ioSystem.Name)
                            continue;
                        try { numbers[Convert.ToInt32(connector.GetAttribute("PnDeviceNumber"))] = connector; } catch { }
                    }
                    idNumbers[ioSystem.Name] = numbers;
                }

                IoConnector otherConnector;
                if (numbers.TryGetValue(number, out otherConnector) && !otherConnector.Equals(ownConnector))
                {
                    // The highest unused number from 1 to 1023 is used, e.g. {1, 2, 1023} in use
                    // gives 1022; First throws when all 1023 are taken.
                    var free = Enumerable.Range(1, 1023).Reverse().First(n => !numbers.ContainsKey(n));
                    otherConnector.SetAttribute("PnDeviceNumber", free);
                    numbers[free] = otherConnector;
                }
                ownConnector.SetAttribute("PnDeviceNumber", number);
                // The old number is freed only if it still points to this connector, then the new
                // one is recorded for it.
                if (numbers.TryGetValue(current, out var holder) && holder.Equals(ownConnector))
                    numbers.Remove(current);
                numbers[number] = ownConnector;
            }

            private IoSystem FindIoSystem(string name)
            {
                // Only IO systems owned by controllers of known devices are found, by exact name;
                // otherwise null.
                foreach (var entry in deviceByName.Values)
                {
                    if (entry.NetworkInterface == null)
                        continue;
                    foreach (IoController controller in entry.NetworkInterface.IoControllers)
                    {
                        if (controller.IoSystem != null && controller.IoSystem.Name == name)
                            return controller.IoSystem;
                    }
                }
                return null;
            }

            private Node GetNode(string device)
            {
                var entry = Entry(device);
                // Only the first node of the interface is used, matching what the export writes.
                if (entry.NetworkInterface == null || entry.NetworkInterface.Nodes.Count == 0)
                    throw new InvalidOperationException(device + " has no PROFINET interface");
                return entry.NetworkInterface.Nodes[0];
            }

            /// <summary>
            /// A network port of a device, numbered from 1.
            /// </summary>
            private NetworkPort GetPort(string device, int position)
            {
                var entry = Entry(device);
                // Ports are numbered from 1 in the slot order of entry.Ports, the same numbering
                // the export writes; an out-of-range number throws with the device's actual port
                // count.
                if (position < 1 || position > entry.Ports.Count)
                    throw new InvalidOperationException(string.Format("{0} has {1} port(s), there is no port {2}", device, entry.Ports.Count, position));
                return entry.Ports[position - 1].GetService<NetworkPort>();
            }
        }
    }
}
