// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;

namespace Siemens.Engineering
{
    public partial class Project
    {
        public Composition<Subnet> Subnets => field ??= new(this);
    }
}

namespace Siemens.Engineering.HW
{
    public enum AddressIoType { Input, Output }
    public enum NetType { Ethernet }
    public enum MediaRedundancyRole { NotInRing, Manager, Client, ManagerAuto }

    public class Address : EngineeringObject
    {
        public AddressIoType IoType { get; internal set; }
        public int StartAddress { get; set; }
        /// <summary>In bits.</summary>
        public int Length { get; internal set; }
    }

    public class Subnet : EngineeringObject
    {
        public Subnet() { }
        public Subnet(string name) => Name = name;
        public string Name { get; set; } = "";
    }

    public class IoSystem : EngineeringObject
    {
        public IoSystem() { }
        public IoSystem(string name) => Name = name;
        public string Name { get; set; } = "";
    }

    /// <summary>In the project file, ConnectedSubnet="PN/IE_1" connects the node to the project's subnet of that name (added when missing).</summary>
    public class Node : EngineeringObject
    {
        public string? Address { get; set; }
        public string? SubnetMask { get; set; }
        public string? PnDeviceName { get; set; }
        public bool PnDeviceNameAutoGeneration { get; set; }
        public Subnet? ConnectedSubnet { get; internal set => field = value == null ? null : Subnets.Find(value.Name) ?? Subnets.Add(value); }
        Composition<Subnet> Subnets => ProjectOf(this).Subnets;

        public void ConnectToSubnet(Subnet subnet) => ConnectedSubnet = subnet;
        public Subnet CreateAndConnectToSubnet(string name) => ConnectedSubnet = Subnets.Create(name);
        public void DisconnectFromSubnet() => ConnectedSubnet = null;

        internal static Project ProjectOf(IEngineeringObject item) => item as Project ?? ProjectOf(item.Parent!);
    }

    /// <summary>In the project file: &lt;IoController IoSystem="PROFINET IO-System"/&gt;.</summary>
    public class IoController : EngineeringObject
    {
        public IoSystem? IoSystem { get; internal set; }
        public IoSystem CreateIoSystem(string name) => IoSystem = new IoSystem(name);
    }

    /// <summary>In the project file: &lt;IoConnector ConnectedToIoSystem="PROFINET IO-System" PnDeviceNumber="1"/&gt;.</summary>
    public class IoConnector : EngineeringObject
    {
        public int PnDeviceNumber { get; set; }
        public IoSystem? ConnectedToIoSystem { get; internal set; }
        public void ConnectToIoSystem(IoSystem ioSystem) => ConnectedToIoSystem = ioSystem;
        public void DisconnectFromIoSystem() => ConnectedToIoSystem = null;
    }

    public class MrpInstance : EngineeringObject
    {
        public MediaRedundancyRole MediaRedundancyRole { get; set; }
    }
}

namespace Siemens.Engineering.HW.Features
{
    /// <summary>A device item's network interface: in the project file, a &lt;NetworkInterface&gt; element below the item.</summary>
    public class NetworkInterface : EngineeringObject, IFileService
    {
        public NetType InterfaceType { get; internal set; } = NetType.Ethernet;
        public Composition<Node> Nodes => field ??= new(this);
        public Composition<IoController> IoControllers => field ??= new(this);
        public Composition<IoConnector> IoConnectors => field ??= new(this);
    }

    /// <summary>
    /// A device item's port: in the project file, a &lt;NetworkPort&gt; element below the item;
    /// Partner="IO_1/Port_1" links it to the port of that item (device name / item name), which the file lists before it.
    /// </summary>
    public class NetworkPort : EngineeringObject, IFileService
    {
        readonly List<NetworkPort> connected = [];
        public IList<NetworkPort> ConnectedPorts => connected.ToList();

        public string? Partner
        {
            get;
            internal set
            {
                field = value;
                var (device, item) = (value!.Split('/')[0], value.Split('/')[^1]);
                var port = Node.ProjectOf(this).Descendants().OfType<Device>().FirstOrDefault(d => d.Name == device)?
                    .Descendants().OfType<DeviceItem>().FirstOrDefault(i => i.Name == item)?.GetService<NetworkPort>();
                ConnectToPort(port ?? throw new EngineeringException($"Partner '{value}' names no port listed before this one"));
            }
        }

        public void ConnectToPort(NetworkPort port)
        {
            connected.Add(port);
            port.connected.Add(this);
        }

        public void DisconnectFromPort(NetworkPort port)
        {
            connected.Remove(port);
            port.connected.Remove(this);
        }
    }

    /// <summary>An interface item's media redundancy: in the project file, &lt;MrpInstancesOwner&gt;&lt;MrpInstance MediaRedundancyRole="Manager"/&gt;&lt;/MrpInstancesOwner&gt;.</summary>
    public class MrpInstancesOwner : EngineeringObject, IFileService
    {
        public Composition<MrpInstance> MrpInstances => field ??= new(this);
    }
}
