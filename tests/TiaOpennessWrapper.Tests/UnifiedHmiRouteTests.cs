/*
 * Runs the Unified HMI routes of TiaConnector against a project with a PLC and an HMI device whose
 * software holds nested tag table groups, screens, alarms, logs and lists. ExportAllHmi writes
 * each object kind into a folder tree that mirrors the groups. The import, orphan-deletion and
 * folder-creation routes read that tree back and compare it with the HMI software. Runs with
 * previewOnly report what would change without changing the model. The SVG widget test checks that
 * a second binding run keeps what the first one created.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class UnifiedHmiRouteTests
    {
        /// <summary>
        /// Tag tables sit at three depths (root, Line1, Line1/Old) and screens at two, so exported
        /// paths and orphan checks have to follow nested groups.
        /// </summary>
        private const string ProjectXml = """
            <Project Name="Plant">
              <Device Name="PLC_1"><DeviceItem Name="PLC_1" Classification="CPU"><PlcSoftware Name="PLC_1"/></DeviceItem></Device>
              <Device Name="HMI_1">
                <DeviceItem Name="HMI_RT_1">
                  <HmiSoftware Name="HMI_RT_1">
                    <HmiConnection Name="HMI_Connection_1" Partner="PLC_1"/>
                    <HmiTagTable Name="Default tag table"/>
                    <HmiTagTableGroup Name="Line1">
                      <HmiTagTable Name="Motors">
                        <HmiTag Name="Speed" Connection="HMI_Connection_1" PlcTag="Motor.Speed"/>
                        <HmiTag Name="Run" Connection="HMI_Connection_1" PlcTag="Motor.Run"/>
                      </HmiTagTable>
                      <HmiTagTableGroup Name="Old"><HmiTagTable Name="Pumps"/></HmiTagTableGroup>
                    </HmiTagTableGroup>
                    <HmiScreen Name="Main" Width="1280" Height="800"/>
                    <HmiScreenGroup Name="Legacy"><HmiScreen Name="Overview" Width="1280" Height="800"/></HmiScreenGroup>
                    <HmiDiscreteAlarm Name="MotorFault"/>
                    <HmiAnalogAlarm Name="SpeedHigh"/>
                    <HmiAlarmClass Name="Errors"/>
                    <HmiAlarmLog Name="AlarmLog1"/>
                    <HmiTextList Name="States"/>
                    <HmiGraphicList Name="Icons"/>
                  </HmiSoftware>
                </DeviceItem>
              </Device>
            </Project>
            """;

        private readonly TiaConnector _connector = new TiaConnector();


        [Fact]
        public async Task ExportAllWritesObjectsFilesAndAnEditedTagTableImportsBack()
        {
            // Export files go into an HMI_1 subfolder of the folder returned by Connect.
            string folder = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            var export = await Call.Route(_connector, "ExportAllHmi", new { deviceName = "HMI_1", exportPath = folder });
            Assert.True((bool)export["success"], export.ToString());
            // Eleven objects are counted as exported for this device.
            Assert.Equal(11, (int)export["successCount"]);
            // Tag tables land in folders matching their groups, for example Pumps under Line1/Old,
            // while other kinds go to fixed per-kind files.
            foreach (string file in new[] { "HMI Tags/Default tag table.json", "HMI Tags/Line1/Old/Pumps.json", "Connections/Connections.json", "Logs/Alarm logs.json",
                "Alarms/Alarm classes.json", "Alarms/Discrete alarms.json", "Alarms/Analog alarms.json", "Runtime settings.json", "Text and graphic lists/GraphicLists.hmi.yml" })
                Assert.True(File.Exists(Path.Combine(folder, file)), file);
            string motors = Path.Combine(folder, "HMI Tags", "Line1", "Motors.json");
            // Each exported file records the name of the device it came from.
            Assert.Equal("HMI_1", (string)JObject.Parse(File.ReadAllText(motors))["device"]);

            // Only the Speed tag's PlcTag changes, so of the six attributes compared one is
            // written and five count as unchanged.
            File.WriteAllText(motors, File.ReadAllText(motors).Replace("Motor.Speed", "Motor.Rpm"));
            var import = await Call.Route(_connector, "ImportUnifiedHmiFileToTia", new { deviceName = "HMI_1", filePath = motors });
            Assert.True((bool)import["success"], import.ToString());
            Assert.Equal(1, (int)import["attributesWritten"]);
            Assert.Equal(5, (int)import["attributesUnchanged"]);
            Assert.Equal("Motor.Rpm", HmiExport.HmiLookup.FindHmiSoftware(_connector.Service.FindDevice("HMI_1")).Tags.Find("Speed").PlcTag);
        }

        [Fact]
        public async Task ImportOfANewTagTableCreatesItInItsGroups()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string file = Path.Combine(folder, "Valves.json");
            // The format, kind and name fields mark the file as the Valves tag table, and
            // groupPath names a Line2 group that the project does not yet have.
            File.WriteAllText(file, """
                { "format": "pelsaro.wincc-unified.objects", "formatVersion": 1, "kind": "TagTable", "name": "Valves", "groupPath": [ "Line2" ],
                  "items": [ { "$type": "Siemens.Engineering.HmiUnified.HmiTags.HmiTag", "rw": { "Name": "V1", "Connection": "HMI_Connection_1", "PlcTag": "V1.Open" } },
                             { "$type": "Siemens.Engineering.HmiUnified.HmiTags.HmiTag", "rw": { "Name": "V2", "Connection": "HMI_Connection_1", "PlcTag": "2024-05-01T06:00:00" } } ] }
                """);
            var import = await Call.Route(_connector, "ImportUnifiedHmiFileToTia", new { deviceName = "HMI_1", filePath = file });
            // Two objects are reported as created, and the table is found under the new Line2
            // group.
            Assert.Equal(2, (int)import["objectsCreated"]);
            var software = HmiExport.HmiLookup.FindHmiSoftware(_connector.Service.FindDevice("HMI_1"));
            Assert.Equal("V1.Open", software.TagTableGroups.Find("Line2").TagTables.Find("Valves").Tags.Find("V1").PlcTag);
            // V2's date-time-shaped PlcTag must come back as the same text, not reformatted as a
            // date.
            Assert.Equal("2024-05-01T06:00:00", software.TagTableGroups.Find("Line2").TagTables.Find("Valves").Tags.Find("V2").PlcTag);
        }

        [Fact]
        public async Task DeleteOrphansPreviewsThenDeletesWhatHasNoFile()
        {
            string folder = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            await Call.Route(_connector, "ExportAllHmi", new { deviceName = "HMI_1", exportPath = folder });
            // Deleting the Old folder and renaming MotorFault in the alarms file leaves three
            // model objects with no file entry: the alarm, the Pumps table and its Old group.
            Directory.Delete(Path.Combine(folder, "HMI Tags", "Line1", "Old"), true);
            string alarms = Path.Combine(folder, "Alarms", "Discrete alarms.json");
            File.WriteAllText(alarms, File.ReadAllText(alarms).Replace("MotorFault", "Other"));
            string[] orphans = { "Discrete alarm MotorFault", "Tag table Line1/Old/Pumps", "Tag table group Line1/Old" };

            // With previewOnly true the three orphans are listed and willDelete is set, but the
            // model is not changed yet.
            var preview = await Call.Route(_connector, "DeleteOrphanedHmiObjects", new { deviceName = "HMI_1", folder, previewOnly = true });
            Assert.True((bool)preview["willDelete"]);
            Assert.Equal(orphans.OrderBy(o => o), preview["orphans"].Select(o => (string)o).OrderBy(o => o));

            // The real run deletes all three, and the lookups afterwards find neither MotorFault
            // nor the Old group.
            var deleted = await Call.Route(_connector, "DeleteOrphanedHmiObjects", new { deviceName = "HMI_1", folder, previewOnly = false });
            Assert.True((bool)deleted["ok"], deleted.ToString());
            Assert.Equal(3, (int)deleted["count"]);
            var software = HmiExport.HmiLookup.FindHmiSoftware(_connector.Service.FindDevice("HMI_1"));
            Assert.Null(software.DiscreteAlarms.Find("MotorFault"));
            Assert.Null(software.TagTableGroups.Find("Line1").Groups.Find("Old"));
        }

        [Fact]
        public async Task CreateFoldersPreviewsThenCreatesScreenAndTagTableGroups()
        {
            string folder = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            // Legacy already exists as a screen group, so only Screens/Area1 and HMI
            // Tags/Line1/Sub are new; paths are reported relative to the device folder with
            // forward slashes.
            var folders = new[] { Path.Combine(folder, "Screens", "Area1"), Path.Combine(folder, "HMI Tags", "Line1", "Sub"), Path.Combine(folder, "Screens", "Legacy") };

            var preview = await Call.Route(_connector, "CreateHmiFolders", new { deviceName = "HMI_1", folders, previewOnly = true });
            Assert.Equal(new[] { "Screens/Area1", "HMI Tags/Line1/Sub" }, preview["created"].Select(c => (string)c));
            var software = HmiExport.HmiLookup.FindHmiSoftware(_connector.Service.FindDevice("HMI_1"));
            // The preview run created no group.
            Assert.Null(software.ScreenGroups.Find("Area1"));

            var created = await Call.Route(_connector, "CreateHmiFolders", new { deviceName = "HMI_1", folders, previewOnly = false });
            Assert.Equal(2, (int)created["count"]);
            Assert.NotNull(software.ScreenGroups.Find("Area1"));
            Assert.NotNull(software.TagTableGroups.Find("Line1").Groups.Find("Sub"));
        }

        [Fact]
        public async Task BindSvgWidgetCreatesScreenWidgetTagsAndDynamizationsAndKeepsThemOnRerun()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string widget = Path.Combine(folder, "Valve.svg");
            // The SVG declares the widget name and two parameters in the hmi namespace; Position
            // is two-way.
            File.WriteAllText(widget, "<svg xmlns='http://www.w3.org/2000/svg' xmlns:hmi='" + TagTableExporter.HmiNamespaceUri + "' viewBox='0 0 132 48'>"
                + "<hmi:self name='extended.Valve' displayName='Valve'><hmi:paramDef name='Open' type='boolean'/><hmi:paramDef name='Position' type='number' two-way='true'/></hmi:self></svg>");
            // The bindings file sits beside the widget under the same base name and maps instance
            // V1's parameters to PLC tags, marking Position as out.
            File.WriteAllText(Path.Combine(folder, "Valve.bindings.json"), """
                { "widget": "extended.Valve", "parameters": [ { "name": "Position", "direction": "out" } ],
                  "instances": [ { "instance": "V1", "tags": { "Open": "DB_V1.Open", "Position": "DB_V1.Pos" } } ] }
                """);
            var bind = new { deviceName = "HMI_1", widgetFilePath = widget };

            // The first run creates the screen, the widget item, a screen window named from widget
            // and instance, two tags and two parameter bindings, and copies the SVG under
            // UserFiles/SVGControls.
            var first = await Call.Route(_connector, "BindSvgHmiWidget", bind);
            Assert.True((bool)first["success"], first.ToString());
            Assert.True((bool)first["screenCreated"]);
            Assert.True((bool)first["widgetItemCreated"]);
            Assert.Equal("Valve_V1_Window", (string)first["screenWindow"]);
            Assert.Equal(2, (int)first["tagsBound"]);
            Assert.Equal(2, (int)first["parametersBound"]);
            Assert.Equal(0, (int)first["validationIssues"]);
            Assert.True(File.Exists(Path.Combine(folder, "UserFiles", "SVGControls", "Valve.svg")));

            // Rerunning with the same input creates no widget item and counts both tags and both
            // bindings as kept.
            var kept = await Call.Route(_connector, "BindSvgHmiWidget", bind);
            Assert.False((bool)kept["widgetItemCreated"]);
            Assert.Equal(2, (int)kept["tagsKeptManual"]);
            Assert.Equal(2, (int)kept["bindingsKept"]);

            // With isVisible false, both tags are reported as rebound and both parameters are
            // bound again.
            var rebound = await Call.Route(_connector, "BindSvgHmiWidget", new { deviceName = "HMI_1", widgetFilePath = widget, isVisible = false });
            Assert.Equal(2, (int)rebound["tagsRebound"]);
            Assert.Equal(2, (int)rebound["parametersBound"]);
        }
    }
}
