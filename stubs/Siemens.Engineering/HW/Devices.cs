// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering.HW
{
    public class Device : EngineeringObject
    {
        public string Name { get; set; } = "";
        public DeviceItemComposition DeviceItems => field ??= new(this);
        /// <summary>The device's comment: the project text the core holds (ExportProjectTexts).</summary>
        public MultilingualText? Comment { get; internal set; }
    }

    public enum DeviceItemClassifications { None, CPU, HM }

    /// <summary>Every item carries a SoftwareContainer service; its Software is set when the project file puts software below the item. A CPU also carries a DownloadProvider.</summary>
    public class DeviceItem : EngineeringObject
    {
        public DeviceItem() => AddService(new SoftwareContainer());
        public string Name { get; set; } = "";
        public DeviceItemClassifications Classification { get; internal set { field = value; if (value == DeviceItemClassifications.CPU) AddService(new Download.DownloadProvider()); } }
        public DeviceItemComposition DeviceItems => field ??= new(this);
        public string? TypeIdentifier { get; internal set; }
        public int PositionNumber { get; internal set; }
        public Composition<Address> Addresses => field ??= new(this);

        /// <summary>The stand-in keeps a device's modules beside its rack: a module is plugged into the composition that holds this item.</summary>
        Composition<DeviceItem> Slots => (Composition<DeviceItem>)Container!;
        public bool CanPlugNew(string typeIdentifier, string name, int positionNumber) => Slots.All(i => i.PositionNumber != positionNumber);
        public DeviceItem PlugNew(string typeIdentifier, string name, int positionNumber) => Slots.Add(new DeviceItem { TypeIdentifier = typeIdentifier, Name = name, PositionNumber = positionNumber });
    }

    public abstract class DeviceGroup : EngineeringObject
    {
        public string Name { get; set; } = "";
        public DeviceComposition Devices => field ??= new(this);
    }

    public class DeviceUserGroup : DeviceGroup
    {
        public DeviceUserGroupComposition Groups => field ??= new(this);
    }

    public class DeviceSystemGroup : DeviceGroup { }

    public class DeviceComposition(EngineeringObject owner) : Composition<Device>(owner)
    {
        /// <summary>A device with one item of the given type; nothing comes from a catalog, so the item gets a plain Ethernet interface with one node, an IO controller and an IO connector, media redundancy and two ports.</summary>
        public Device CreateWithItem(string typeIdentifier, string itemName, string deviceName)
        {
            var device = Create(deviceName);
            var item = device.DeviceItems.Add(new DeviceItem { Name = itemName, TypeIdentifier = typeIdentifier });
            item.AddService(new MrpInstancesOwner()).MrpInstances.Add(new MrpInstance());
            for (int port = 1; port <= 2; port++) item.DeviceItems.Add(new DeviceItem { Name = "Port_" + port, PositionNumber = port }).AddService(new NetworkPort());
            var network = item.AddService(new NetworkInterface());
            network.Nodes.Add(new Node());
            network.IoControllers.Add(new IoController());
            network.IoConnectors.Add(new IoConnector());
            return device;
        }
    }
    public class DeviceItemComposition(EngineeringObject owner) : Composition<DeviceItem>(owner);
    public class DeviceUserGroupComposition(EngineeringObject owner) : Composition<DeviceUserGroup>(owner);
}

namespace Siemens.Engineering.HW.Features
{
    public class SoftwareContainer : EngineeringObject
    {
        public IEngineeringObject? Software { get; internal set; }
    }
}
