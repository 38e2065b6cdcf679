using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using FunctionChartExport;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class CfcRouteTests
    {
        /// <summary>
        /// Motor is marked not consistent, so validation reports it as not compiled. Valve is an
        /// FC, so a chart that uses it as an FB is wrong. Mixer is a second FB for the sharing
        /// test. No Pump exists, which gives the missing-block case.
        /// </summary>
        private const string ProjectXml = """
            <Project Name="Plant">
              <Device Name="PLC_1"><DeviceItem Name="PLC_1" Classification="CPU"><PlcSoftware Name="PLC_1">
                <BlockGroup><FB Name="Motor" IsConsistent="false"/><FC Name="Valve"/><FB Name="Mixer"/></BlockGroup>
              </PlcSoftware></DeviceItem></Device>
            </Project>
            """;

        private readonly TiaConnector _connector = new TiaConnector();

        /// <summary>A chart file of one chart with block M1 of the FB <paramref name="type"/>, whose pin Speed is an Int.</summary>
        private static string Chart(string name, string members, string type = "Motor", string extra = "") => $"""
            <Document xmlns="urn:simaticml:cfc"><FunctionChartsFolder ID="1"><ObjectList><Resource ID="2"><ObjectList>
              <Blocktypes Type="IntermediateFolder" ID="3"><ObjectList>
                <FunctionBlock Name="{type}" ID="4"><ObjectList><IOVarDeclaration ID="5"><ObjectList>
                  <IOVariable Name="Speed" ID="6"><AttributeList><DataType>Int</DataType><SectionType>VarInput</SectionType></AttributeList></IOVariable>
                </ObjectList></IOVarDeclaration></ObjectList></FunctionBlock>
              </ObjectList></Blocktypes>
              <Tasks Type="IntermediateFolder" ID="7"><ObjectList><Task Name="OB1" ID="8"/></ObjectList></Tasks>
              <Charts Type="IntermediateFolder" ID="9"><ObjectList>
                <Program Name="{name}" Type="Cfc" ID="10"><AttributeList><FolderPath>Plant</FolderPath></AttributeList><ObjectList>
                  <Partitions Type="IntermediateFolder" ID="11"><ObjectList><CfcPartition Name="A" ID="12"/></ObjectList></Partitions>
                  <VarDeclaration ID="13"><ObjectList>
                    <VariableRoot Name="M1" ID="14"><AttributeList><LocationX>40</LocationX><LocationY>10</LocationY><Partition>A</Partition></AttributeList>
                      <LinkList><TypeObject TargetID="#4"/></LinkList><ObjectList>{members}</ObjectList></VariableRoot>
                  </ObjectList></VarDeclaration>{extra}
                </ObjectList></Program>
              </ObjectList></Charts>
              <RunSequence Type="IntermediateFolder" ID="15"><ObjectList>
                <Statement Name="{name}" Type="Cfc" ID="16"><LinkList><AssociatedTask TargetID="#8"/></LinkList></Statement>
              </ObjectList></RunSequence>
            </ObjectList></Resource></ObjectList></FunctionChartsFolder></Document>
            """;

        /// <summary>
        /// ID 20 does not clash with any ID of Chart, so this can go into members.
        /// </summary>
        private static string Speed(string value) => $"""<VariableMember Name="Speed" ID="20"><AttributeList><Value>{value}</Value></AttributeList></VariableMember>""";

        /// <summary>
        /// The chart files get a folder of their own, apart from the project.xml that Connect
        /// writes into the same temporary folder.
        /// </summary>
        private static string WriteCharts(string folder, params (string File, string Xml)[] charts)
        {
            string dir = Directory.CreateDirectory(Path.Combine(folder, "files")).FullName;
            foreach (var (file, xml) in charts) File.WriteAllText(Path.Combine(dir, file), xml);
            return dir;
        }

        /// <summary>
        /// No Connect here, so the block types cannot be checked against a PLC. The broken file has
        /// three faults: "abc" in an Int pin (warning), a pin Sped that block type Motor lacks
        /// (error), and an unknown element &lt;Foo&gt; (warning).
        /// </summary>
        [Fact]
        public async Task ValidateCfcChartsReportsTheValidAndTheBrokenFileWithoutAProject()
        {
            string folder = Directory.CreateTempSubdirectory("cfc-charts-").FullName;
            string dir = WriteCharts(folder, ("good.cfc.xml", Chart("Line1", Speed("100"))),
                ("broken.cfc.xml", Chart("Line2", Speed("abc") + """<VariableMember Name="Sped" ID="21"/>""", extra: """<Foo ID="30"/>""")));
            var result = await Call.Invoke(_connector, "ValidateCfcCharts", new { paths = new[] { dir } });
            Assert.Equal(1, (int)result["valid"]);
            Assert.Equal(1, (int)result["invalid"]);
            Assert.False((bool)result["blockTypesChecked"]);
            var broken = result["charts"].Single(c => (string)c["name"] == "Line2");
            Assert.Equal("invalid", (string)broken["status"]);
            var issues = broken["issues"].Select(i => (string)i["severity"] + ": " + (string)i["message"]).ToList();
            Assert.Contains(issues, i => i.StartsWith("error:") && i.Contains("has no pin Sped"));
            Assert.Contains(issues, i => i.StartsWith("warning:") && i.Contains("\"abc\" of pin Speed does not fit its data type Int"));
            Assert.Contains(issues, i => i.StartsWith("warning:") && i.Contains("<Foo> below <Program/ObjectList>"));
        }

        /// <summary>
        /// The copy of M1 has its own ID 30 and the same type link, so only the repeated name is
        /// left to report.
        /// </summary>
        [Fact]
        public async Task ValidateCfcChartsReportsTwoBlocksOfOneNameInAChartWithoutRunOrder()
        {
            string folder = Directory.CreateTempSubdirectory("cfc-charts-").FullName;
            string twice = Chart("Line1", Speed("1")).Replace("</VariableRoot>", """</VariableRoot><VariableRoot Name="M1" ID="30"><LinkList><TypeObject TargetID="#4"/></LinkList></VariableRoot>""");
            var result = await Call.Invoke(_connector, "ValidateCfcCharts", new { paths = new[] { WriteCharts(folder, ("a.cfc.xml", twice)) } });
            Assert.Contains(result["charts"].Single()["issues"], i => (string)i["message"] == "Chart Line1: two blocks are named M1.");
        }

        /// <summary>
        /// Line1 uses Motor, which is not compiled. Line2 uses the FC Valve as an FB. Line3 uses
        /// Pump, which the PLC lacks. Issue reads the last issue of a chart, where each of these is
        /// expected.
        /// </summary>
        [Fact]
        public async Task ValidateCfcChartsWithADeviceChecksTheBlockTypesInItsPlc()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string dir = WriteCharts(folder, ("a.cfc.xml", Chart("Line1", Speed("1"))), ("b.cfc.xml", Chart("Line2", Speed("1"), "Valve")), ("c.cfc.xml", Chart("Line3", Speed("1"), "Pump")));
            var result = await Call.Route(_connector, "ValidateCfcCharts", new { paths = new[] { dir }, deviceName = "PLC_1" });
            Assert.True((bool)result["blockTypesChecked"]);
            Assert.EndsWith("2 with errors, 1 with warnings - FBs / FCs checked in PLC_1", (string)result["message"]);
            string Issue(string chart) => (string)result["charts"].Single(c => (string)c["name"] == chart)["issues"].Last()["message"];
            Assert.StartsWith("The block Motor is not compiled", Issue("Line1"));
            Assert.Equal("Valve is FC in TIA Portal, the chart uses it as FB.", Issue("Line2"));
            Assert.StartsWith("The block Pump (FB) is not in the program of PLC_1", Issue("Line3"));
        }

        /// <summary>
        /// The import runs four times: the first creates both charts, the second and third (without
        /// compiling) find them unchanged, and the fourth, after Speed changes from 1 to 50 in one
        /// file, updates only that chart.
        /// </summary>
        [Fact]
        public async Task ImportCfcChartsToTiaCreatesThenLeavesUnchangedThenUpdates()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string dir = WriteCharts(folder, ("a.cfc.xml", Chart("Line1", Speed("1"))), ("b.cfc.xml", Chart("Line2", Speed("2"))));
            var parameters = new { deviceName = "PLC_1", paths = new[] { dir } };
            var first = await Call.Route(_connector, "ImportCfcChartsToTia", parameters);
            Assert.Equal("2 CFC chart file(s) for PLC_1: 2 created, 0 updated, 0 unchanged", (string)first["message"]);
            Assert.Empty(first["charts"].SelectMany(c => c["differences"]));
            Assert.Equal("2 CFC chart file(s) for PLC_1: 0 created, 0 updated, 2 unchanged", (string)(await Call.Route(_connector, "ImportCfcChartsToTia", parameters))["message"]);
            Assert.Equal("2 CFC chart file(s) for PLC_1: 0 created, 0 updated, 2 unchanged", (string)(await Call.Route(_connector, "ImportCfcChartsToTia", new { deviceName = "PLC_1", paths = new[] { dir }, compileBlocks = false }))["message"]);
            File.WriteAllText(Path.Combine(dir, "a.cfc.xml"), Chart("Line1", Speed("50")));
            var changed = await Call.Route(_connector, "ImportCfcChartsToTia", parameters);
            Assert.Equal("2 CFC chart file(s) for PLC_1: 0 created, 1 updated, 1 unchanged", (string)changed["message"]);
        }

        /// <summary>
        /// Only the German alarm text changes, from Störung to Fehler, so the comparison must look
        /// at each language's text on its own.
        /// </summary>
        [Fact]
        public async Task ImportCfcChartsToTiaUpdatesAChartWhoseBlockAlarmTextChangedInOneLanguage()
        {
            string Alarm(string german) => $"""<Alarms Type="IntermediateFolder" ID="30"><ObjectList><Alarm Name="Fault" ID="31"><AttributeList><Attribute Name="Text"><Value Lang="de-DE">{german}</Value><Value Lang="en-US">Fault</Value></Attribute></AttributeList></Alarm></ObjectList></Alarms>""";
            string folder = await Call.Connect(_connector, ProjectXml);
            string dir = WriteCharts(folder, ("a.cfc.xml", Chart("Line1", Speed("1") + Alarm("Störung"))));
            var parameters = new { deviceName = "PLC_1", paths = new[] { dir } };
            await Call.Route(_connector, "ImportCfcChartsToTia", parameters);
            File.WriteAllText(Path.Combine(dir, "a.cfc.xml"), Chart("Line1", Speed("1") + Alarm("Fehler")));
            Assert.EndsWith("0 created, 1 updated, 0 unchanged", (string)(await Call.Route(_connector, "ImportCfcChartsToTia", parameters))["message"]);
        }

        [Fact]
        public async Task ImportCfcChartsToTiaSharesBlockTypesThatReferToOneAlarmClass()
        {
            static string WithAlarm(string xml) => xml
                .Replace("""<FunctionChartsFolder ID="1"><ObjectList>""", """<FunctionChartsFolder ID="1"><ObjectList><UsedAlarmClasses Type="IntermediateFolder" ID="40"><ObjectList><AlarmClass Name="Warnings" ID="41"/></ObjectList></UsedAlarmClasses>""")
                .Replace("</IOVarDeclaration>", """</IOVarDeclaration><TypeAlarms Type="IntermediateFolder" ID="42"><ObjectList><Alarm Name="Fault" ID="43"><LinkList><AlarmClass TargetID="#41"/></LinkList></Alarm></ObjectList></TypeAlarms>""");
            string folder = await Call.Connect(_connector, ProjectXml);
            string dir = WriteCharts(folder, ("a.cfc.xml", WithAlarm(Chart("Line1", Speed("1")))), ("b.cfc.xml", WithAlarm(Chart("Line2", Speed("2")))), ("c.cfc.xml", WithAlarm(Chart("Line3", Speed("3"), "Mixer"))));
            var result = await Call.Route(_connector, "ImportCfcChartsToTia", new { deviceName = "PLC_1", paths = new[] { dir } });
            Assert.Equal("3 CFC chart file(s) for PLC_1: 3 created, 0 updated, 0 unchanged", (string)result["message"]);
            Assert.DoesNotContain(result["charts"].SelectMany(c => c["issues"]), i => ((string)i["message"]).Contains("differs"));
        }

        /// <summary>
        /// The export places each chart under its FolderPath: Charts/Plant/Line1.cfc.xml. Exporting
        /// Line2 again writes nothing because its content is the same. Validating the exported
        /// files proves the output is a valid chart file. A chart name the PLC lacks makes the
        /// export fail.
        /// </summary>
        [Fact]
        public async Task ExportCfcChartsWritesTheImportedChartsThenLeavesThemUnchanged()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string dir = WriteCharts(folder, ("a.cfc.xml", Chart("Line1", Speed("1"))), ("b.cfc.xml", Chart("Line2", Speed("2"))));
            await Call.Route(_connector, "ImportCfcChartsToTia", new { deviceName = "PLC_1", paths = new[] { dir } });
            string charts = Path.Combine(folder, "Charts");
            var all = await Call.Route(_connector, "ExportCfcCharts", new { deviceName = "PLC_1", exportPath = charts });
            Assert.Equal("2 CFC chart(s) of PLC_1: 2 written, 0 unchanged", (string)all["message"]);
            Assert.True(File.Exists(Path.Combine(charts, "Plant", "Line1.cfc.xml")));
            var one = await Call.Route(_connector, "ExportCfcCharts", new { deviceName = "PLC_1", exportPath = charts, charts = new[] { "Line2" } });
            Assert.Equal("1 CFC chart(s) of PLC_1: 0 written, 1 unchanged", (string)one["message"]);
            var valid = await Call.Route(_connector, "ValidateCfcCharts", new { paths = new[] { charts } });
            Assert.Equal(2, (int)valid["valid"]);
            var missing = await Call.Route(_connector, "ExportCfcCharts", new { deviceName = "PLC_1", exportPath = charts, charts = new[] { "Nope" } });
            Assert.False((bool)missing["success"]);
            Assert.StartsWith("TIA Portal has no CFC chart", (string)missing["error"]);
        }

        /// <summary>
        /// Three faults are planted: "#99" names no ID, Bad is not a known attribute, and the
        /// Statement's ID 16 becomes 15, the ID the RunSequence folder already has.
        /// </summary>
        [Fact]
        public void ExchangeFormatChecksReportDanglingReferencesTwiceUsedIdsAndUnknownAttributes()
        {
            var file = new ChartFile("x.cfc.xml") { Document = XDocument.Parse(Chart("Line1", Speed("1")).Replace("""<TypeObject TargetID="#4"/>""", """<TypeObject TargetID="#99" Bad="1"/>""").Replace("ID=\"16\"", "ID=\"15\"")) };
            ExchangeFormatValidator.Validate(file);
            var messages = file.GetMessages().Select(m => m.GetSeverity() + ": " + m.GetText()).ToList();
            Assert.Contains("error: <TypeObject TargetID=\"#99\"> points to no ID of the file (a reference is TargetID=\"#<ID>\").", messages);
            Assert.Contains(messages, m => m.StartsWith("error: The ID \"15\" is used twice"));
            Assert.Contains(messages, m => m.StartsWith("warning: The attribute Bad=\"...\" of <TypeObject>"));
        }

        /// <summary>
        /// Int runs from -32768 to 32767. Hex literals may hold underscores, as in 16#FF_FF. 16#1FF
        /// is 511, beyond a Byte's 255. A Real needs a point, not a comma.
        /// </summary>
        [Fact]
        public void PinValuesFitTheirDataTypes()
        {
            Assert.True(PinValues.Fits("Int", "-32768", out _));
            Assert.False(PinValues.Fits("Int", "32768", out string problem));
            Assert.Equal("not a whole number from -32768 to 32767", problem);
            Assert.True(PinValues.Fits("Word", "16#FF_FF", out _));
            Assert.False(PinValues.Fits("Byte", "16#1FF", out _));
            Assert.True(PinValues.Fits("Bool", "TRUE", out _));
            Assert.False(PinValues.Fits("Bool", "2", out _));
            Assert.False(PinValues.Fits("Real", "1,5", out _));
            Assert.True(PinValues.Fits("Time", "T#5s", out _));
        }

        /// <summary>
        /// IDs are numbered in document order from the given start: x becomes 5 and y becomes 6.
        /// "#x" follows x to "#5". "#gone" names no ID, so it stays as it is and is reported. 7 is
        /// the next free number.
        /// </summary>
        [Fact]
        public void RenumberingMovesReferencesAlongAndReportsDanglingOnes()
        {
            var root = XElement.Parse("""<a ID="x"><b ID="y" TargetID="#x"/><c TargetID="#gone"/></a>""");
            var (dangling, next) = IdRenumberer.RenumberIds(root, 5);
            Assert.Equal("""<a ID="5"><b ID="6" TargetID="#5" /><c TargetID="#gone" /></a>""", root.ToString(SaveOptions.DisableFormatting));
            Assert.Equal(new[] { "#gone" }, dangling);
            Assert.Equal(7, next);
        }

        /// <summary>
        /// A copy renumbered from 100 still compares equal, so IDs play no part in the comparison.
        /// The second document stands for TIA Portal's side: its Pump and 50 show up as "TIA Portal
        /// has". The block type difference comes before the pin value difference.
        /// </summary>
        [Fact]
        public void ChartComparisonNamesWhatDiffersAndIgnoresIds()
        {
            var file = XDocument.Parse(Chart("Line1", Speed("100")));
            var renumbered = new XDocument(file);
            IdRenumberer.RenumberIds(renumbered.Root, 100);
            Assert.Empty(ChartComparer.CompareCharts(file, renumbered, true));
            var differences = ChartComparer.CompareCharts(file, XDocument.Parse(Chart("Line1", Speed("50"), "Pump")), true);
            Assert.Equal(new[] { "chart Line1: block M1 (FunctionBlock Motor): TIA Portal has \"FunctionBlock Pump\"", "chart Line1: block M1 pin Speed Value \"100\": TIA Portal has \"50\"" }, differences);
        }
    }
}
