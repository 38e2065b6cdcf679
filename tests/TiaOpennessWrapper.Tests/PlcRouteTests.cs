/*
 * Drives the PLC export and import routes against a project built from an XML description,
 * checking both the route counters and the live PLC software objects. Each test calls Connect
 * first. It writes the project XML into the test's temp folder, routes Connect to it and returns
 * the PLC_1 software, and Dispose deletes that folder afterwards. Helpers build SCL type sources,
 * minimal SimaticML documents and an xlsx tag table as import input. The tests fix several
 * behaviours: folders map to groups, existing objects are skipped or overwritten, identical files
 * are counted as unchanged on re-export, orphans are deleted, and imports of more than ten objects
 * are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Siemens.Engineering.SW;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class PlcRouteTests : IDisposable
    {
        /// <summary>
        /// The PLC holds two text lists, one of them empty, a technology object at the root and one
        /// in the Axes group, a Valve type, and FC_Belt inside the Conveyors block group; the
        /// counts asserted below are counted against these objects.
        /// </summary>
        private const string ProjectXml = """
            <Project Name="Plant"><Device Name="PLC_1"><DeviceItem Name="PLC_1" Classification="CPU"><PlcSoftware Name="PLC_1">
              <PlcAlarmTextlistGroup>
                <PlcAlarmUserTextlist Name="States"><PlcAlarmUserTextlistEntry Value="0" Text="Off"/><PlcAlarmUserTextlistEntry Value="1" Text="On"/></PlcAlarmUserTextlist>
                <PlcAlarmUserTextlist Name="Empty"/>
              </PlcAlarmTextlistGroup>
              <TechnologicalObjectGroup>
                <TechnologicalInstanceDB Name="Pid1" InstanceOfName="PID_Compact"/>
                <TechnologicalInstanceDBUserGroup Name="Axes"><TechnologicalInstanceDB Name="Axis1" InstanceOfName="TO_PositioningAxis"/></TechnologicalInstanceDBUserGroup>
              </TechnologicalObjectGroup>
              <TypeGroup><PlcType Name="Valve"/></TypeGroup>
              <BlockGroup><PlcBlockUserGroup Name="Conveyors"><FC Name="FC_Belt"/></PlcBlockUserGroup></BlockGroup>
            </PlcSoftware></DeviceItem></Device></Project>
            """;

        /// <summary>
        /// Created when the test instance is built and deleted recursively in Dispose, so each test
        /// writes only into its own folder.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("plc-routes-").FullName;
        private readonly TiaConnector _connector = new TiaConnector();

        public void Dispose() => Directory.Delete(_dir, true);

        private async Task<PlcSoftware> Connect()
        {
            string projectPath = Write("Plant.xml", ProjectXml);
            await Call.Route(_connector, "Connect", new { projectPath });
            // The returned PlcSoftware is the same object the routes change, so later asserts read
            // imported objects straight from it.
            return _connector.Service.GetPlcSoftware(_connector.Service.FindDevice("PLC_1"));
        }

        /// <summary>
        /// Writes text at a path under the test folder, creating missing parent folders first, and
        /// returns the full path.
        /// </summary>
        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A minimal SCL UDT source; concatenating several of these gives one file that defines
        /// several types.
        /// </summary>
        private static string TypeSource(string name) => $"TYPE \"{name}\"\nVERSION : 0.1\n   STRUCT\n      Speed : Real;\n   END_STRUCT;\n\nEND_TYPE\n";

        /// <summary>
        /// A minimal SimaticML document whose root element type decides what kind of object an
        /// import creates.
        /// </summary>
        private static string SimaticMl(string root, string name) =>
            $"<Document><Engineering version=\"V18\"/><{root} ID=\"0\"><AttributeList><Name>{name}</Name></AttributeList></{root}></Document>";

        [Fact]
        public async Task ExportPlcAlarmTextListsWritesListsAndCountsTheFailedOne()
        {
            await Connect();
            string exportPath = Path.Combine(_dir, "TextLists");
            var first = await Call.Route(_connector, "ExportPlcAlarmTextLists", new { deviceName = "PLC_1", exportPath });
            // First export: of the two lists States is written and Empty fails with a no entries
            // message, giving Total 2, Successful 1, Errors 1, Unchanged 0.
            Assert.Equal(new[] { 2, 1, 1, 0 }, new[] { "Total", "Successful", "Errors", "Unchanged" }.Select(key => (int)first[key]));
            Assert.Contains("Off", File.ReadAllText(Path.Combine(exportPath, "States.s7tl")));
            Assert.Contains(first["Messages"], m => (string)m["type"] == "error" && ((string)m["details"]).Contains("no entries"));
            // Exporting again into the same folder finds States.s7tl identical, so it counts as
            // Unchanged instead of Successful, while Empty still fails.
            var second = await Call.Route(_connector, "ExportPlcAlarmTextLists", new { deviceName = "PLC_1", exportPath });
            Assert.Equal(new[] { 2, 0, 1, 1 }, new[] { "Total", "Successful", "Errors", "Unchanged" }.Select(key => (int)second[key]));
        }

        [Fact]
        public async Task ExportTechnologyObjectsWritesGroupFoldersKeepsUnchangedAndDeletesOrphans()
        {
            await Connect();
            string folder = Path.Combine(_dir, "Export", "Technology objects");
            var first = await Call.Route(_connector, "ExportTechnologyObjects", new { deviceName = "PLC_1", exportPath = Path.Combine(_dir, "Export") });
            // Both instance DBs are exported, Axis1 into a subfolder named after its group Axes.
            Assert.Equal(2, (int)first["exportedInstanceDB"]);
            Assert.True(File.Exists(Path.Combine(folder, "Pid1.xml")) && File.Exists(Path.Combine(folder, "Axes", "Axis1.xml")));
            // A stray file and a file in a folder with no matching group are planted before the
            // second export.
            Write("Export/Technology objects/Old.xml", "<Document/>");
            Write("Export/Technology objects/Gone/Axis7.xml", "<Document/>");
            var second = await Call.Route(_connector, "ExportTechnologyObjects", new { deviceName = "PLC_1", exportPath = Path.Combine(_dir, "Export"), deleteOrphanedFolders = true });
            // With deleteOrphanedFolders true both existing files are skipped as unchanged, and
            // the planted file and folder are removed.
            Assert.Equal(new[] { 0, 2, 0 }, new[] { "exportedInstanceDB", "skippedInstanceDB", "errorCount" }.Select(key => (int)second[key]));
            Assert.False(File.Exists(Path.Combine(folder, "Old.xml")) || Directory.Exists(Path.Combine(folder, "Gone")));
        }

        [Fact]
        public async Task ImportXmlFolderToTiaImportsTechnologyObjectUdtSourceAndBlockIntoGroups()
        {
            PlcSoftware plc = await Connect();
            // A subfolder under Technology objects becomes a technology object group, a .udt file
            // becomes a type, and another subfolder becomes a block group.
            Write("In/Technology objects/Loops/Pid9.xml", SimaticMl("SW.TechnologicalObjects.TechnologicalInstanceDB", "Pid9"));
            Write("In/Motor.udt", TypeSource("Motor"));
            Write("In/Motors/FB_Motor.xml", SimaticMl("SW.Blocks.FB", "FB_Motor"));
            var result = await Call.Route(_connector, "ImportXmlFolderToTia", new { deviceName = "PLC_1", folderPath = Path.Combine(_dir, "In") });
            Assert.Equal(new[] { 3, 0, 0 }, new[] { "successCount", "skippedCount", "errorCount" }.Select(key => (int)result[key]));
            Assert.NotNull(plc.TechnologicalObjectGroup.Groups.Find("Loops").TechnologicalObjects.Find("Pid9"));
            Assert.NotNull(plc.TypeGroup.Types.Find("Motor"));
            Assert.NotNull(plc.BlockGroup.Groups.Find("Motors").Blocks.Find("FB_Motor"));
        }

        [Fact]
        public async Task ImportXmlFileToTiaKeepsExistingObjectUnlessOverwrite()
        {
            PlcSoftware plc = await Connect();
            var valve = plc.TypeGroup.Types.Find("Valve");
            // Valve already exists, so with overwrite false the import counts as skipped and the
            // original object stays in place.
            var parameters = new { deviceName = "PLC_1", xmlFilePath = Write("Valve.udt", TypeSource("Valve")), overwrite = false };
            var kept = await Call.Route(_connector, "ImportXmlFileToTia", parameters);
            Assert.Equal(1, (int)kept["skippedCount"]);
            Assert.Same(valve, plc.TypeGroup.Types.Find("Valve"));
            // With overwrite true the import replaces Valve with a new object rather than adding a
            // second type.
            var replaced = await Call.Route(_connector, "ImportXmlFileToTia", parameters with { overwrite = true });
            Assert.Equal(1, (int)replaced["successCount"]);
            Assert.NotSame(valve, plc.TypeGroup.Types.Find("Valve"));
            Assert.Single(plc.TypeGroup.Types);
            var belt = plc.BlockGroup.Groups.Find("Conveyors").Blocks;
            var original = belt.Find("FC_Belt");
            // The block is found by name inside its Conveyors group; overwriting replaces it there
            // and adds nothing to the root block group.
            var blockParameters = new { deviceName = "PLC_1", xmlFilePath = Write("FC_Belt.xml", SimaticMl("SW.Blocks.FC", "FC_Belt")), overwrite = false };
            Assert.Equal(1, (int)(await Call.Route(_connector, "ImportXmlFileToTia", blockParameters))["skippedCount"]);
            Assert.Same(original, belt.Find("FC_Belt"));
            Assert.Equal(1, (int)(await Call.Route(_connector, "ImportXmlFileToTia", blockParameters with { overwrite = true }))["successCount"]);
            Assert.NotSame(original, belt.Find("FC_Belt"));
            Assert.Empty(plc.BlockGroup.Blocks);
        }

        [Fact]
        public async Task ImportRoutesTakeOnlyTheirKindOfPathSoTheQuotaCountsWhatIsImported()
        {
            PlcSoftware plc = await Connect();
            // Eleven block files go into one folder, and eleven types are concatenated into one
            // .udt source.
            for (int i = 1; i <= 11; i++) Write($"Blocks/FB_{i}.xml", SimaticMl("SW.Blocks.FB", "FB_" + i));
            string source = string.Concat(Enumerable.Range(1, 11).Select(i => TypeSource("T" + i)));
            // Each route gets the other route's kind of path: the file route a folder and the
            // folder route a file.
            var file = await Call.Invoke(_connector, "ImportXmlFileToTia", new { deviceName = "PLC_1", xmlFilePath = Path.Combine(_dir, "Blocks") });
            var folder = await Call.Invoke(_connector, "ImportXmlFolderToTia", new { deviceName = "PLC_1", folderPath = Write("Many.udt", source) });
            // Both routes fail and import nothing, so the quota is counted only over paths of the
            // kind each route imports.
            Assert.False((bool)file["Success"] || (bool)folder["Success"]);
            Assert.Empty(plc.BlockGroup.Blocks);
            // Only the Valve from the project XML remains.
            Assert.Single(plc.TypeGroup.Types);
        }

        [Fact]
        public async Task ImportXlsxFileToTiaCreatesTagTableWithItsTags()
        {
            PlcSoftware plc = await Connect();
            string xlsxFilePath = WriteTagTable("Pumps.xlsx");
            var result = await Call.Route(_connector, "ImportXlsxFileToTia", new { deviceName = "PLC_1", xlsxFilePath });
            Assert.True((bool)result["success"]);
            var tags = plc.TagTableGroup.TagTables.Find("Pumps").Tags;
            // Tags come back in sheet row order, each built from the Name, Data Type and Logical
            // Address columns.
            Assert.Equal(new[] { "Pump1_On Bool %Q0.0", "Pump1_Speed Int %IW2" }, tags.Select(t => t.Name + " " + t.DataTypeName + " " + t.LogicalAddress));
        }

        [Fact]
        public async Task ImportXlsxFolderToTiaPutsTablesIntoTheGroupsOfTheirFolders()
        {
            PlcSoftware plc = await Connect();
            WriteTagTable("Tags/Area1/Valves.xlsx");
            var result = await Call.Route(_connector, "ImportXlsxFolderToTia", new { deviceName = "PLC_1", folderPath = Path.Combine(_dir, "Tags") });
            Assert.Equal(1, (int)result["successCount"]);
            // The Area1 subfolder becomes a tag table group that holds Valves with its two tags.
            Assert.Equal(2, plc.TagTableGroup.Groups.Find("Area1").TagTables.Find("Valves").Tags.Count);
            var again = await Call.Route(_connector, "ImportXlsxFileToTia", new { deviceName = "PLC_1", xlsxFilePath = Path.Combine(_dir, "Tags", "Area1", "Valves.xlsx") });
            // Importing the same file through the file route reports it as skipped and creates no
            // table at the root tag table group.
            Assert.True((bool)again["skipped"] && plc.TagTableGroup.TagTables.Count == 0);
        }

        [Fact]
        public async Task QuotaGateRefusesImportOfMoreThanTenObjects()
        {
            await Connect();
            string source = string.Concat(Enumerable.Range(1, 11).Select(i => TypeSource("T" + i)));
            // One file defining 11 types costs 11 objects, one over the limit of ten, so the gate
            // returns LICENSE_LIMIT_EXCEEDED.
            var result = await Call.Invoke(_connector, "ImportXmlFileToTia", new { deviceName = "PLC_1", xmlFilePath = Write("Many.udt", source) });
            Assert.Equal("LICENSE_LIMIT_EXCEEDED", (string)result["reasonCode"]);
        }

        private string WriteTagTable(string relativePath)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var book = new XLWorkbook();
            var sheet = book.AddWorksheet("PLC Tags");
            // A header row followed by two tag rows, written to a sheet named PLC Tags with
            // 1-based row and column indices.
            string[][] rows = [["Name", "Data Type", "Logical Address"], ["Pump1_On", "Bool", "%Q0.0"], ["Pump1_Speed", "Int", "%IW2"]];
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < 3; c++) sheet.Cell(r + 1, c + 1).Value = rows[r][c];
            book.SaveAs(path);
            return path;
        }
    }
}
