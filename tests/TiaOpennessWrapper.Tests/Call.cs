using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TiaOpennessWrapper;

namespace TiaOpennessWrapper.Tests
{
    /// <summary>Calls the connector the way the front end does and reads the answer as JSON.</summary>
    internal static class Call
    {
        internal static async Task<JObject> Invoke(TiaConnector connector, string method, object parameters = null)
        {
            var request = new Dictionary<string, object> { ["method"] = method, ["parameters"] = Bag(parameters) };
            return JObject.FromObject(await connector.Invoke(request));
        }

        internal static async Task<JObject> Route(TiaConnector connector, string method, object parameters = null)
        {
            return JObject.FromObject(await connector.Router.RouteAsync(method, Bag(parameters)));
        }

        /// <summary>Writes the stand-in project file into a new temporary folder and connects to it; returns the folder.</summary>
        internal static async Task<string> Connect(TiaConnector connector, string projectXml)
        {
            string folder = System.IO.Directory.CreateTempSubdirectory("tia-test-").FullName;
            string path = System.IO.Path.Combine(folder, "project.xml");
            System.IO.File.WriteAllText(path, projectXml);
            var result = await Invoke(connector, "Connect", new { projectPath = path });
            if (result["success"]?.Value<bool>() != true) throw new System.InvalidOperationException(result.ToString());
            return folder;
        }

        /// <summary>An anonymous object as the front end's bag: a string-keyed dictionary.</summary>
        internal static IDictionary<string, object> Bag(object parameters)
        {
            return JObject.FromObject(parameters ?? new { }).ToObject<Dictionary<string, object>>();
        }
    }
}
