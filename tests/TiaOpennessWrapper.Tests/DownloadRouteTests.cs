/*
 * Tests the DownloadToPlc route and the ReinitializationOptions helpers. The route tests connect
 * to a project with a single PLC whose download provider reports a running CPU, a changed Main
 * block and DB_Motors needing reinitialization. They then check the answers given to the
 * download's questions, the messages in order, and how the keep mode is reported. The last two
 * tests call the helpers directly: parsing text into ReinitOption values, and combining two
 * options into one.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TiaOpennessWrapper.Tests
{
    public class DownloadRouteTests
    {
        private readonly TiaConnector _connector = new TiaConnector();

        /// <summary>Connects to a project whose running PLC_1 has Main changed and DB_Motors changed in structure.</summary>
        private async Task ConnectAsync()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Plant.xml");
            // The DownloadProvider attributes set the scenario: Running, the changed block Main
            // and the block DB_Motors needing reinit. The configuration chain PN/IE, PLCSIM, 1 X1
            // ends in the target interface that the expected message "through 1 X1" names.
            File.WriteAllText(path, "<Project><Device Name=\"PLC_1\"><DeviceItem Name=\"PLC_1\" Classification=\"CPU\">"
                + "<DownloadProvider Running=\"true\" ChangedBlocks=\"Main\" ReinitBlocks=\"DB_Motors\"><Configuration><ConfigurationMode Name=\"PN/IE\">"
                + "<ConfigurationPcInterface Name=\"PLCSIM\"><ConfigurationTargetInterface Name=\"1 X1\"/></ConfigurationPcInterface>"
                + "</ConfigurationMode></Configuration></DownloadProvider></DeviceItem></Device></Project>");
            // The call goes through the router directly rather than through Call.Connect, so the
            // connect result is not checked here.
            await Call.Route(_connector, "Connect", new { projectPath = path });
        }

        [Fact]
        public async Task DownloadOfChangesKeepingActualValuesSucceeds()
        {
            await ConnectAsync();
            // Scope changes together with keepActualValues must answer the reinit question with
            // KeepActualDataValues, with the PLC stopped before the download and started again
            // after it.
            var result = await Call.Route(_connector, "DownloadToPlc", new { deviceName = "PLC_1", scope = "changes", reinitMode = "keepActualValues" });
            Assert.True((bool)result["success"]);
            Assert.Equal("Success", (string)result["state"]);
            // Each entry pairs a question type with the answer given to it, in the order the
            // questions were asked.
            Assert.Equal(new[] { "StopModules:StopAll", "DataBlockReinitializationOrKeepActualValues:KeepActualDataValues", "StartModules:StartModule" },
                result["keepedDataAsIs"].Select(e => e["typeName"] + ":" + e["answer"]));
            Assert.Equal("keepActualValues", (string)result["reinitialize"]["keepMode"]);
            // The messages follow the download: going online, the stop, each changed block, the
            // kept values for DB_Motors, and the start.
            Assert.Equal(new[] { "Online with PLC_1 through 1 X1", "PLC_1 stopped", "Main downloaded", "DB_Motors downloaded", "DB_Motors: actual values kept", "PLC_1 started" },
                result["messages"].Select(m => (string)m["message"]));
        }

        [Fact]
        public async Task NoActionWherePlcAsksForReinitializationCancels()
        {
            await ConnectAsync();
            // No scope is passed here. Because DB_Motors needs reinitialization and noAction
            // refuses it, the download fails, and the reasons name the block.
            var result = await Call.Route(_connector, "DownloadToPlc", new { deviceName = "PLC_1", reinitMode = "noAction" });
            Assert.False((bool)result["success"]);
            Assert.Contains("Reinitializing was not allowed", (string)result["error"]);
            Assert.Equal("noAction", (string)result["reinitialize"]["keepMode"]);
            Assert.StartsWith("DB_Motors: its structure in the PLC differs", (string)result["reinitialize"]["reasons"]);
        }

        [Fact]
        public async Task UnknownScopeOrDeviceIsRefused()
        {
            await ConnectAsync();
            var scope = await Call.Route(_connector, "DownloadToPlc", new { deviceName = "PLC_1", scope = "everything" });
            // An unknown scope is reported in error together with the three valid scope words.
            Assert.Equal("Invalid scope 'everything'. Expected: changes | software | hardwareAndSoftware", (string)scope["error"]);
            var device = await Call.Route(_connector, "DownloadToPlc", new { deviceName = "PLC_9" });
            Assert.Equal("Device not found: PLC_9", (string)device["error"]);
        }

        [Fact]
        public void ReinitializationAnswersParseLenientlyAndEmptyMeansNoAction()
        {
            // Surrounding spaces and letter case are ignored when parsing.
            Assert.True(ReinitializationOptions.TryParseReinitialization(" KeepActualValues ", out var keep, out _));
            Assert.Equal(ReinitOption.keepActualValues, keep);
            // A null text parses successfully and yields noAction.
            Assert.True(ReinitializationOptions.TryParseReinitialization(null, out var empty, out _));
            Assert.Equal(ReinitOption.noAction, empty);
            // An unknown word fails, still sets the out value to noAction, and gives an error that
            // lists the three valid words.
            Assert.False(ReinitializationOptions.TryParseReinitialization("always", out var bad, out var error));
            Assert.Equal(ReinitOption.noAction, bad);
            Assert.Equal("Invalid dataBlockReinitialization 'always'. Expected: noAction | reinitialize | keepActualValues", error);
        }

        [Fact]
        public void ReinitializationOptionsCombineWithNoActionWinning()
        {
            // In these three cases the result is the second argument: null with keepActualValues
            // gives keepActualValues, reinitialize with noAction gives noAction, and
            // keepActualValues with reinitialize gives reinitialize.
            Assert.Equal(ReinitOption.keepActualValues, ReinitializationOptions.ResolveReinitialization(null, ReinitOption.keepActualValues));
            Assert.Equal(ReinitOption.noAction, ReinitializationOptions.ResolveReinitialization(ReinitOption.reinitialize, ReinitOption.noAction));
            Assert.Equal(ReinitOption.reinitialize, ReinitializationOptions.ResolveReinitialization(ReinitOption.keepActualValues, ReinitOption.reinitialize));
            // Normalizing turns keepActualValues into noAction, and Pending is formatted as
            // noAction.
            Assert.Equal(ReinitOption.noAction, ReinitializationOptions.NormalizeReinitialization(ReinitOption.keepActualValues));
            Assert.Equal("noAction", ReinitializationOptions.FormatReinitialization(ReinitOption.Pending));
        }
    }
}
