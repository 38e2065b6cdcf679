/*
 * Defines the JSON shape of a TIA Portal hardware configuration: a project holds devices and
 * subnets side by side, each device holds racks, and each rack holds modules. As in the chart
 * models, JsonProperty fixes the camelCase keys, and strings and lists start empty so unset values
 * serialize as "" and [].
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TiaOpennessWrapper.Models
{
    /// <summary>
    /// Result class for TIA Portal hardware configuration.
    /// </summary>
    public class TiaHwConfigInfo
    {
        [JsonProperty("projectName")]
        public string ProjectName { get; set; } = "";

        [JsonProperty("devices")]
        public List<TiaHwDeviceInfo> Devices { get; set; } = new List<TiaHwDeviceInfo>();

        [JsonProperty("subnets")]
        public List<TiaSubnetInfo> Subnets { get; set; } = new List<TiaSubnetInfo>();
    }

    /// <summary>
    /// Result class for TIA Portal racks.
    /// </summary>
    public class TiaRackInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// An int, so a rack whose number is never set serializes as 0.
        /// </summary>
        [JsonProperty("rackNumber")]
        public int RackNumber { get; set; }

        [JsonProperty("modules")]
        public List<TiaModuleInfo> Modules { get; set; } = new List<TiaModuleInfo>();
    }
    /// <summary>
    /// Reached only through TiaHwConfigInfo.Devices; racks nest beneath it.
    /// </summary>
    public class TiaHwDeviceInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("typeIdentifier")]
        public string TypeIdentifier { get; set; } = "";

        [JsonProperty("racks")]
        public List<TiaRackInfo> Racks { get; set; } = new List<TiaRackInfo>();
    }

    /// <summary>
    /// Subnets belong to the project, not to a device.
    /// </summary>
    public class TiaSubnetInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("typeIdentifier")]
        public string TypeIdentifier { get; set; } = "";
    }

    public class TiaModuleInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("typeIdentifier")]
        public string TypeIdentifier { get; set; } = "";

        /// <summary>
        /// Zero when unset, like RackNumber.
        /// </summary>
        [JsonProperty("positionNumber")]
        public int PositionNumber { get; set; }
    }
}
