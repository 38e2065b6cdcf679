/*
 * Tests the unit routes of the wrapper against a project built from XML that holds one PLC unit,
 * Line1, and one safety unit, Guard. Each test first calls Connect, which sets _dir; Write and
 * Dispose depend on that directory. A test calls a route by name with an anonymous parameter
 * object, then checks the returned JSON together with the unit group or the files on disk. xUnit
 * creates a new instance for each test, so every test gets its own connector and directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Units;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class UnitRouteTests : IDisposable
    {
        /// <summary>
        /// Line1 holds two blocks (Pump at the root, Open inside user group Valves), one data type
        /// and one tag table with a single tag, while Guard is empty; these are the counts
        /// ListUnits reports as "2 1 1" and "0 0 0".
        /// </summary>
        private const string ProjectXml = """
            <Project Name="Plant"><Device Name="PLC_1"><DeviceItem Name="PLC_1" Classification="CPU"><PlcSoftware Name="PLC_1">
              <PlcUnitProvider><UnitGroup>
                <PlcUnit Name="Line1" Author="Ann" Comment="Filling">
                  <BlockGroup><FB Name="Pump"/><PlcBlockUserGroup Name="Valves"><FC Name="Open"/></PlcBlockUserGroup></BlockGroup>
                  <TypeGroup><PlcType Name="PumpData"/></TypeGroup>
                  <TagTableGroup><PlcTagTable Name="IO"><PlcTag Name="Start" DataTypeName="Bool" LogicalAddress="%I0.0"/></PlcTagTable></TagTableGroup>
                </PlcUnit>
                <SafetyUnit Name="Guard"/>
              </UnitGroup></PlcUnitProvider>
            </PlcSoftware></DeviceItem></Device></Project>
            """;

        private readonly TiaConnector _connector = new TiaConnector();
        /// <summary>
        /// Holds the directory returned by Call.Connect; Write and Dispose resolve paths against
        /// it.
        /// </summary>
        private string _dir;

        /// <summary>
        /// Recursively removes the connection directory, including every export and file the test
        /// wrote under it.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Returns the unit group of PLC_1's software, so tests can inspect units after a route has
        /// changed them.
        /// </summary>
        private async Task<PlcUnitGroup> Connect()
        {
            _dir = await Call.Connect(_connector, ProjectXml);
            return _connector.Service.GetPlcSoftware(_connector.Service.FindDevice("PLC_1")).GetService<PlcUnitProvider>().UnitGroup;
        }

        /// <summary>
        /// Resolves relativePath under _dir, creates any missing parent folders, overwrites the
        /// file and returns its full path.
        /// </summary>
        private string Write(string relativePath, string text)
        {
            string path = Path.Combine(_dir, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task ListUnitsGivesBothUnitsWithKindAndCounts()
        {
            await Connect();
            var result = await Call.Route(_connector, "ListUnits", new { deviceName = "PLC_1" });
            Assert.True((bool)result["CanExport"]);
            // Guard has no author, so the interpolation leaves two spaces after "safety"; PLC
            // units are expected before safety units.
            Assert.Equal(new[] { "Line1 plc Ann 2 1 1", "Guard safety  0 0 0" },
                result["Units"].Select(u => $"{u["Name"]} {u["Kind"]} {u["Author"]} {u["Blocks"]} {u["Udts"]} {u["TagTables"]}"));
        }

        [Fact]
        public async Task ExportUnitsWritesPartFoldersAndLeavesUnchangedHeaderAlone()
        {
            await Connect();
            string unit = Path.Combine(_dir, "Out", "Units", "Line1");
            var first = await Call.Route(_connector, "ExportUnits", new { deviceName = "PLC_1", outputPath = Path.Combine(_dir, "Out"), generateXlsx = true });
            // Four matches Line1's two blocks, one type and one tag table.
            Assert.Equal(new[] { 2, 4, 0 }, new[] { "Units", "Blocks", "Warnings" }.Select(key => (int)first[key]));
            // Paths are relative to Line1's folder; IO.xlsx exists only because generateXlsx is
            // true, and "../Guard" checks that the safety unit gets a sibling folder.
            Assert.All(new[] { "Program blocks/Pump.xml", "Program blocks/Valves/Open.xml", "PLC data types/PumpData.xml", "PLC tags/IO.xml", "PLC tags/IO.xlsx", "../Guard/_unit.json" },
                file => Assert.True(File.Exists(Path.Combine(unit, file)), file));
            Assert.Equal("Filling", (string)JObject.Parse(File.ReadAllText(Path.Combine(unit, "_unit.json")))["comment"]);
            string header = File.ReadAllText(Path.Combine(unit, "_unit.json"));
            // A second export with nothing changed counts no blocks and must leave the header
            // byte-identical.
            var second = await Call.Route(_connector, "ExportUnits", new { deviceName = "PLC_1", outputPath = Path.Combine(_dir, "Out") });
            Assert.Equal(new[] { 0, 4 }, new[] { "Blocks", "Warnings" }.Select(key => (int)second[key]));
            Assert.Equal(header, File.ReadAllText(Path.Combine(unit, "_unit.json")));
        }

        [Fact]
        public async Task ExportUnitWritesOnlyTheNamedUnit()
        {
            await Connect();
            // The kind parameter chooses between PLC and safety units, so asking for Guard as
            // "plc" below fails.
            var result = await Call.Route(_connector, "ExportUnit", new { deviceName = "PLC_1", unitName = "Guard", kind = "safety", outputPath = Path.Combine(_dir, "Out") });
            Assert.Equal("safety", (string)result["Kind"]);
            Assert.Equal(new[] { "Guard" }, Directory.GetDirectories(Path.Combine(_dir, "Out", "Units")).Select(Path.GetFileName));
            var missing = await Call.Route(_connector, "ExportUnit", new { deviceName = "PLC_1", unitName = "Guard", kind = "plc", outputPath = Path.Combine(_dir, "Out") });
            Assert.False((bool)missing["Success"]);
        }

        [Fact]
        public async Task ImportUnitCreatesUnitWithAttributesBlocksTypesAndTagsFromXmlAndXlsx()
        {
            var units = await Connect();
            string folder = Path.Combine(_dir, "Units", "Line1");
            // With outputPath set to _dir, the unit lands in the folder computed above.
            await Call.Route(_connector, "ExportUnit", new { deviceName = "PLC_1", unitName = "Line1", outputPath = _dir, generateXlsx = true });
            // Renaming the header to Line2 makes the import create a new unit next to Line1 and
            // not overwrite it.
            Write("Units/Line1/_unit.json", """{ "name": "Line2", "kind": "plc", "author": "Bob", "comment": "Packing" }""");
            // With IO.xml deleted, the tag table can only be rebuilt from the exported xlsx.
            File.Delete(Path.Combine(folder, "PLC tags", "IO.xml"));
            Write("Units/Line1/PLC data types/Box.udt", "TYPE \"Box\"\nVERSION : 0.1\n   STRUCT\n      Size : Int;\n   END_STRUCT;\n\nEND_TYPE\n");
            var result = await Call.Route(_connector, "ImportUnit", new { deviceName = "PLC_1", unitFolder = folder });
            // The five successes are Pump, Open, PumpData, Box and IO.
            Assert.Equal(new[] { 5, 0, 0 }, new[] { "succeeded", "failed", "skipped" }.Select(key => (int)result[key]));
            var unit = units.Units.Find("Line2");
            Assert.Equal("Bob Packing", unit.Author + " " + unit.Comment);
            Assert.NotNull(unit.BlockGroup.Blocks.Find("Pump"));
            Assert.NotNull(unit.BlockGroup.Groups.Find("Valves").Blocks.Find("Open"));
            Assert.Equal(new[] { "Box", "PumpData" }, unit.TypeGroup.Types.Select(t => t.Name));
            Assert.Equal("Start Bool %I0.0", unit.TagTableGroup.TagTables.Find("IO").Tags.Select(t => t.Name + " " + t.DataTypeName + " " + t.LogicalAddress).Single());

            // Round trip: the exported units, imported into an empty project, export to the same files.
            string output = Path.Combine(_dir, "Out");
            await Call.Route(_connector, "ExportUnits", new { deviceName = "PLC_1", outputPath = output });
            // The Box type imported from the .udt source is exported as XML with its Size member.
            Assert.Contains("<Member Name=\"Size\" Datatype=\"Int\" />", File.ReadAllText(Path.Combine(output, "Units", "Line2", "PLC data types", "Box.xml")));
            // Reconnects to a project with no units; the new directory is deleted at once because
            // the exported files stay under the first _dir.
            string emptyDir = await Call.Connect(_connector, "<Project Name=\"Plant\"><Device Name=\"PLC_1\"><DeviceItem Name=\"PLC_1\" Classification=\"CPU\"><PlcSoftware Name=\"PLC_1\"/></DeviceItem></Device></Project>");
            Directory.Delete(emptyDir, true);
            // Imports each exported folder (Guard, Line1, Line2) into the empty project.
            foreach (string exported in Directory.GetDirectories(Path.Combine(output, "Units")))
                Assert.True((bool)(await Call.Route(_connector, "ImportUnit", new { deviceName = "PLC_1", unitFolder = exported }))["success"]);
            var again = await Call.Route(_connector, "ExportUnits", new { deviceName = "PLC_1", outputPath = output });
            // The three units re-export with no blocks counted against the files written before
            // the round trip.
            Assert.Equal(new[] { 3, 0, 9 }, new[] { "Units", "Blocks", "Warnings" }.Select(key => (int)again[key]));
            // The unit group is read again because units still refers to the first project.
            unit = _connector.Service.GetPlcSoftware(_connector.Service.FindDevice("PLC_1")).GetService<PlcUnitProvider>().UnitGroup.Units.Find("Line1");
            Assert.Equal("Start Bool %I0.0", unit.TagTableGroup.TagTables.Find("IO").Tags.Select(t => t.Name + " " + t.DataTypeName + " " + t.LogicalAddress).Single());
        }

        [Fact]
        public async Task DeleteOrphanedUnitsListsThemInDryRunAndDeletesThemOtherwise()
        {
            var units = await Connect();
            // Any project unit not named in localUnitFolders counts as orphaned, so only Guard is
            // listed; dryRun reports it without deleting.
            var dry = await Call.Route(_connector, "DeleteOrphanedUnits", new { deviceName = "PLC_1", localUnitFolders = new[] { "Line1" }, dryRun = true });
            Assert.Equal(new[] { "Guard" }, dry["deleted"].Select(n => (string)n));
            Assert.Single(units.SafetyUnits);
            var real = await Call.Route(_connector, "DeleteOrphanedUnits", new { deviceName = "PLC_1", localUnitFolders = new[] { "Line1" } });
            Assert.Equal(1, (int)real["deletedCount"]);
            Assert.Empty(units.SafetyUnits);
            Assert.Single(units.Units);
        }

        [Fact]
        public async Task DeleteOrphanedUnitsRefusesAnEmptyLocalList()
        {
            var units = await Connect();
            // An empty list would make every unit an orphan, so the route deletes nothing and
            // returns a warning.
            var result = await Call.Route(_connector, "DeleteOrphanedUnits", new { deviceName = "PLC_1", localUnitFolders = new string[0] });
            Assert.Equal(0, (int)result["deletedCount"]);
            Assert.NotEmpty(result["warnings"]);
            Assert.Equal(2, units.Units.Count + units.SafetyUnits.Count);
        }

        [Fact]
        public async Task DeleteOrphanedUnitItemsListsThemInDryRunAndRemovesThemOtherwise()
        {
            var units = await Connect();
            // Builds a local Line1 folder that contains Pump, a type named Other and IO, but no
            // Valves group and no PumpData.
            Write("Line1/_unit.json", """{ "name": "Line1", "kind": "plc" }""");
            Write("Line1/Program blocks/Pump.xml", "<Document/>");
            Write("Line1/PLC data types/Other.udt", "");
            Write("Line1/PLC tags/IO.xml", "<Document/>");
            var parameters = new { deviceName = "PLC_1", unitFolder = Path.Combine(_dir, "Line1"), dryRun = true };
            var dry = await Call.Route(_connector, "DeleteOrphanedUnitItems", parameters);
            // Valves is reported as a whole folder and not as its Open block; Other.udt, which has
            // no project counterpart, is not reported.
            Assert.Equal(new[] { "Program blocks/Valves" }, dry["folders"].Select(n => (string)n));
            Assert.Equal(new[] { "PumpData" }, dry["udts"].Select(n => (string)n));
            Assert.Equal(2, (int)dry["totalCount"]);
            var line1 = units.Units.Find("Line1");
            // The dry run left PumpData in place.
            Assert.Single(line1.TypeGroup.Types);
            // The with expression copies the anonymous parameters, changing only dryRun.
            var real = await Call.Route(_connector, "DeleteOrphanedUnitItems", parameters with { dryRun = false });
            Assert.Equal(2, (int)real["totalCount"]);
            Assert.Empty(line1.TypeGroup.Types);
            // Removing the Valves group also removes its Open block, while the Pump block, which
            // the local folder keeps, remains.
            Assert.Empty(line1.BlockGroup.Groups);
            Assert.NotNull(line1.BlockGroup.Blocks.Find("Pump"));
        }
    }
}
