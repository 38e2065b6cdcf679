/*
 * Reads a project network description from JSON into a NetworkDocument, checks it, writes it back
 * as JSON, and plans the steps that turn a project's current network into the described one.
 * ParseNetwork loads the text, reads each device through ParseDevice and the Trimmed, Int and
 * Boolean helpers, then runs Validate. None of these throws on bad content; each adds messages to
 * one shared ParseResult, and the document is handed out only when no error was recorded.
 * BuildPlan compares that document with a second NetworkDocument describing the project and
 * appends PlanSteps in order: controllers' IO systems first, then device creation or replacement,
 * modules, addresses and interface settings per device, then unlinks before links. The
 * order-independent keys from MakePortKey and MakeLinkKey identify ports and links in both
 * validation and planning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace App.MultiLingual
{
    /// <summary>
    /// The network file *.network.json: devices, interfaces, modules and port links of a project's network,
    /// read, checked, written and compared with the project's current network.
    /// </summary>
    internal static class NetworkFile
    {
        /// <summary>
        /// Compared ordinally with the "format" value, so case must match exactly; SerializeNetwork
        /// writes it so its output parses again.
        /// </summary>
        internal const string FormatName = "pelsaro.tia-network";
        /// <summary>
        /// Only an integer "formatVersion" larger than this value is refused; a missing, smaller or
        /// non-integer version is accepted without a message.
        /// </summary>
        internal const int FormatVersion = 1;
        /// <summary>
        /// IsNetworkFile matches this suffix ignoring case.
        /// </summary>
        internal const string FileExtension = ".network.json";

        /// <summary>The subnet name used when the file names none.</summary>
        internal const string DefaultSubnet = "PN/IE_1";

        /// <summary>The IO system name used when the file names none.</summary>
        internal const string DefaultIoSystem = "PROFINET IO-System";

        /// <summary>The highest module slot that is removed when other modules are to be removed.</summary>
        internal const int MaxModuleSlot = 99;

        /// <summary>The MRP roles a file may name.</summary>
        internal static readonly string[] ManagerRoles = { "NotInRing", "Manager", "Client", "ManagerAuto" };

        /// <summary>TIA Portal's "typeIdentifier" format: OrderNumber:... | GSD:... | System:... | TypeIdentifier:...</summary>
        private static readonly Regex TypeIdentifierRegex = new Regex(
            @"^(OrderNumber|GSD|System|TypeIdentifier):\S", RegexOptions.CultureInvariant);

        /// <summary>The operations of a plan.</summary>
        internal enum OperationKind
        {
            /// <summary>
            /// The member names are the same strings OperationName returns, which CountByOperation
            /// uses as dictionary keys and PlanStep.ToString shows for kinds without their own
            /// text.
            /// </summary>
            CreateDevice,
            ReplaceDevice,
            CreateIoSystem,
            RemoveModule,
            PlugModule,
            RenameModule,
            SetModuleAddress,
            SetDeviceAddress,
            ConnectSubnet,
            ConnectIoSystem,
            SetIpAddress,
            SetSubnetMask,
            SetPnDeviceName,
            SetPnDeviceNumber,
            SetMrpRole,
            Unlink,
            Link
        }

        /// <summary>True when the path has the network file extension.</summary>
        internal static bool IsNetworkFile(string path)
        {
            // A null path gives false instead of throwing; "Plant.NETWORK.JSON" counts as a
            // network file.
            return path != null && path.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The key of a link, the same whichever end comes first.</summary>
        internal static string MakeLinkKey(string device, int port, string partner, int partnerPort)
        {
            // Both ends become lowercased port keys, and the ordinally smaller one goes first.
            // Example: ("PLC", 1, "ET200", 2) gives "plc#1" and "et200#2"; "plc#1" sorts after
            // "et200#2", so the key is "et200#2|plc#1", the same as for ("ET200", 2, "PLC", 1).
            string first = MakePortKey(device, port);
            string second = MakePortKey(partner, partnerPort);
            if (string.CompareOrdinal(first, second) > 0)
            {
                return second + "|" + first;
            }

            return first + "|" + second;
        }

        /// <summary>The key of one port of a device.</summary>
        internal static string MakePortKey(string device, int port)
        {
            // Lowercasing with the invariant culture makes device names that differ only in case
            // share one key, matching the case-insensitive device lookups elsewhere; ("IM1", 3)
            // gives "im1#3".
            return device.ToLowerInvariant() + "#" + port.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses and checks one network JSON text. <see cref="ParseResult.Network"/> is only set when there are no errors -
        /// warnings (e.g. two MRP managers) do not block it.
        /// </summary>
        internal static ParseResult ParseNetwork(string text)
        {
            ParseResult result = new ParseResult();
            JObject root;
            try
            {
                // DateParseHandling.None keeps date-like text as a string token, so Trimmed
                // accepts it instead of reporting "must be a string". JObject.Load needs an object
                // at the root; an array root, empty text or broken syntax throws and is caught
                // below.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JObject.Load(reader);
                }
            }
            catch (Exception ex)
            {
                // Any load failure becomes a single error and reading stops, so Network stays
                // null.
                result.Errors.Add("The file is not valid JSON: " + ex.Message);
                return result;
            }

            string format = (string) root["format"];
            if (!string.Equals(format, FormatName, StringComparison.Ordinal))
            {
                // A missing "format" is shown as "nothing"; any other value is quoted back to the
                // user.
                result.Errors.Add("\"format\" must be \"" + FormatName + "\" (found " + (format == null ? "nothing" : "\"" + format + "\"") + ").");
                return result;
            }

            JToken fileVersion = root["formatVersion"];
            // Example: 2 stops reading here, while 1, 0 or the string "2" carry on.
            if (fileVersion != null && fileVersion.Type == JTokenType.Integer && (int) fileVersion > FormatVersion)
            {
                result.Errors.Add(string.Format("\"formatVersion\" {0} is newer than this add-on supports ({1}) - update the add-on.", (int) fileVersion, FormatVersion));
                return result;
            }

            NetworkDocument blueprint = new NetworkDocument();
            // Wrong-typed values add an error but reading continues, so one pass reports as many
            // problems as possible; empty or whitespace-only strings come back null, so the
            // defaults apply later.
            blueprint.Subnet = Trimmed(root, "subnet", result);
            blueprint.IoSystem = Trimmed(root, "ioSystem", result);
            // A missing or invalid flag counts as false.
            blueprint.RemoveOtherModules = Boolean(root, "removeOtherModules", result) ?? false;
            blueprint.RemoveOtherLinks = Boolean(root, "removeOtherLinks", result) ?? false;

            JArray devices = root["devices"] as JArray;
            // With no devices, reading stops at once: links are not read and Validate does not
            // run.
            if (devices == null || devices.Count == 0)
            {
                result.Errors.Add("\"devices\" must be a non-empty array.");
                return result;
            }

            for (int di = 0; di < devices.Count; di++)
            {
                // A non-object entry is reported by its index and skipped; the remaining devices
                // are still read.
                JObject device = devices[di] as JObject;
                if (device == null)
                {
                    result.Errors.Add(string.Format("devices[{0}] is not an object.", di));
                    continue;
                }

                // ParseDevice returns null only when the name is missing; a device with other
                // field errors is still added, so Validate can report more problems, but the
                // recorded errors keep Network unset.
                DeviceSpec parsed = ParseDevice(device, string.Format("devices[{0}]", di), result);
                if (parsed != null)
                {
                    blueprint.Devices.Add(parsed);
                }
            }

            JArray links = root["links"] as JArray;
            if (links != null)
            {
                for (int li = 0; li < links.Count; li++)
                {
                    JObject link = links[li] as JObject;
                    if (link == null)
                    {
                        result.Errors.Add(string.Format("links[{0}] is not an object.", li));
                        continue;
                    }

                    // Messages for a link name its index, because a link has no name of its own.
                    string where = string.Format("links[{0}]", li);
                    LinkSpec pair = new LinkSpec();
                    // Missing ends become "" and missing ports 0, so the checks below report them
                    // instead of failing on null.
                    pair.FirstDevice = Trimmed(link, "device", result, where) ?? "";
                    pair.FirstPort = Int(link, "port", result, where) ?? 0;
                    pair.SecondDevice = Trimmed(link, "partner", result, where) ?? "";
                    pair.SecondPort = Int(link, "partnerPort", result, where) ?? 0;
                    // Only the first failing rule is reported per link, and only links passing all
                    // three are kept.
                    if (pair.FirstDevice.Length == 0 || pair.SecondDevice.Length == 0)
                    {
                        result.Errors.Add(where + ": \"device\" and \"partner\" are required.");
                    }
                    else if (pair.FirstPort < 1 || pair.SecondPort < 1)
                    {
                        result.Errors.Add(string.Format("{0}: ports are counted from 1 (\"port\" {1}, \"partnerPort\" {2}).", where, pair.FirstPort, pair.SecondPort));
                    }
                    else if (string.Equals(pair.FirstDevice, pair.SecondDevice, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Errors.Add(string.Format("{0}: a device cannot be linked to itself ({1}).", where, pair));
                    }
                    else
                    {
                        blueprint.Links.Add(pair);
                    }
                }
            }
            else if (root["links"] != null && root["links"].Type != JTokenType.Null)
            {
                result.Errors.Add("\"links\" must be an array.");
            }

            // Validate adds to the same lists even when reading already failed, and it also
            // rewrites each valid MRP role to its canonical spelling in the devices.
            Validate(blueprint, result);
            if (result.Errors.Count == 0)
            {
                result.Network = blueprint;
            }

            return result;
        }

        /// <summary>One device row, or null with errors added.</summary>
        private static DeviceSpec ParseDevice(JObject device, string path, ParseResult result)
        {
            // The name is read before any other field, so errors about it are placed by index
            // ("devices[3]"); afterwards messages carry the device name.
            string name = Trimmed(device, "name", result, path);
            if (string.IsNullOrWhiteSpace(name))
            {
                result.Errors.Add(path + ": \"name\" is required.");
                return null;
            }

            path = "device \"" + name + "\"";
            DeviceSpec parsed = new DeviceSpec();
            parsed.Name = name.Trim();
            parsed.TypeIdentifier = Trimmed(device, "typeIdentifier", result, path);
            parsed.Comment = Trimmed(device, "comment", result, path);
            // Unlike the file-wide flag, the per-device removeOtherModules stays null when absent,
            // so BuildPlan can tell "not set" from false and fall back to the file-wide value.
            parsed.IoController = Boolean(device, "ioController", result, path) ?? false;
            parsed.InputAddress = Int(device, "inputAddress", result, path);
            parsed.OutputAddress = Int(device, "outputAddress", result, path);
            parsed.RemoveOtherModules = Boolean(device, "removeOtherModules", result, path);

            JToken group = device["group"];
            JArray groupArray = group as JArray;
            if (groupArray != null)
            {
                // Each array element is trimmed and empty entries are dropped; a null element
                // counts as empty.
                parsed.Groups.AddRange(groupArray.Select(t => ((string) t ?? "").Trim()).Where(f => f.Length > 0));
            }
            else if (group != null && group.Type == JTokenType.String)
            {
                parsed.Groups.AddRange(((string) group).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()));
            }
            else if (group != null && group.Type != JTokenType.Null)
            {
                result.Errors.Add(path + ": \"group\" must be an array of folder names or a path string.");
            }

            // A missing interface leaves Interface null, which BuildPlan treats as an interface
            // with nothing set.
            JObject iface = device["interface"] as JObject;
            if (iface != null)
            {
                string where = path + " interface";
                parsed.Interface = new InterfaceSpec
                {
                    Name = Trimmed(iface, "name", result, where),
                    Subnet = Trimmed(iface, "subnet", result, where),
                    IpAddress = Trimmed(iface, "ipAddress", result, where),
                    SubnetMask = Trimmed(iface, "subnetMask", result, where),
                    PnDeviceName = Trimmed(iface, "pnDeviceName", result, where),
                    PnDeviceNumber = Int(iface, "pnDeviceNumber", result, where),
                    IoSystem = Trimmed(iface, "ioSystem", result, where),
                    MrpRole = Trimmed(iface, "mrpRole", result, where)
                };
            }
            else if (device["interface"] != null && device["interface"].Type != JTokenType.Null)
            {
                result.Errors.Add(path + ": \"interface\" must be an object.");
            }

            // Modules stays null when "modules" is absent, meaning the device's modules are not
            // checked, while an empty array gives an empty list, under which BuildPlan can remove
            // every current module.
            JArray modules = device["modules"] as JArray;
            if (modules != null)
            {
                parsed.Modules = new List<ModuleSpec>();
                for (int i = 0; i < modules.Count; i++)
                {
                    JObject module = modules[i] as JObject;
                    if (module == null)
                    {
                        result.Errors.Add(string.Format("{0}: modules[{1}] is not an object.", path, i));
                        continue;
                    }

                    string where = string.Format("{0} modules[{1}]", path, i);
                    ModuleSpec parsedModule = new ModuleSpec
                    {
                        Position = Int(module, "position", result, where) ?? -1,
                        Name = Trimmed(module, "name", result, where),
                        TypeIdentifier = Trimmed(module, "typeIdentifier", result, where) ?? "",
                        InputAddress = Int(module, "inputAddress", result, where),
                        OutputAddress = Int(module, "outputAddress", result, where),
                        Comment = Trimmed(module, "comment", result, where)
                    };
                    // Position 0 is allowed; any negative value, including an explicit one, is
                    // reported as missing.
                    if (parsedModule.Position < 0)
                    {
                        result.Errors.Add(where + ": \"position\" is required (a number from 0).");
                    }
                    else if (parsedModule.TypeIdentifier.Length == 0)
                    {
                        result.Errors.Add(where + ": \"typeIdentifier\" is required.");
                    }
                    else
                    {
                        // Modules with repeated positions still pass here; Validate reports those.
                        parsed.Modules.Add(parsedModule);
                    }
                }
            }
            else if (device["modules"] != null && device["modules"].Type != JTokenType.Null)
            {
                result.Errors.Add(path + ": \"modules\" must be an array.");
            }

            return parsed;
        }

        /// <summary>A PROFINET device name: 1 to 240 characters, no control characters.</summary>
        internal static bool IsValidPnDeviceName(string name)
        {
            // The length is counted in UTF-16 characters. Examples: "io-device-1" passes, ""
            // fails, and a name with a tab fails.
            if (name.Length > 0 && name.Length <= 240)
            {
                return !name.Any(char.IsControl);
            }

            return false;
        }

        /// <summary>The modules with the first one of each position only.</summary>
        internal static List<ModuleSpec> DistinctModulesByPosition(IEnumerable<ModuleSpec> modules)
        {
            // HashSet.Add returns false for a position already seen, so the first module of each
            // position is kept in input order; positions 1, 2, 1 give the first two modules.
            // ToList runs the filter once, immediately.
            HashSet<int> seenPositions = new HashSet<int>();
            return modules.Where(m => seenPositions.Add(m.Position)).ToList();
        }

        /// <summary>Format/duplicates/addresses the checker reports as is (no project needed).</summary>
        private static void Validate(NetworkDocument blueprint, ParseResult result)
        {
            // Device names are compared ignoring case, while IP addresses, PROFINET names and
            // device numbers below are compared ordinally.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> ips = new Dictionary<string, string>(StringComparer.Ordinal);            // ipAddress -> first device
            Dictionary<string, string> deviceNames = new Dictionary<string, string>(StringComparer.Ordinal);    // PROFINET device name -> first device
            // Keying on the IO system lets the same device number appear in different IO systems.
            Dictionary<string, string> deviceNumbers = new Dictionary<string, string>(StringComparer.Ordinal);  // ioSystem#number -> first device
            int managers = 0;
            int configuredRings = 0;
            foreach (DeviceSpec device in blueprint.Devices)
            {
                // A repeated name is reported, but the device's other fields are still checked.
                if (!names.Add(device.Name))
                {
                    result.Errors.Add("Device \"" + device.Name + "\" is listed twice.");
                }

                // A null type identifier is allowed: the device is then looked up in the project
                // by name. The pattern checks only the prefix and one non-space character after
                // the colon.
                if (device.TypeIdentifier != null && !TypeIdentifierRegex.IsMatch(device.TypeIdentifier))
                {
                    result.Errors.Add("Device \"" + device.Name + "\": \"typeIdentifier\" \"" + device.TypeIdentifier + "\" is not a TIA Portal type identifier (e.g. \"OrderNumber:6ES7 155-6AU01-0BN0/V4.2\").");
                }

                InterfaceSpec iface = device.Interface;
                if (iface != null)
                {
                    if (iface.IpAddress != null)
                    {
                        // Only well-formed, not yet seen addresses are recorded, so a malformed
                        // address never also causes a duplicate message.
                        if (!IsIPv4Address(iface.IpAddress))
                        {
                            result.Errors.Add("Device \"" + device.Name + "\": \"ipAddress\" \"" + iface.IpAddress + "\" is not an IPv4 address.");
                        }
                        else if (ips.TryGetValue(iface.IpAddress, out string first))
                        {
                            result.Errors.Add("IP address " + iface.IpAddress + " is used by \"" + first + "\" and \"" + device.Name + "\".");
                        }
                        else
                        {
                            ips[iface.IpAddress] = device.Name;
                        }
                    }

                    // Any value IsIPv4Address accepts passes as a mask.
                    if (iface.SubnetMask != null && !IsIPv4Address(iface.SubnetMask))
                    {
                        result.Errors.Add("Device \"" + device.Name + "\": \"subnetMask\" \"" + iface.SubnetMask + "\" is not valid.");
                    }

                    if (iface.PnDeviceName != null)
                    {
                        // Ordinal comparison makes "Dev" and "dev" two distinct PROFINET names
                        // here.
                        if (!IsValidPnDeviceName(iface.PnDeviceName))
                        {
                            result.Errors.Add("Device \"" + device.Name + "\": \"pnDeviceName\" \"" + iface.PnDeviceName + "\" is not a valid PROFINET device name (1 to 240 characters, no control characters).");
                        }
                        else if (deviceNames.TryGetValue(iface.PnDeviceName, out string first))
                        {
                            result.Errors.Add("PROFINET device name \"" + iface.PnDeviceName + "\" is used by \"" + first + "\" and \"" + device.Name + "\".");
                        }
                        else
                        {
                            deviceNames[iface.PnDeviceName] = device.Name;
                        }
                    }

                    // An out-of-range number is reported but not recorded, so it causes no
                    // duplicate message.
                    if (iface.PnDeviceNumber.HasValue && (iface.PnDeviceNumber.Value < 1 || iface.PnDeviceNumber.Value > 1023))
                    {
                        result.Errors.Add(string.Format("Device \"{0}\": \"pnDeviceNumber\" {1} is outside 1..1023.", device.Name, iface.PnDeviceNumber));
                    }
                    else if (iface.PnDeviceNumber.HasValue)
                    {
                        // The IO system falls back from interface to file default to
                        // DefaultIoSystem, as in BuildPlan. Example: number 5 on a device with
                        // ioSystem "IO2" and on one without gives "IO2#5" and "PROFINET
                        // IO-System#5", which do not clash.
                        string key = (iface.IoSystem ?? blueprint.IoSystem ?? DefaultIoSystem) + "#" + iface.PnDeviceNumber.Value;
                        if (deviceNumbers.TryGetValue(key, out string first))
                        {
                            result.Errors.Add(string.Format("PROFINET device number {0} is used by \"{1}\" and \"{2}\".", iface.PnDeviceNumber, first, device.Name));
                        }
                        else
                        {
                            deviceNumbers[key] = device.Name;
                        }
                    }

                    if (iface.MrpRole != null)
                    {
                        // The role is matched ignoring case and stored in its canonical spelling
                        // at the next step, so the ordinal comparisons below and in BuildPlan
                        // work: "manager" becomes "Manager".
                        string role = ManagerRoles.FirstOrDefault(r => string.Equals(r, iface.MrpRole, StringComparison.OrdinalIgnoreCase));
                        if (role == null)
                        {
                            result.Errors.Add("Device \"" + device.Name + "\": \"mrpRole\" \"" + iface.MrpRole + "\" must be one of " + string.Join(", ", ManagerRoles) + ".");
                        }
                        else
                        {
                            iface.MrpRole = role;
                            if (role == "Manager" || role == "ManagerAuto")
                            {
                                // managers counts both manager roles, while configuredRings counts
                                // every role except NotInRing, managers included.
                                managers++;
                            }

                            if (role != "NotInRing")
                            {
                                configuredRings++;
                            }
                        }
                    }
                }

                if (device.Modules != null)
                {
                    // Positions and module names are unique per device only; the same name may
                    // appear on two devices.
                    HashSet<int> positions = new HashSet<int>();
                    HashSet<string> moduleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ModuleSpec module in device.Modules)
                    {
                        if (!positions.Add(module.Position))
                        {
                            result.Errors.Add(string.Format("Device \"{0}\": two modules at position {1}.", device.Name, module.Position));
                        }

                        if (module.Name != null && !moduleNames.Add(module.Name))
                        {
                            result.Errors.Add("Device \"" + device.Name + "\": module name \"" + module.Name + "\" is used twice.");
                        }

                        // TypeIdentifier is never null here, because ParseDevice keeps only
                        // modules with a non-empty type identifier.
                        if (!TypeIdentifierRegex.IsMatch(module.TypeIdentifier))
                        {
                            result.Errors.Add(string.Format("Device \"{0}\" position {1}: \"typeIdentifier\" \"{2}\" is not a TIA Portal type identifier.", device.Name, module.Position, module.TypeIdentifier));
                        }
                    }
                }
            }

            if (configuredRings > 0 && managers == 0)
            {
                // Example: three devices set to "Client" and none to a manager role give this
                // warning with the count 3.
                result.Warnings.Add(string.Format("{0} device(s) have an MRP role but none is \"Manager\" or \"ManagerAuto\" - the ring has no manager.", configuredRings));
            }

            // managers > 1 is a quick precheck; the warning needs at least two plain "Manager"
            // roles, so two "ManagerAuto" devices produce none.
            if (managers > 1 && blueprint.Devices.Count(d => d.Interface?.MrpRole == "Manager") > 1)
            {
                result.Warnings.Add("More than one device has the MRP role \"Manager\" - a ring has exactly one manager (use \"ManagerAuto\" for redundant managers).");
            }

            // Links: each port once, each connection once.
            Dictionary<string, LinkSpec> occupied = new Dictionary<string, LinkSpec>(StringComparer.Ordinal);
            // Because link keys ignore end order, "A P1 <-> B P2" and "B P2 <-> A P1" are the same
            // link; a repeat is only a warning and is skipped, so it does not also report its
            // ports as taken.
            HashSet<string> linkSeen = new HashSet<string>(StringComparer.Ordinal);
            foreach (LinkSpec link in blueprint.Links)
            {
                if (!linkSeen.Add(link.Key))
                {
                    result.Warnings.Add(string.Format("Link {0} is listed twice.", link));
                    continue;
                }

                // The first link to claim a port keeps it; each later link using that port gives
                // an error. Example: A P1 <-> B P1, then A P1 <-> C P1 reports the second one.
                string[] ends = { MakePortKey(link.FirstDevice, link.FirstPort), MakePortKey(link.SecondDevice, link.SecondPort) };
                for (int i = 0; i < ends.Length; i++)
                {
                    if (occupied.TryGetValue(ends[i], out LinkSpec other))
                    {
                        result.Errors.Add(string.Format("A port can have one partner: {0} and {1} use the same port.", link, other));
                    }
                    else
                    {
                        occupied[ends[i]] = link;
                    }
                }
            }
        }

        /// <summary>A dotted IPv4 address with four parts of 0..255.</summary>
        internal static bool IsIPv4Address(string text)
        {
            string[] parts = text.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3 || !part.All(char.IsDigit))
                {
                    return false;
                }

                if (int.Parse(part, CultureInfo.InvariantCulture) > 255)
                {
                    return false;
                }
            }

            // Parsing with IPAddress is a last check after the dotted-quad rules above.
            return IPAddress.TryParse(text, out IPAddress address);
        }

        /// <summary>A string value (numbers are taken as text), null when missing or empty.</summary>
        private static string Trimmed(JObject obj, string key, ParseResult result, string where = null)
        {
            // Missing and null both give null.
            JToken token = obj[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.String)
            {
                string value = ((string) token).Trim();
                // A whitespace-only string counts as missing.
                return value.Length != 0 ? value : null;
            }

            if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            {
                // Numbers keep their JSON text, so a PROFINET name written as 17 becomes "17" and
                // 1.5 becomes "1.5"; booleans, arrays and objects fall through to the error.
                return token.ToString(Formatting.None);
            }

            result.Errors.Add((where == null ? "" : where + ": ") + "\"" + key + "\" must be a string.");
            return null;
        }

        /// <summary>A whole number (also as text), null when missing.</summary>
        private static int? Int(JObject obj, string key, ParseResult result, string where = null)
        {
            // Missing and null give null, which callers replace with their own default (-1, 0 or
            // none).
            JToken token = obj[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            if (token.Type == JTokenType.Integer)
            {
                return (int) token;
            }

            // Strings are parsed with the invariant culture and NumberStyles.Integer, so " 42 "
            // gives 42 while "0x10" and "1.0" are errors; a JSON float such as 1.0 is an error
            // too.
            if (token.Type == JTokenType.String && int.TryParse((string) token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
            {
                return value;
            }

            result.Errors.Add((where == null ? "" : where + ": ") + "\"" + key + "\" must be a whole number.");
            return null;
        }

        /// <summary>A true/false value, null when missing.</summary>
        private static bool? Boolean(JObject obj, string key, ParseResult result, string where = null)
        {
            JToken token = obj[key];
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Only JSON true and false are accepted; the string "true" is an error.
            if (token.Type == JTokenType.Boolean)
            {
                return (bool) token;
            }

            result.Errors.Add((where == null ? "" : where + ": ") + "\"" + key + "\" must be true or false.");
            return null;
        }

        /// <summary>The JSON text of a network.</summary>
        internal static string SerializeNetwork(NetworkDocument blueprint)
        {
            // Optional values are written only when set, so reading the output gives back the same
            // nulls. The file-wide and per-device remove flags are not written, so a re-read
            // document has them false or null.
            JObject root = new JObject
            {
                ["format"] = FormatName,
                ["formatVersion"] = FormatVersion
            };
            if (blueprint.Subnet != null)
            {
                root["subnet"] = blueprint.Subnet;
            }

            if (blueprint.IoSystem != null)
            {
                root["ioSystem"] = blueprint.IoSystem;
            }

            JArray devices = new JArray();
            foreach (DeviceSpec device in blueprint.Devices)
            {
                JObject row = new JObject { ["name"] = device.Name };
                if (device.TypeIdentifier != null)
                {
                    row["typeIdentifier"] = device.TypeIdentifier;
                }

                if (device.Groups.Count > 0)
                {
                    // Groups are always written as an array, even when they were read from a path
                    // string.
                    row["group"] = new JArray(device.Groups);
                }

                if (device.Comment != null)
                {
                    row["comment"] = device.Comment;
                }

                if (device.IoController)
                {
                    // false is omitted because ParseNetwork reads a missing flag as false.
                    row["ioController"] = true;
                }

                if (device.InputAddress.HasValue)
                {
                    row["inputAddress"] = device.InputAddress;
                }

                if (device.OutputAddress.HasValue)
                {
                    row["outputAddress"] = device.OutputAddress;
                }

                InterfaceSpec iface = device.Interface;
                if (iface != null)
                {
                    JObject ifaceRow = new JObject();
                    if (iface.Name != null)
                    {
                        ifaceRow["name"] = iface.Name;
                    }

                    if (iface.Subnet != null)
                    {
                        ifaceRow["subnet"] = iface.Subnet;
                    }

                    if (iface.IpAddress != null)
                    {
                        ifaceRow["ipAddress"] = iface.IpAddress;
                    }

                    if (iface.SubnetMask != null)
                    {
                        ifaceRow["subnetMask"] = iface.SubnetMask;
                    }

                    if (iface.PnDeviceName != null)
                    {
                        ifaceRow["pnDeviceName"] = iface.PnDeviceName;
                    }

                    if (iface.PnDeviceNumber.HasValue)
                    {
                        ifaceRow["pnDeviceNumber"] = iface.PnDeviceNumber;
                    }

                    if (iface.IoSystem != null)
                    {
                        ifaceRow["ioSystem"] = iface.IoSystem;
                    }

                    if (iface.MrpRole != null)
                    {
                        ifaceRow["mrpRole"] = iface.MrpRole;
                    }

                    // An interface with nothing set is written as an empty object, which reads
                    // back as a non-null InterfaceSpec.
                    row["interface"] = ifaceRow;
                }

                // A null module list stays absent ("not checked") and an empty list becomes an
                // empty array, which keeps the two apart when the file is read again.
                if (device.Modules != null)
                {
                    JArray modules = new JArray();
                    // Modules are written by ascending position; the type identifier is always
                    // written, because ParseNetwork requires it.
                    foreach (ModuleSpec module in device.Modules.OrderBy(m => m.Position))
                    {
                        JObject moduleRow = new JObject { ["position"] = module.Position };
                        if (module.Name != null)
                        {
                            moduleRow["name"] = module.Name;
                        }

                        moduleRow["typeIdentifier"] = module.TypeIdentifier;
                        if (module.InputAddress.HasValue)
                        {
                            moduleRow["inputAddress"] = module.InputAddress;
                        }

                        if (module.OutputAddress.HasValue)
                        {
                            moduleRow["outputAddress"] = module.OutputAddress;
                        }

                        if (module.Comment != null)
                        {
                            moduleRow["comment"] = module.Comment;
                        }

                        modules.Add(moduleRow);
                    }

                    row["modules"] = modules;
                }

                devices.Add(row);
            }

            root["devices"] = devices;

            JArray links = new JArray();
            foreach (LinkSpec link in blueprint.Links)
            {
                // Links keep their stored order and their ends as stored.
                links.Add(new JObject { ["device"] = link.FirstDevice, ["port"] = link.FirstPort, ["partner"] = link.SecondDevice, ["partnerPort"] = link.SecondPort });
            }

            root["links"] = links;
            // The output is indented JSON text.
            return root.ToString(Formatting.Indented);
        }

        /// <summary>The name of an operation kind.</summary>
        internal static string OperationName(OperationKind kind)
        {
            // A value outside the enum, such as a cast integer, gives "Unknown".
            switch (kind)
            {
                case OperationKind.CreateDevice: return "CreateDevice";
                case OperationKind.ReplaceDevice: return "ReplaceDevice";
                case OperationKind.CreateIoSystem: return "CreateIoSystem";
                case OperationKind.RemoveModule: return "RemoveModule";
                case OperationKind.PlugModule: return "PlugModule";
                case OperationKind.RenameModule: return "RenameModule";
                case OperationKind.SetModuleAddress: return "SetModuleAddress";
                case OperationKind.SetDeviceAddress: return "SetDeviceAddress";
                case OperationKind.ConnectSubnet: return "ConnectSubnet";
                case OperationKind.ConnectIoSystem: return "ConnectIoSystem";
                case OperationKind.SetIpAddress: return "SetIpAddress";
                case OperationKind.SetSubnetMask: return "SetSubnetMask";
                case OperationKind.SetPnDeviceName: return "SetPnDeviceName";
                case OperationKind.SetPnDeviceNumber: return "SetPnDeviceNumber";
                case OperationKind.SetMrpRole: return "SetMrpRole";
                case OperationKind.Unlink: return "Unlink";
                case OperationKind.Link: return "Link";
                default: return "Unknown";
            }
        }

        /// <summary>Plans the operations that turn <paramref name="project"/> into the state the file describes.</summary>
        internal static PlanResult BuildPlan(NetworkDocument blueprint, NetworkDocument project)
        {
            // Planning errors do not stop planning, so one call reports every problem found; the
            // project document is expected to carry the project-side fields HasSoftware,
            // PortCount, IsIoController and IoSystemName, which ParseNetwork never sets.
            PlanResult plan = new PlanResult();
            // The defaults are resolved once, so every device without its own value uses the same
            // subnet and IO system.
            string defaultIoSystem = blueprint.IoSystem ?? DefaultIoSystem;
            string defaultSubnet = blueprint.Subnet ?? DefaultSubnet;

            // Pass 1: the IO controllers and their IO systems.
            List<DeviceSpec> controllers = blueprint.Devices.Where(d => d.IoController).ToList();
            // Starts with the IO systems the project already has; Pass 1 adds the ones it plans or
            // the file names, and Pass 2 checks other devices against this set, which is why
            // controllers are planned first.
            HashSet<string> knownIoSystems = new HashSet<string>(project.Devices.Where(d => d.IoSystemName != null).Select(d => d.IoSystemName), StringComparer.Ordinal);
            foreach (DeviceSpec device in controllers)
            {
                DeviceSpec existing = project.FindDevice(device.Name);
                string ioSystem = device.Interface?.IoSystem ?? defaultIoSystem;
                // An existing device with a known type that cannot be an IO controller is refused;
                // one with a null type identifier passes this check.
                if (existing != null && !existing.IsIoController && existing.TypeIdentifier != null)
                {
                    plan.Errors.Add("\"" + device.Name + "\" cannot be an IO controller.");
                }
                else if (existing == null || existing.IoSystemName == null)
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.CreateIoSystem;
                    operation.DeviceName = device.Name;
                    operation.Value = ioSystem;
                    plan.Steps.Add(operation);
                    knownIoSystems.Add(ioSystem);
                }
                else if (!string.Equals(existing.IoSystemName, ioSystem, StringComparison.Ordinal))
                {
                    plan.Warnings.Add("\"" + device.Name + "\" already owns the IO system \"" + existing.IoSystemName + "\" (the file says \"" + ioSystem + "\") - the existing one is used.");
                    knownIoSystems.Add(ioSystem);
                }
            }

            // Pass 2: device existence/type, modules, addresses and interface settings.
            foreach (DeviceSpec device in blueprint.Devices)
            {
                DeviceSpec existing = project.FindDevice(device.Name);
                bool needsCreation = false;
                if (existing == null)
                {
                    // A device that is neither in the project nor has a type to create it with
                    // gets no steps at all: no modules, addresses or interface settings.
                    if (device.TypeIdentifier == null)
                    {
                        plan.Errors.Add("\"" + device.Name + "\" is not in the project and the file has no \"typeIdentifier\" to create it.");
                        continue;
                    }

                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.CreateDevice;
                    operation.DeviceName = device.Name;
                    operation.Value = device.TypeIdentifier;
                    plan.Steps.Add(operation);
                    // needsCreation makes the plan ignore the project's state for this device: its
                    // current modules and interface count as empty, so every value the file gives
                    // becomes a step.
                    needsCreation = true;
                }
                else if (device.TypeIdentifier != null && existing.TypeIdentifier != null && !AreEquivalentNames(device.TypeIdentifier, existing.TypeIdentifier))
                {
                    // A device with software is never replaced; it gets an error and no further
                    // steps.
                    if (existing.HasSoftware)
                    {
                        plan.Errors.Add("\"" + device.Name + "\" is a " + existing.TypeIdentifier + " with software in TIA Portal; the file asks for " + device.TypeIdentifier + ". A device with a program or screens is never replaced - change it in TIA Portal.");
                        continue;
                    }

                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.ReplaceDevice;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = existing.TypeIdentifier;
                    operation.Value = device.TypeIdentifier;
                    plan.Steps.Add(operation);
                    needsCreation = true;
                }

                List<ModuleSpec> current = needsCreation ? new List<ModuleSpec>() : (existing?.Modules ?? new List<ModuleSpec>());
                if (device.Modules != null)
                {
                    // The per-device flag wins over the file-wide one: a device false with the
                    // file true removes no unlisted modules.
                    bool remove = device.RemoveOtherModules ?? blueprint.RemoveOtherModules;
                    // ToDictionary throws on repeated positions; Validate rejects those before a
                    // document is handed out, so a parsed document meets this rule.
                    Dictionary<int, ModuleSpec> wantedByPosition = device.Modules.ToDictionary(m => m.Position);
                    // Removals run from the highest position down. A module whose type differs
                    // from the wanted one is always removed so it can be plugged below; unlisted
                    // modules go only when removal is on and the position is 1..MaxModuleSlot, so
                    // position 0 stays. Example: current 0, 1, 2, 5, wanted 1 (same type) and 2
                    // (other type), removal on: Remove 5, Remove 2, then Plug 2.
                    foreach (ModuleSpec module in current.OrderByDescending(m => m.Position))
                    {
                        if (wantedByPosition.TryGetValue(module.Position, out ModuleSpec wantedModule))
                        {
                            if (!AreEquivalentNames(wantedModule.TypeIdentifier, module.TypeIdentifier))
                            {
                                PlanStep operation = new PlanStep();
                                operation.Operation = OperationKind.RemoveModule;
                                operation.DeviceName = device.Name;
                                operation.Position = module.Position;
                                operation.PreviousValue = module.TypeIdentifier;
                                plan.Steps.Add(operation);
                            }
                        }
                        else if (remove && module.Position >= 1 && module.Position <= MaxModuleSlot)
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.RemoveModule;
                            operation.DeviceName = device.Name;
                            operation.Position = module.Position;
                            operation.PreviousValue = module.TypeIdentifier;
                            plan.Steps.Add(operation);
                        }
                    }

                    // Positions in the project's module list must also be unique, or ToDictionary
                    // throws.
                    Dictionary<int, ModuleSpec> currentByPosition = current.ToDictionary(m => m.Position);
                    foreach (ModuleSpec module in device.Modules.OrderBy(m => m.Position))
                    {
                        currentByPosition.TryGetValue(module.Position, out ModuleSpec currentAtPosition);
                        // A module is plugged into an empty position or over a different type; the
                        // wanted name travels in NewValue, so a plugged module needs no separate
                        // rename.
                        bool plug = currentAtPosition == null || !AreEquivalentNames(module.TypeIdentifier, currentAtPosition.TypeIdentifier);
                        if (plug)
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.PlugModule;
                            operation.DeviceName = device.Name;
                            operation.Position = module.Position;
                            operation.Value = module.TypeIdentifier;
                            operation.PreviousValue = currentAtPosition?.TypeIdentifier;
                            operation.NewValue = module.Name;
                            plan.Steps.Add(operation);
                        }
                        else if (module.Name != null && !string.Equals(module.Name, currentAtPosition.Name, StringComparison.Ordinal))
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.RenameModule;
                            operation.DeviceName = device.Name;
                            operation.Position = module.Position;
                            operation.PreviousValue = currentAtPosition.Name;
                            operation.Value = module.Name;
                            plan.Steps.Add(operation);
                        }

                        // After a plug, any address the file gives is set; otherwise only a
                        // different one is. Example: file 10, current 8 gives SetModuleAddress
                        // with NewValue "Input", 8 -> 10. NewValue carries the direction.
                        if (module.InputAddress.HasValue && (plug || currentAtPosition.InputAddress != module.InputAddress))
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.SetModuleAddress;
                            operation.DeviceName = device.Name;
                            operation.Position = module.Position;
                            operation.NewValue = "Input";
                            operation.PreviousValue = plug ? null : AddressText(currentAtPosition.InputAddress);
                            operation.Value = AddressText(module.InputAddress);
                            plan.Steps.Add(operation);
                        }

                        if (module.OutputAddress.HasValue && (plug || currentAtPosition.OutputAddress != module.OutputAddress))
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.SetModuleAddress;
                            operation.DeviceName = device.Name;
                            operation.Position = module.Position;
                            operation.NewValue = "Output";
                            operation.PreviousValue = plug ? null : AddressText(currentAtPosition.OutputAddress);
                            operation.Value = AddressText(module.OutputAddress);
                            plan.Steps.Add(operation);
                        }
                    }
                }

                // existing is not null when needsCreation is false, because a missing device
                // either was skipped above or set needsCreation.
                if (device.InputAddress.HasValue && (needsCreation || existing.InputAddress != device.InputAddress))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetDeviceAddress;
                    operation.DeviceName = device.Name;
                    operation.NewValue = "Input";
                    operation.PreviousValue = needsCreation ? null : AddressText(existing.InputAddress);
                    operation.Value = AddressText(device.InputAddress);
                    plan.Steps.Add(operation);
                }

                if (device.OutputAddress.HasValue && (needsCreation || existing.OutputAddress != device.OutputAddress))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetDeviceAddress;
                    operation.DeviceName = device.Name;
                    operation.NewValue = "Output";
                    operation.PreviousValue = needsCreation ? null : AddressText(existing.OutputAddress);
                    operation.Value = AddressText(device.OutputAddress);
                    plan.Steps.Add(operation);
                }

                // A missing interface is treated as empty, so only the defaults below can produce
                // interface steps.
                InterfaceSpec iface = device.Interface ?? new InterfaceSpec();
                InterfaceSpec currentInterface = needsCreation ? new InterfaceSpec() : (existing?.Interface ?? new InterfaceSpec());
                // A new device always joins the file's or the default subnet; an existing one only
                // moves when the file names a different subnet.
                string subnet = iface.Subnet ?? (needsCreation ? defaultSubnet : null);
                if (subnet != null && (needsCreation || !string.Equals(currentInterface.Subnet, subnet, StringComparison.Ordinal)))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.ConnectSubnet;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = currentInterface.Subnet;
                    operation.Value = subnet;
                    plan.Steps.Add(operation);
                }

                // Controllers are skipped: Pass 1 handled their IO system.
                if (!device.IoController)
                {
                    // The IO system comes from the interface, or from the default when the device
                    // is new or the file gives a device number. Example: an existing device with
                    // only pnDeviceNumber 4 is connected to the default IO system.
                    string ioSystem = iface.IoSystem ?? (iface.PnDeviceNumber.HasValue || needsCreation ? defaultIoSystem : null);
                    if (ioSystem != null && !string.Equals(currentInterface.IoSystem, ioSystem, StringComparison.Ordinal))
                    {
                        // An IO system that is neither in the project nor planned or named by a
                        // controller gives an error and no step.
                        if (!knownIoSystems.Contains(ioSystem))
                        {
                            plan.Errors.Add("\"" + device.Name + "\": the IO system \"" + ioSystem + "\" does not exist and no device of the file is its controller (\"ioController\": true).");
                        }
                        else
                        {
                            PlanStep operation = new PlanStep();
                            operation.Operation = OperationKind.ConnectIoSystem;
                            operation.DeviceName = device.Name;
                            operation.PreviousValue = currentInterface.IoSystem;
                            operation.Value = ioSystem;
                            plan.Steps.Add(operation);
                        }
                    }
                }

                // Like the settings below, the IP address is set when the device is new or the
                // value differs ordinally from the current one.
                if (iface.IpAddress != null && (needsCreation || !string.Equals(currentInterface.IpAddress, iface.IpAddress, StringComparison.Ordinal)))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetIpAddress;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = currentInterface.IpAddress;
                    operation.Value = iface.IpAddress;
                    plan.Steps.Add(operation);
                }

                if (iface.SubnetMask != null && (needsCreation || !string.Equals(currentInterface.SubnetMask, iface.SubnetMask, StringComparison.Ordinal)))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetSubnetMask;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = currentInterface.SubnetMask;
                    operation.Value = iface.SubnetMask;
                    plan.Steps.Add(operation);
                }

                if (iface.PnDeviceName != null && (needsCreation || !string.Equals(currentInterface.PnDeviceName, iface.PnDeviceName, StringComparison.Ordinal)))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetPnDeviceName;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = currentInterface.PnDeviceName;
                    operation.Value = iface.PnDeviceName;
                    plan.Steps.Add(operation);
                }

                // A device number is never set on a controller, even when the file gives one.
                if (iface.PnDeviceNumber.HasValue && !device.IoController && (needsCreation || currentInterface.PnDeviceNumber != iface.PnDeviceNumber))
                {
                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.SetPnDeviceNumber;
                    operation.DeviceName = device.Name;
                    operation.PreviousValue = AddressText(currentInterface.PnDeviceNumber);
                    operation.Value = AddressText(iface.PnDeviceNumber);
                    plan.Steps.Add(operation);
                }

                if (iface.MrpRole != null)
                {
                    // A missing current role counts as "NotInRing", so asking for "NotInRing" on a
                    // device without a role plans nothing; a new device shows no previous role.
                    string currentRole = needsCreation ? "NotInRing" : (currentInterface.MrpRole ?? "NotInRing");
                    if (!string.Equals(currentRole, iface.MrpRole, StringComparison.Ordinal))
                    {
                        PlanStep operation = new PlanStep();
                        operation.Operation = OperationKind.SetMrpRole;
                        operation.DeviceName = device.Name;
                        operation.PreviousValue = needsCreation ? null : currentRole;
                        operation.Value = iface.MrpRole;
                        plan.Steps.Add(operation);
                    }
                }
            }

            // Links: the project's links of devices that stay, each pair once.
            HashSet<string> blueprintDeviceNames = new HashSet<string>(blueprint.Devices.Select(d => d.Name), StringComparer.OrdinalIgnoreCase);
            // Devices that will be created or replaced start without links, so their project links
            // are dropped below and their port counts are not checked.
            HashSet<string> replacedDevices = new HashSet<string>(
                plan.Steps.Where(s => s.Operation == OperationKind.CreateDevice || s.Operation == OperationKind.ReplaceDevice).Select(s => s.DeviceName),
                StringComparer.OrdinalIgnoreCase);
            // Grouping by key keeps one project link per pair, even if the project lists it from
            // both ends.
            List<LinkSpec> projectLinks = project.Links
                .Where(l => !replacedDevices.Contains(l.FirstDevice) && !replacedDevices.Contains(l.SecondDevice))
                .GroupBy(l => l.Key).Select(g => g.First()).ToList();
            Dictionary<string, LinkSpec> projectByKey = projectLinks.ToDictionary(l => l.Key, StringComparer.Ordinal);
            // Maps each port key to the project link that holds it; if two links share a port, the
            // later one is kept.
            Dictionary<string, LinkSpec> byEnd = new Dictionary<string, LinkSpec>(StringComparer.Ordinal);
            foreach (LinkSpec link in projectLinks)
            {
                byEnd[MakePortKey(link.FirstDevice, link.FirstPort)] = link;
                byEnd[MakePortKey(link.SecondDevice, link.SecondPort)] = link;
            }

            HashSet<string> unlinked = new HashSet<string>(StringComparer.Ordinal);
            // The wanted keys let a project link that the file also asks for survive when a
            // neighbouring port is relinked.
            HashSet<string> wanted = new HashSet<string>(blueprint.Links.Select(l => l.Key), StringComparer.Ordinal);
            foreach (LinkSpec link in blueprint.Links)
            {
                foreach (string end in new[] { link.FirstDevice, link.SecondDevice })
                {
                    // An unknown end is reported, but the link is still planned.
                    if (!blueprintDeviceNames.Contains(end) && project.FindDevice(end) == null)
                    {
                        plan.Errors.Add(string.Format("Link {0}: \"{1}\" is neither in the file nor in the project.", link, end));
                    }
                }

                foreach ((string endDevice, int endPort) in new[] { (link.FirstDevice, link.FirstPort), (link.SecondDevice, link.SecondPort) })
                {
                    DeviceSpec knownDevice = project.FindDevice(endDevice);
                    // The port range is checked only for project devices that stay and report a
                    // port count above 0.
                    if (knownDevice != null && !replacedDevices.Contains(endDevice) && knownDevice.PortCount > 0 && endPort > knownDevice.PortCount)
                    {
                        plan.Errors.Add(string.Format("Link {0}: \"{1}\" has {2} port(s), there is no port {3}.", link, endDevice, knownDevice.PortCount, endPort));
                    }
                }

                // A link already present in the project needs no step.
                if (projectByKey.ContainsKey(link.Key))
                {
                    continue;
                }

                foreach (string endKey in new[] { MakePortKey(link.FirstDevice, link.FirstPort), MakePortKey(link.SecondDevice, link.SecondPort) })
                {
                    // Each project link that holds one of the needed ports and is not wanted is
                    // unlinked once, before the Link step. Example: project A P1 <-> B P1, file A
                    // P1 <-> C P2: Unlink A P1 <-> B P1, then Link A P1 <-> C P2.
                    if (byEnd.TryGetValue(endKey, out LinkSpec other) && !wanted.Contains(other.Key) && unlinked.Add(other.Key))
                    {
                        PlanStep operation = new PlanStep();
                        operation.Operation = OperationKind.Unlink;
                        operation.DeviceName = other.FirstDevice;
                        operation.Link = other;
                        plan.Steps.Add(operation);
                    }
                }

                PlanStep linkStep = new PlanStep();
                linkStep.Operation = OperationKind.Link;
                linkStep.DeviceName = link.FirstDevice;
                linkStep.Link = link;
                plan.Steps.Add(linkStep);
            }

            // Only remaining project links with at least one end among the file's devices are
            // removed (names compared ignoring case); links between devices the file does not list
            // are left as they are.
            if (blueprint.RemoveOtherLinks)
            {
                foreach (LinkSpec linkInfo in projectLinks)
                {
                    if (wanted.Contains(linkInfo.Key) || unlinked.Contains(linkInfo.Key))
                    {
                        continue;
                    }

                    if (!blueprintDeviceNames.Contains(linkInfo.FirstDevice) && !blueprintDeviceNames.Contains(linkInfo.SecondDevice))
                    {
                        continue;
                    }

                    PlanStep operation = new PlanStep();
                    operation.Operation = OperationKind.Unlink;
                    operation.DeviceName = linkInfo.FirstDevice;
                    operation.Link = linkInfo;
                    plan.Steps.Add(operation);
                    unlinked.Add(linkInfo.Key);
                }
            }

            return plan;
        }

        /// <summary>Name comparison both sides go through (case-insensitive, spaces around ':' and '/' ignored).</summary>
        internal static bool AreEquivalentNames(string a, string b)
        {
            // Both values go through Norm, then are compared ignoring case, so "orderNumber: 6ES7
            // 155-6AU01-0BN0 / V4.2" equals "OrderNumber:6ES7 155-6AU01-0BN0/V4.2".
            return string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"6ES7 155-6AU01-0BN0 / V4.2" -> "6ES7 155-6AU01-0BN0/V4.2".</summary>
        private static string Norm(string value)
        {
            // Only whitespace next to ':' or '/' and at the ends is removed; spaces elsewhere,
            // such as inside "6ES7 155", stay.
            return Regex.Replace(value.Trim(), @"\s*([:/])\s*", "$1");
        }

        private static string AddressText(int? value)
        {
            // null stays null, which the plan uses for "no previous value"; numbers are written
            // with the invariant culture.
            return value?.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A whole network: defaults, devices and port links.</summary>
        internal sealed class NetworkDocument
        {
            /// <summary>
            /// The lists themselves are never replaced; callers fill and change their contents.
            /// </summary>
            private readonly List<DeviceSpec> _devices = new List<DeviceSpec>();
            private readonly List<LinkSpec> _links = new List<LinkSpec>();

            /// <summary>The default subnet of the devices; null: <see cref="DefaultSubnet"/>.</summary>
            internal string Subnet { get; set; }

            /// <summary>The default IO system of the devices; null: <see cref="DefaultIoSystem"/>.</summary>
            internal string IoSystem { get; set; }

            /// <summary>
            /// The file-wide default for removing unlisted modules; a device's own
            /// RemoveOtherModules overrides it when set.
            /// </summary>
            internal bool RemoveOtherModules { get; set; }

            /// <summary>
            /// When true, BuildPlan also unlinks project links the file does not list, as long as
            /// one end is one of the file's devices.
            /// </summary>
            internal bool RemoveOtherLinks { get; set; }

            /// <summary>The devices, in file order.</summary>
            internal List<DeviceSpec> Devices
            {
                get { return _devices; }
            }

            /// <summary>The port links.</summary>
            internal List<LinkSpec> Links
            {
                get { return _links; }
            }

            /// <summary>The device with this name (case-insensitive), or null.</summary>
            internal DeviceSpec FindDevice(string name)
            {
                // A linear scan returning the first match; names are unique ignoring case in a
                // validated file, so at most one can match there.
                return _devices.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>One device of a network.</summary>
        internal sealed class DeviceSpec
        {
            private readonly List<string> _groups = new List<string>();

            /// <summary>
            /// Starts as "" so a document built in code never holds a null name.
            /// </summary>
            internal string Name { get; set; } = "";

            /// <summary>The catalog type identifier e.g. "OrderNumber:6ES7 155-6AU01-0BN0/V4.2"; null: matched by name.</summary>
            internal string TypeIdentifier { get; set; }

            /// <summary>The device group folders in the project tree.</summary>
            internal List<string> Groups
            {
                get { return _groups; }
            }

            internal string Comment { get; set; }

            /// <summary>
            /// What the file asks for; IsIoController below describes what the project's device can
            /// be.
            /// </summary>
            internal bool IoController { get; set; }

            /// <summary>
            /// null means the file gives no address and no address step is planned.
            /// </summary>
            internal int? InputAddress { get; set; }

            internal int? OutputAddress { get; set; }

            internal InterfaceSpec Interface { get; set; }

            /// <summary>The expected modules, null: not checked.</summary>
            internal List<ModuleSpec> Modules { get; set; }

            /// <summary>Per device override of the file-wide removeOtherModules.</summary>
            internal bool? RemoveOtherModules { get; set; }

            /// <summary>True: the device has programs or screens.</summary>
            internal bool HasSoftware { get; set; }

            /// <summary>
            /// Project side only; 0 means unknown and turns off the port check in BuildPlan.
            /// </summary>
            internal int PortCount { get; set; }

            /// <summary>
            /// Project side only; read in Pass 1 to refuse controllers on devices that cannot be
            /// one.
            /// </summary>
            internal bool IsIoController { get; set; }

            /// <summary>
            /// Project side only: the IO system this device owns as controller; BuildPlan starts
            /// knownIoSystems from these names.
            /// </summary>
            internal string IoSystemName { get; set; }
        }

        /// <summary>The interface/PROFINET settings of one device.</summary>
        internal sealed class InterfaceSpec
        {
            internal string Name { get; set; }

            /// <summary>
            /// null means the file names no subnet; a new device then gets the file's or the
            /// default subnet.
            /// </summary>
            internal string Subnet { get; set; }

            internal string IpAddress { get; set; }

            internal string SubnetMask { get; set; }

            internal string PnDeviceName { get; set; }

            /// <summary>The PROFINET device number 1..1023.</summary>
            internal int? PnDeviceNumber { get; set; }

            /// <summary>
            /// null means the file names none; BuildPlan and Validate then fall back to the file
            /// default and DefaultIoSystem.
            /// </summary>
            internal string IoSystem { get; set; }

            /// <summary>"NotInRing" | "Manager" | "Client" | "ManagerAuto".</summary>
            internal string MrpRole { get; set; }
        }

        /// <summary>One module of a device.</summary>
        internal sealed class ModuleSpec
        {
            /// <summary>
            /// During parsing -1 marks a missing position; kept modules have 0 or above.
            /// </summary>
            internal int Position { get; set; }

            internal string Name { get; set; }

            /// <summary>
            /// Starts as "" so AreEquivalentNames and the regex check never get null from a module
            /// built in code.
            /// </summary>
            internal string TypeIdentifier { get; set; } = "";

            internal int? InputAddress { get; set; }

            internal int? OutputAddress { get; set; }

            internal string Comment { get; set; }
        }

        /// <summary>One port link between two devices (order of the pair irrelevant for the key).</summary>
        internal sealed class LinkSpec
        {
            internal string FirstDevice { get; set; } = "";

            internal int FirstPort { get; set; }

            internal string SecondDevice { get; set; } = "";

            internal int SecondPort { get; set; }

            /// <summary>
            /// Computed on every read, so changing an end changes the key; dictionaries keyed by it
            /// keep the value from the time of insertion.
            /// </summary>
            internal string Key
            {
                get { return MakeLinkKey(FirstDevice, FirstPort, SecondDevice, SecondPort); }
            }

            public override string ToString()
            {
                // Used in messages, e.g. "PLC P1 <-> IM1 P2".
                return string.Format("{0} P{1} <-> {2} P{3}", FirstDevice, FirstPort, SecondDevice, SecondPort);
            }
        }

        /// <summary>A parsed network - or the list of problems found while reading it.</summary>
        internal sealed class ParseResult
        {
            private readonly List<string> _errors = new List<string>();
            private readonly List<string> _warnings = new List<string>();

            /// <summary>
            /// Left null whenever an error was recorded.
            /// </summary>
            internal NetworkDocument Network { get; set; }

            internal List<string> Errors
            {
                get { return _errors; }
            }

            internal List<string> Warnings
            {
                get { return _warnings; }
            }

            internal bool IsValid
            {
                // Both conditions are checked, so a result whose Network was set by hand still
                // fails while errors remain.
                get { return Network != null && Errors.Count == 0; }
            }
        }

        /// <summary>One planned operation.</summary>
        internal sealed class PlanStep
        {
            internal OperationKind Operation { get; set; }

            internal string DeviceName { get; set; } = "";

            /// <summary>
            /// Set only for module steps.
            /// </summary>
            internal int? Position { get; set; }

            /// <summary>
            /// The target value: type identifier, name, address, setting or IO system, depending on
            /// the operation.
            /// </summary>
            internal string Value { get; set; }

            /// <summary>
            /// The current state before the step, or null when there is none, as for a new device.
            /// </summary>
            internal string PreviousValue { get; set; }

            /// <summary>
            /// Used for two things: the direction "Input" or "Output" in address steps and the
            /// module name in PlugModule.
            /// </summary>
            internal string NewValue { get; set; }

            /// <summary>
            /// Set only for Link and Unlink steps.
            /// </summary>
            internal LinkSpec Link { get; set; }

            public override string ToString()
            {
                switch (Operation)
                {
                    case OperationKind.CreateDevice:
                        return "create " + DeviceName + " (" + Value + ")";
                    case OperationKind.ReplaceDevice:
                        return "replace " + DeviceName + " (" + PreviousValue + " -> " + Value + ")";
                    case OperationKind.CreateIoSystem:
                        return "create IO system \"" + Value + "\" on " + DeviceName;
                    case OperationKind.RemoveModule:
                        return string.Format("{0}: remove module at {1} ({2})", DeviceName, Position, PreviousValue);
                    case OperationKind.PlugModule:
                        return string.Format("{0}: plug {1} at {2}", DeviceName, Value, Position) + (PreviousValue != null ? " (instead of " + PreviousValue + ")" : "");
                    case OperationKind.RenameModule:
                        return string.Format("{0}: rename module at {1} \"{2}\" -> \"{3}\"", DeviceName, Position, PreviousValue, Value);
                    case OperationKind.SetModuleAddress:
                        return string.Format("{0}: {1} address of position {2} {3} -> {4}", DeviceName, NewValue, Position, PreviousValue ?? "-", Value);
                    case OperationKind.SetDeviceAddress:
                        return DeviceName + ": " + NewValue + " address " + (PreviousValue ?? "-") + " -> " + Value;
                    case OperationKind.Link:
                        return string.Format("link {0}", Link);
                    case OperationKind.Unlink:
                        return string.Format("unlink {0}", Link);
                    default:
                        return DeviceName + ": " + OperationName(Operation) + " " + (PreviousValue ?? "-") + " -> " + Value;
                }
            }
        }

        /// <summary>The planned work: errors, warnings and the steps in order.</summary>
        internal sealed class PlanResult
        {
            /// <summary>
            /// Steps are kept in planning order; that order is what puts IO systems before the
            /// devices joining them and unlinks before the links that need the same ports.
            /// </summary>
            private readonly List<PlanStep> _steps = new List<PlanStep>();
            private readonly List<string> _errors = new List<string>();
            private readonly List<string> _warnings = new List<string>();

            internal List<PlanStep> Steps
            {
                get { return _steps; }
            }

            internal List<string> Errors
            {
                get { return _errors; }
            }

            internal List<string> Warnings
            {
                get { return _warnings; }
            }

            /// <summary>How many steps of a kind are planned.</summary>
            internal int CountOperation(OperationKind operationKind)
            {
                // Counts only steps; errors and warnings are not included.
                return Steps.Count(s => s.Operation == operationKind);
            }

            internal bool HasSteps
            {
                // Looks at steps only, so it is true even when Errors is not empty.
                get { return Steps.Count > 0; }
            }

            /// <summary>The operation names with their counts.</summary>
            internal Dictionary<string, int> CountByOperation()
            {
                // Keys are OperationName strings; kinds with no planned step do not appear.
                return Steps.GroupBy(s => OperationName(s.Operation)).ToDictionary(g => g.Key, g => g.Count());
            }
        }
    }
}
