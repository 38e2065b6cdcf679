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

    public class DeviceComposition(EngineeringObject owner) : Composition<Device>(owner);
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
