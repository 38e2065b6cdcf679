/*
 * Tests the classic HMI routes through the connector's router against one HMI device, HMI_1: bulk
 * export, importing single screen files, deleting project objects whose files are gone, and
 * creating folders from paths. Each test connects its own TiaConnector to a new temporary copy of
 * ProjectXml with Call.Connect, then calls a route with an anonymous parameter object. It checks
 * both the JSON answer and the project objects reached through Target. The folder layout asserted
 * by the export test is the same layout that the orphan and folder tests build their paths from.
 */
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
        /// <summary>
        /// HMI_1 holds seven objects: screen Main at the root, screen Detail in user folder Area 1,
        /// one tag table, one connection, cycles Fast and Slow, and text list States. The export
        /// test's nine files are these seven plus the Global screen and Screen overview files under
        /// Screen management.
        /// </summary>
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
                    <Cycle Name="Slow"/>
                    <TextList Name="States"/>
                  </HmiTarget>
                </DeviceItem>
              </Device>
            </Project>
            """;

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// connector, and no project state carries over between tests.
        /// </summary>
        private readonly TiaConnector _connector = new TiaConnector();

        /// <summary>
        /// The HMI target is looked up again on each read through the connected service, so
        /// assertions made after a route call see the project as that call left it.
        /// </summary>
        private HmiTarget Target => HmiImporter.FindHmiTarget(_connector.Service.FindDevice("HMI_1").DeviceItems);

        /// <summary>
        /// Creates the parent folders first, then writes a minimal screen export whose Name is the
        /// given name and whose screen Number is always 7. Any two files written by this helper
        /// therefore share number 7, and the duplicate-number check in the import test relies on
        /// that.
        /// </summary>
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
            Assert.Equal(9, (int)result["successCount"]);
            Assert.Equal(9, (int)result["itemCount"]);
            // Detail lands in Screens/Area 1, so user folders become subfolders on disk, and text
            // lists go two levels down, under Text and graphic lists/Text lists.
            foreach (var file in new[] { "Screens/Main.xml", "Screens/Area 1/Detail.xml", "Screen management/Global screen.xml", "Screen management/Screen overview.xml",
                         "HMI Tags/Default tag table.xml", "Connections/PLC_Connection.xml", "Cycles/Fast.xml", "Cycles/Slow.xml", "Text and graphic lists/Text lists/States.xml" })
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

            // Importing the same file again with compareContent finds the screen identical, so
            // nothing is created and it is counted as unchanged.
            var again = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = file, compareContent = true });
            Assert.True((bool)again["Identical"]);
            Assert.Equal(0, (int)again["Created"]);
            Assert.Equal(1, (int)again["Unchanged"]);

            // Twin.xml carries number 7 as well, so its import clashes with Overview. The route
            // refuses it and no Twin screen is left in the folder.
            string twin = WriteScreenFile(Path.Combine(Path.GetDirectoryName(file), "Twin.xml"), "Twin");
            var refused = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = twin });
            Assert.Contains("has the screen number 7 of Overview", (string)refused["Message"]);
            Assert.Null(Target.ScreenFolder.Folders.Find("Line 2").Screens.Find("Twin"));
        }

        [Fact]
        public async Task AddOnlyKeepsTheExistingScreen()
        {
            string file = WriteScreenFile(Path.Combine(await Call.Connect(_connector, ProjectXml), "Screens", "Main.xml"), "Main");
            // The reference is kept so that Assert.Same can check that addOnly leaves the very
            // same screen object in place and does not replace it.
            var main = Target.ScreenFolder.Screens.Find("Main");
            var result = await Call.Route(_connector, "ImportClassicHmiFileToTia", new { deviceName = "HMI_1", filePath = file, addOnly = true });
            Assert.True((bool)result["AddedOnly"]);
            Assert.Equal(0, (int)result["Created"]);
            Assert.Same(main, Target.ScreenFolder.Screens.Find("Main"));
        }
    

        [Fact]
        public async Task ClassicDeleteOrphansPreviewsThenDeletesInOneTransaction()
        {
            string folder = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            await Call.Route(_connector, "ExportAllHmi", new { deviceName = "HMI_1", exportPath = folder });
            // Removing the Area 1 folder and Slow.xml turns Detail, its folder Area 1 and cycle
            // Slow into orphans: objects in the project that have no file in the export folder.
            Directory.Delete(Path.Combine(folder, "Screens", "Area 1"), true);
            File.Delete(Path.Combine(folder, "Cycles", "Slow.xml"));
            // The sequence is compared in order: the screen comes before its folder, then the
            // cycle.
            string[] orphans = { "Screen Area 1/Detail", "Screen folder Area 1", "Cycle Slow" };

            // previewOnly only lists the orphans; the NotNull check on Slow confirms that nothing
            // was deleted.
            var preview = await Call.Route(_connector, "DeleteOrphanedHmiObjects", new { deviceName = "HMI_1", folder, previewOnly = true });
            Assert.Equal(orphans, preview["orphans"].Select(o => (string)o));
            Assert.NotNull(Target.Cycles.Find("Slow"));

            // The second call deletes the same three objects; Main, whose file is still there, has
            // to survive.
            var deleted = await Call.Route(_connector, "DeleteOrphanedHmiObjects", new { deviceName = "HMI_1", folder, previewOnly = false });
            Assert.Equal(orphans, deleted["deleted"].Select(o => (string)o));
            Assert.Empty(deleted["warnings"]);
            Assert.Null(Target.ScreenFolder.Folders.Find("Area 1"));
            Assert.Null(Target.Cycles.Find("Slow"));
            Assert.NotNull(Target.ScreenFolder.Screens.Find("Main"));
        }

        [Fact]
        public async Task ClassicCreateFoldersPreviewsThenCreatesScreenAndTagFolders()
        {
            string folder = Path.Combine(await Call.Connect(_connector, ProjectXml), "HMI_1");
            // Area 1 already exists in the project, so of these three full paths only New Area and
            // Motors are reported, relative to the HMI_1 folder.
            var folders = new[] { Path.Combine(folder, "Screens", "New Area"), Path.Combine(folder, "HMI Tags", "Motors"), Path.Combine(folder, "Screens", "Area 1") };

            var preview = await Call.Route(_connector, "CreateHmiFolders", new { deviceName = "HMI_1", folders, previewOnly = true });
            Assert.Equal(new[] { "Screens/New Area", "HMI Tags/Motors" }, preview["created"].Select(c => (string)c));
            Assert.Null(Target.ScreenFolder.Folders.Find("New Area"));

            var created = await Call.Route(_connector, "CreateHmiFolders", new { deviceName = "HMI_1", folders, previewOnly = false });
            // A count of 2 matches the two folders that the preview listed.
            Assert.Equal(2, (int)created["count"]);
            Assert.NotNull(Target.ScreenFolder.Folders.Find("New Area"));
            Assert.NotNull(Target.TagFolder.Folders.Find("Motors"));
        }
    }
}
