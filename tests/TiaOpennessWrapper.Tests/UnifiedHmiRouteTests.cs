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
        public async Task BindSvgWidgetCreatesScreenWidgetTagsAndDynamizationsAndKeepsThemOnRerun()
        {
            string folder = await Call.Connect(_connector, ProjectXml);
            string widget = Path.Combine(folder, "Valve.svg");
            File.WriteAllText(widget, "<svg xmlns='http://www.w3.org/2000/svg' xmlns:hmi='" + TagTableExporter.HmiNamespaceUri + "' viewBox='0 0 132 48'>"
                + "<hmi:self name='extended.Valve' displayName='Valve'><hmi:paramDef name='Open' type='boolean'/><hmi:paramDef name='Position' type='number' two-way='true'/></hmi:self></svg>");
            File.WriteAllText(Path.Combine(folder, "Valve.bindings.json"), """
                { "widget": "extended.Valve", "parameters": [ { "name": "Position", "direction": "out" } ],
                  "instances": [ { "instance": "V1", "tags": { "Open": "DB_V1.Open", "Position": "DB_V1.Pos" } } ] }
                """);
            var bind = new { deviceName = "HMI_1", widgetFilePath = widget };

            var first = await Call.Route(_connector, "BindSvgHmiWidget", bind);
            Assert.True((bool)first["success"], first.ToString());
            Assert.True((bool)first["screenCreated"]);
            Assert.True((bool)first["widgetItemCreated"]);
            Assert.Equal("Valve_V1_Window", (string)first["screenWindow"]);
            Assert.Equal(2, (int)first["tagsBound"]);
            Assert.Equal(2, (int)first["parametersBound"]);
            Assert.Equal(0, (int)first["validationIssues"]);
            Assert.True(File.Exists(Path.Combine(folder, "UserFiles", "SVGControls", "Valve.svg")));

            var kept = await Call.Route(_connector, "BindSvgHmiWidget", bind);
            Assert.False((bool)kept["widgetItemCreated"]);
            Assert.Equal(2, (int)kept["tagsKeptManual"]);
            Assert.Equal(2, (int)kept["bindingsKept"]);

            var rebound = await Call.Route(_connector, "BindSvgHmiWidget", new { deviceName = "HMI_1", widgetFilePath = widget, isVisible = false });
            Assert.Equal(2, (int)rebound["tagsRebound"]);
            Assert.Equal(2, (int)rebound["parametersBound"]);
        }
    }
}
