/*
 * Tests the hardware routes: exporting the PROFINET network to a JSON file and importing such a
 * file, exporting and importing HWD documents, and exporting WinCC tags from a PLC. The import
 * tests build their input from an export: ChangedFile edits IO_1 and adds IO_2, and NodeOf reads
 * the resulting node values back from the project. Round trips are checked by comparing exports,
 * either whole files or the reduced form that DevicesAndLinks gives. One test shows that a failing
 * import leaves a second export identical to the first.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Siemens.Engineering.HW;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class HardwareRouteTests
    {
        /// <summary>
        /// PLC_1 has a tag table, an MRP manager role, and input module DI_1 at address 0. PLC_2 is
        /// a second controller on the same subnet, with no PLC software. IO_1 joins the IO system
        /// as device number 1 and has output module DQ_1 at address 10. The Partner on IO_1's
        /// Port_1 is the only port connection.
        /// </summary>
        private const string ProjectXml = """
            <Project Name="Plant">
              <Device Name="PLC_1">
                <DeviceItem Name="Rack_0" TypeIdentifier="System:Rack.S71500"/>
                <DeviceItem Name="PLC_1" Classification="CPU" TypeIdentifier="OrderNumber:6ES7 513-1AL02-0AB0/V2.9" PositionNumber="1">
                  <PlcSoftware Name="PLC_1"><TagTableGroup><PlcTagTable Name="Motors"><PlcTag Name="Start" DataTypeName="Bool" LogicalAddress="%I0.0"/></PlcTagTable></TagTableGroup></PlcSoftware>
                  <DeviceItem Name="PROFINET interface_1">
                    <NetworkInterface>
                      <Node Address="192.168.0.1" SubnetMask="255.255.255.0" PnDeviceName="plc-1" ConnectedSubnet="PN/IE_1"/>
                      <IoController IoSystem="PROFINET IO-System"/>
                    </NetworkInterface>
                    <MrpInstancesOwner><MrpInstance MediaRedundancyRole="Manager"/></MrpInstancesOwner>
                    <DeviceItem Name="Port_1" PositionNumber="1"><NetworkPort/></DeviceItem>
                    <DeviceItem Name="Port_2" PositionNumber="2"><NetworkPort/></DeviceItem>
                  </DeviceItem>
                </DeviceItem>
                <DeviceItem Name="DI_1" TypeIdentifier="OrderNumber:6ES7 521-1BH00-0AB0/V2.1" PositionNumber="2">
                  <Address IoType="Input" StartAddress="0" Length="16"/>
                </DeviceItem>
              </Device>
              <Device Name="PLC_2">
                <DeviceItem Name="Rack_0" TypeIdentifier="System:Rack.S71500"/>
                <DeviceItem Name="PLC_2" Classification="CPU" TypeIdentifier="OrderNumber:6ES7 513-1AL02-0AB0/V2.9" PositionNumber="1">
                  <NetworkInterface><Node Address="192.168.0.2" SubnetMask="255.255.255.0" PnDeviceName="plc-2" ConnectedSubnet="PN/IE_1"/><IoController/></NetworkInterface>
                </DeviceItem>
              </Device>
              <Device Name="IO_1">
                <DeviceItem Name="IO_1" Classification="HM" TypeIdentifier="OrderNumber:6ES7 155-6AU01-0BN0/V4.2">
                  <DeviceItem Name="PROFINET interface">
                    <NetworkInterface>
                      <Node Address="192.168.0.10" SubnetMask="255.255.255.0" PnDeviceName="io-1" ConnectedSubnet="PN/IE_1"/>
                      <IoConnector ConnectedToIoSystem="PROFINET IO-System" PnDeviceNumber="1"/>
                    </NetworkInterface>
                    <DeviceItem Name="Port_1" PositionNumber="1"><NetworkPort Partner="PLC_1/Port_2"/></DeviceItem>
                  </DeviceItem>
                </DeviceItem>
                <DeviceItem Name="DQ_1" TypeIdentifier="OrderNumber:6ES7 132-6BF01-0BA0/V1.1" PositionNumber="1">
                  <Address IoType="Output" StartAddress="10" Length="8"/>
                </DeviceItem>
              </Device>
            </Project>
            """;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with its own
        /// unconnected connector.
        /// </summary>
        private readonly TiaConnector _connector = new TiaConnector();

        /// <summary>Exports the network and returns the file.</summary>
        private async Task<string> Export(string folder)
        {
            // The file name is fixed, so a second Export into the same folder overwrites the
            // first. The rollback test reads the file before that happens.
            string file = Path.Combine(folder, "plant.network.json");
            var result = await Call.Route(_connector, "ExportNetwork", new { filePath = file });
            // The whole answer is passed as the assert message, so a failure shows the route's
            // reason.
            Assert.True((bool)result["Success"], result.ToString());
            return file;
        }

        /// <summary>The exported file with IO_1's IP address and PROFINET name changed and a new IO device IO_2.</summary>
        private async Task<string> ChangedFile(string folder)
        {
            // The helper starts from the current export, so only the fields edited below differ
            // from the project.
            string file = await Export(folder);
            var network = JObject.Parse(File.ReadAllText(file));
            // IO_1 gets a new address and PROFINET name, and IO_2 is appended with only a type and
            // an interface, without modules.
            var io1 = network["devices"].Single(d => (string)d["name"] == "IO_1");
            io1["interface"]["ipAddress"] = "192.168.0.20";
            io1["interface"]["pnDeviceName"] = "io-one";
            ((JArray)network["devices"]).Add(JObject.Parse("""{ "name": "IO_2", "typeIdentifier": "OrderNumber:6ES7 155-6AU01-0BN0/V4.2", "interface": { "ipAddress": "192.168.0.11", "pnDeviceName": "io-2" } }"""));
            File.WriteAllText(file, network.ToString());
            return file;
        }

        /// <summary>The devices of a network file with their types and MRP roles, and its links.</summary>
        private static string DevicesAndLinks(string file)
        {
            var network = JObject.Parse(File.ReadAllText(file));
            // Each device becomes its name, type and MRP role, which stays empty when there is
            // none, followed by the links as raw JSON. Addresses are left out, so two files that
            // differ only in addresses compare equal.
            return string.Join(", ", network["devices"].Select(d => d["name"] + " " + d["typeIdentifier"] + " " + d["interface"]?["mrpRole"])) + " / " + network["links"];
        }

        private Node NodeOf(string device)
        {
            // Each top-level device item is searched first, then its direct children, for the
            // first network interface, and the first node of that interface is returned. This
            // reaches PLC_1's and IO_1's PROFINET interface items one level down; First throws
            // when no interface is found at these two levels.
            return _connector.Service.FindDevice(device).DeviceItems.SelectMany(i => i.DeviceItems.Prepend(i))
                .Select(i => i.GetService<Siemens.Engineering.HW.Features.NetworkInterface>()).First(n => n != null).Nodes[0];
        }

        [Fact]
        public async Task ExportNetworkWritesDevicesAddressesSubnetIoSystemAndLinks()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string file = Path.Combine(folder, "plant.network.json");
            var result = await Call.Route(_connector, "ExportNetwork", new { filePath = file });
            // DeviceCount 3 is PLC_1, PLC_2 and IO_1; ModuleCount 2 matches DI_1 and DQ_1.
            Assert.Equal(3, (int)result["DeviceCount"]);
            Assert.Equal(2, (int)result["ModuleCount"]);

            var network = JObject.Parse(File.ReadAllText(file));
            // The subnet and the IO system are written once at the top of the file, not per
            // device.
            Assert.Equal("PN/IE_1", (string)network["subnet"]);
            Assert.Equal("PROFINET IO-System", (string)network["ioSystem"]);
            var plc = network["devices"].Single(d => (string)d["name"] == "PLC_1");
            Assert.True((bool)plc["ioController"]);
            Assert.Equal("Manager", (string)plc["interface"]["mrpRole"]);
            // DI_1's start address 0 becomes inputAddress because its IoType is Input, and DQ_1's
            // 10 becomes outputAddress.
            Assert.Equal(0, (int)plc["modules"].Single()["inputAddress"]);
            var io = network["devices"].Single(d => (string)d["name"] == "IO_1");
            Assert.Equal("192.168.0.10", (string)io["interface"]["ipAddress"]);
            Assert.Equal(1, (int)io["interface"]["pnDeviceNumber"]);
            Assert.Equal(10, (int)io["modules"].Single()["outputAddress"]);
            var link = network["links"].Single();
            // The single link comes from IO_1's Port_1 partner "PLC_1/Port_2". It is written from
            // PLC_1's side as port 2 to IO_1 port 1, with ports given by their position numbers.
            Assert.Equal(new[] { "PLC_1", "2", "IO_1", "1" }, new[] { link["device"], link["port"], link["partner"], link["partnerPort"] }.Select(t => (string)t));
        }

        [Fact]
        public async Task ImportDryRunListsThePlannedStepsAndChangesNothing()
        {
            string file = await ChangedFile(await Call.Connect(_connector, ProjectXml));
            // A dry run only lists steps, each naming the device and the old and new value; IO_2
            // must not exist afterwards.
            var result = await Call.Route(_connector, "ImportNetworkFileToTia", new { filePath = file, dryRun = true });
            Assert.True((bool)result["DryRun"]);
            var steps = result["Steps"].Select(s => (string)s).ToList();
            Assert.Contains("create IO_2 (OrderNumber:6ES7 155-6AU01-0BN0/V4.2)", steps);
            Assert.Contains("IO_1: SetIpAddress 192.168.0.10 -> 192.168.0.20", steps);
            Assert.Null(_connector.Service.FindDevice("IO_2"));
        }

        [Fact]
        public async Task ImportWritesAddressesNamesAndNewDevices()
        {
            string file = await ChangedFile(await Call.Connect(_connector, ProjectXml));
            // Into an empty project: the same devices, links and MRP roles come back.
            var fresh = new TiaConnector();
            // The second connector gets a temporary folder of its own, holding an empty project.
            string folder = await Call.Connect(fresh, """<Project Name="Fresh"/>""");
            // Export always uses _connector, so this writes the Plant network, not the empty one,
            // into fresh's folder as the import input.
            string exported = await Export(folder);
            var imported = await Call.Route(fresh, "ImportNetworkFileToTia", new { filePath = exported });
            Assert.True((bool)imported["Success"], imported.ToString());
            // The re-export uses another file name, so it does not overwrite the Plant export it
            // is compared against.
            string again = Path.Combine(folder, "fresh.network.json");
            await Call.Route(fresh, "ExportNetwork", new { filePath = again });
            Assert.Equal(DevicesAndLinks(exported), DevicesAndLinks(again));

            // Then the edited file goes into the Plant project: IO_1 is updated in place and IO_2
            // is created on the file's subnet.
            var result = await Call.Route(_connector, "ImportNetworkFileToTia", new { filePath = file });
            Assert.True((bool)result["Success"], result.ToString());
            Assert.Equal("192.168.0.20", NodeOf("IO_1").Address);
            Assert.Equal("io-one", NodeOf("IO_1").PnDeviceName);
            Assert.Equal(("192.168.0.11", "PN/IE_1"), (NodeOf("IO_2").Address, NodeOf("IO_2").ConnectedSubnet.Name));
        }

        [Fact]
        public async Task ImportFailingMidwayLeavesTheProjectAsItWas()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            // This is read now because ChangedFile below overwrites plant.network.json with the
            // edited copy.
            string before = File.ReadAllText(await Export(folder));
            string file = await ChangedFile(folder);
            var network = JObject.Parse(File.ReadAllText(file));
            // An MRP role on IO_1, whose interface has no MRP owner in ProjectXml, makes the
            // import fail, and the message must end by saying that nothing was changed.
            network["devices"].Single(d => (string)d["name"] == "IO_1")["interface"]["mrpRole"] = "Client";
            File.WriteAllText(file, network.ToString());
            var result = await Call.Route(_connector, "ImportNetworkFileToTia", new { filePath = file });
            Assert.EndsWith("IO_1 does not support media redundancy (MRP) - nothing was changed in TIA Portal (rolled back).", (string)result["Message"]);
            // A new export equal to the first one shows that the project carries none of the
            // file's changes: not the address, not the name, not IO_2.
            Assert.Equal(before, File.ReadAllText(await Export(folder)));
        }

        [Fact]
        public async Task ImportRefusesAnInvalidIpAddress()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string file = Path.Combine(folder, "bad.network.json");
            // The last octet, 300, is above 255. The file names only IO_1's address, and the route
            // must refuse it and keep 192.168.0.10.
            File.WriteAllText(file, """{ "format": "pelsaro.tia-network", "devices": [ { "name": "IO_1", "interface": { "ipAddress": "192.168.0.300" } } ] }""");
            var result = await Call.Route(_connector, "ImportNetworkFileToTia", new { filePath = file });
            Assert.False((bool)result["Success"]);
            Assert.Contains("\"192.168.0.300\" is not an IPv4 address", (string)result["Message"]);
            Assert.Equal("192.168.0.10", NodeOf("IO_1").Address);
        }

        [Fact]
        public async Task HwdDocumentsExportedAndImportedIntoAnotherProject()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            // The document is written as Plant.yml in saveDirectory and covers all three devices.
            var export = await Call.Route(_connector, "ExportHwdDocuments", new { saveDirectory = folder, documentName = "Plant" });
            Assert.Equal(3, (int)export["deviceCount"]);
            Assert.True((bool)export["hardwareLockSaved"]);

            var other = new TiaConnector();
            // The target project already has a device named PLC_1, so only PLC_2 and IO_1 are
            // created, and PLC_1 is reported as skipped.
            await Call.Connect(other, """<Project Name="Other"><Device Name="PLC_1"/></Project>""");
            var import = await Call.Route(other, "ImportHwdDocuments", new { documentPath = Path.Combine(folder, "Plant.yml") });
            Assert.True((bool)import["success"]);
            Assert.Equal(2, (int)import["createdDevices"]);
            Assert.Contains(import["messages"], m => ((string)m["message"]).StartsWith("Device 'PLC_1' skipped"));
            // IO_1's first device item takes its type from the document.
            Assert.Equal("OrderNumber:6ES7 155-6AU01-0BN0/V4.2", other.Service.FindDevice("IO_1").DeviceItems[0].TypeIdentifier);
        }

        [Fact]
        public async Task WinccTagsOfAPlcExportedAndADeviceWithoutPlcRefused()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string file = Path.Combine(folder, "scada", "PLC_1.xml");
            // PLC_1's tags are read from its PlcSoftware service; the tag Start appears with its
            // data type, address and table Motors.
            var result = await Call.Route(_connector, "ExportWinccTags", new { deviceName = "PLC_1", exportFilePath = file });
            Assert.True((bool)result["success"], result.ToString());
            Assert.Equal("PlcSoftware", (string)result["serviceOwner"]);
            Assert.Contains("<Tag Name=\"Start\" DataType=\"Bool\" Address=\"%I0.0\" TagTable=\"Motors\" />", File.ReadAllText(file));

            // IO_1 has no PLC software, so the same route answers with an error, under the key
            // Error with a capital E, unlike success above.
            var refused = await Call.Route(_connector, "ExportWinccTags", new { deviceName = "IO_1", exportFilePath = file });
            Assert.Equal("PLC software not found", (string)refused["Error"]);
        }
    }
}
