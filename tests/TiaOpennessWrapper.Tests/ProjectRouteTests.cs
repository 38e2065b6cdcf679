/*
 * Covers the project-level routes: Connect, project languages, export and import of project texts
 * through xlsx, graphics export and import, and validation. Call.Connect loads the project XML and
 * returns a folder that the tests then use for export files. The project has two languages and a
 * device comment in both. It also has a second device inside a user group, and three graphics, two
 * of which share the name Arrow.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class ProjectRouteTests
    {
        private const string ProjectXml = """
            <Project Name="Plant">
              <LanguageSettings EditingLanguage="en-US" ReferenceLanguage="en-US">
                <Language Culture="en-US"/>
                <Language Culture="de-DE"/>
                <ActiveLanguages><Language Culture="en-US"/><Language Culture="de-DE"/></ActiveLanguages>
              </LanguageSettings>
              <TextCategory Name="Comment"/>
              <Device Name="PLC_1">
                <Comment><MultilingualTextItem Language="en-US" Text="Main PLC"/><MultilingualTextItem Language="de-DE" Text="Haupt-SPS"/></Comment>
              </Device>
              <DeviceUserGroup Name="Line1"><Device Name="PLC_2"/></DeviceUserGroup>
              <MultiLingualGraphic Name="Logo"/>
              <MultiLingualGraphic Name="Arrow"/>
              <MultiLingualGraphic Name="Arrow"/>
            </Project>
            """;

        /// <summary>
        /// A new connector for each test, so every test connects to its own copy of the project.
        /// </summary>
        private readonly TiaConnector _connector = new TiaConnector();

        [Fact]
        public async Task RouteBeforeConnectIsNotConnected()
        {
            // Before Connect, a route returns this error text instead of running.
            var result = await Call.Route(_connector, "ValidateProject");
            Assert.Equal("Not connected to TIA Portal", (string)result["error"]);
        }

        [Fact]
        public async Task ConnectOpensTheProjectFile()
        {
            await Call.Connect(_connector, ProjectXml);
            Assert.Equal("Plant", _connector.Service.Project.Name);
            // AllDevices also finds PLC_2 inside the Line1 user group, listed after the top-level
            // PLC_1.
            Assert.Equal(new[] { "PLC_1", "PLC_2" }, FunctionChartExport.Queries.AllDevices(_connector.Service.Project).Select(d => d.Name));
        }

        [Fact]
        public async Task GetProjectLanguagesListsTheProjectLanguages()
        {
            await Call.Connect(_connector, ProjectXml);
            var result = await Call.Route(_connector, "GetProjectLanguages");
            Assert.Equal("en-US", (string)result["languages"]["referenceLanguage"]);
            // Languages come back in the order they appear in the project XML.
            Assert.Equal(new[] { "en-US", "de-DE" }, result["languages"]["languages"].Select(l => (string)l["culture"]));
        }

        [Fact]
        public async Task ExportedTextChangedAndImportedArrivesInTheProject()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            // fr-FR is not a project language, so it is reported as a warning mentioning fr-FR
            // while the export still succeeds.
            var export = await Call.Route(_connector, "ExportProjectTexts", new { exportPath = folder, targetLanguages = new[] { "de-DE", "fr-FR" } });
            Assert.True((bool)export["success"]);
            Assert.Contains(export["messages"], m => (string)m["type"] == "warning" && ((string)m["message"]).Contains("fr-FR"));
            string file = (string)export["file"];
            using (var book = new XLWorkbook(file))
            {
                // The PLC_1 row is found by its first cell; column 4 holds the de-DE text, which
                // is then edited and saved in place.
                var row = book.Worksheets.First().RowsUsed().Single(r => r.Cell(1).GetString() == "PLC_1");
                Assert.Equal("Haupt-SPS", row.Cell(4).GetString());
                row.Cell(4).Value = "Hauptsteuerung";
                book.Save();
            }

            // Importing the edited workbook writes the changed text back into the de-DE item of
            // the device comment.
            var import = await Call.Route(_connector, "ImportProjectTexts", new { xlsxFilePath = file });
            Assert.True((bool)import["success"]);
            var comment = _connector.Service.FindDevice("PLC_1").Comment;
            Assert.Equal("Hauptsteuerung", comment.Items.Single(i => i.Language.Culture.Name == "de-DE").Text);
        }

        [Fact]
        public async Task ExistingTextFileIsKeptUnlessOverwriting()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            // The export file is named ProjectTexts_ plus the en-US culture; with
            // overwriteExisting false an existing file is reported as alreadyExists and its
            // contents are kept.
            File.WriteAllText(Path.Combine(folder, "ProjectTexts_en-US.xlsx"), "old");
            var kept = await Call.Route(_connector, "ExportProjectTexts", new { exportPath = folder, overwriteExisting = false });
            Assert.True((bool)kept["alreadyExists"]);
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "ProjectTexts_en-US.xlsx")));
        }

        [Fact]
        public async Task GraphicsExportedAndImportedBack()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string graphics = Path.Combine(folder, "graphics");
            var export = await Call.Route(_connector, "ExportProjectGraphics", new { exportPath = graphics });
            // All three graphics are counted as successful, both of those named Arrow included.
            Assert.Equal(3, (int)export["Successful"]);
            Assert.True(File.Exists(Path.Combine(graphics, "Logo.xml")));

            // The name is changed inside the exported Logo.xml, so importing without overwrite
            // adds a graphic named Badge.
            File.WriteAllText(Path.Combine(graphics, "Logo.xml"), File.ReadAllText(Path.Combine(graphics, "Logo.xml")).Replace(">Logo<", ">Badge<"));
            var import = await Call.Route(_connector, "ImportProjectGraphics", new { path = graphics, overwriteExisting = false });
            Assert.True((bool)import["Success"]);
            Assert.Contains(_connector.Service.Project.GetService<Siemens.Engineering.Hmi.GraphicsProvider>().Graphics, g => g.Name == "Badge");
        }

        [Fact]
        public async Task GraphicNotReferencedIsLeftOut()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            File.WriteAllText(Path.Combine(folder, "screen.txt"), "Graphic \"Logo\" is shown");
            // referencedBy names a text file. Only graphics whose names occur in it are exported,
            // so Logo is the only one counted and Arrow.xml is not written.
            var export = await Call.Route(_connector, "ExportProjectGraphics", new { exportPath = Path.Combine(folder, "out"), referencedBy = Path.Combine(folder, "screen.txt") });
            Assert.Equal(1, (int)export["Total"]);
            Assert.False(File.Exists(Path.Combine(folder, "out", "Arrow.xml")));
        }

        [Fact]
        public async Task ValidateProjectCountsTheModelsIssues()
        {
            await Call.Connect(_connector, ProjectXml);
            var result = await Call.Route(_connector, "ValidateProject");
            Assert.True((bool)result["Success"]);
            // Validation succeeds and reports exactly one issue for this project.
            Assert.Equal(1, (int)result["Issues"]);
        }
    }
}
