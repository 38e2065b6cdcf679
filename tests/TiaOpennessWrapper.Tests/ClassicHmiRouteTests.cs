using System.IO;
using System.Linq;
using System.Threading.Tasks;
using HmiExport;
using Siemens.Engineering.Hmi;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class ClassicHmiRouteTests
    {
        private const string ProjectXml = """
            <Project Name="Plant">
              <Device Name="HMI_1">
                <DeviceItem Name="HMI_RT_1">
                  <HmiTarget>
                    <ScreenFolder>
                      <Screen Name="Main"/>
                      <ScreenUserFolder Name="Area 1"><Screen Name="Detail"/></ScreenUserFolder>
                    </ScreenFolder>
                    <TagFolder><TagTable Name="Default tag table"/></TagFolder>
                    <Connection Name="PLC_Connection"/>
                    <Cycle Name="Fast"/>
                    <TextList Name="States"/>
                  </HmiTarget>
                </DeviceItem>
              </Device>
            </Project>
            """;

        private readonly TiaConnector _connector = new TiaConnector();

        private HmiTarget Target => HmiImporter.FindHmiTarget(_connector.Service.FindDevice("HMI_1").DeviceItems);

        private static string WriteScreenFile(string path, string name)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "<Document><Engineering version=\"V18\"/><Hmi.Screen.Screen ID=\"0\"><AttributeList><Name>" + name + "</Name><Number>7</Number></AttributeList></Hmi.Screen.Screen></Document>");
            return path;
        }

        [Fact]
        public async Task ExportAllHmiWritesOneFilePerObjectIntoTheFormatFolders()
        {
            string export = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            var result = await Call.Route(_connector, "ExportAllHmi", new { deviceName = "HMI_1", exportPath = export });
            Assert.True((bool)result["success"]);
            Assert.Equal(8, (int)result["successCount"]);
            Assert.Equal(8, (int)result["itemCount"]);
            foreach (var file in new[] { "Screens/Main.xml", "Screens/Area 1/Detail.xml", "Screen management/Global screen.xml", "Screen management/Screen overview.xml",
                         "HMI Tags/Default tag table.xml", "Connections/PLC_Connection.xml", "Cycles/Fast.xml", "Text and graphic lists/Text lists/States.xml" })
                Assert.True(File.Exists(Path.Combine(export, file)), file);
        }

        [Fact]
        public async Task ScreenFileIsImportedIntoANewFolderThenSkippedAsUnchanged()
        {
            string file = WriteScreenFile(Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1", "Screens", "Line 2", "Overview.xml"), "Overview");
            var created = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = file });
            Assert.True((bool)created["Success"]);
            Assert.False((bool)created["Replaced"]);
            Assert.Equal(new[] { "Line 2" }, created["FolderPath"].Select(s => (string)s));
            Assert.NotNull(Target.ScreenFolder.Folders.Find("Line 2").Screens.Find("Overview"));

            var again = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = file, compareContent = true });
            Assert.True((bool)again["Identical"]);
            Assert.Equal(0, (int)again["Created"]);
            Assert.Equal(1, (int)again["Unchanged"]);
        }

        [Fact]
        public async Task AddOnlyKeepsTheExistingScreen()
        {
            string file = WriteScreenFile(Path.Combine(await Call.Connect(_connector, ProjectXml), "Screens", "Main.xml"), "Main");
            var main = Target.ScreenFolder.Screens.Find("Main");
            var result = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = file, addOnly = true });
            Assert.True((bool)result["AddedOnly"]);
            Assert.Equal(0, (int)result["Created"]);
            Assert.Same(main, Target.ScreenFolder.Screens.Find("Main"));
        }
    }
}
