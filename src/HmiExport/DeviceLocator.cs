/*
 * Declares a contract that finds a device by name and returns its PLC software, plus two enums
 * with explicit values.
 */
namespace HmiExport
{
    public interface DeviceLocator
    {
        Siemens.Engineering.HW.Device FindDevice(string name);
        Siemens.Engineering.SW.PlcSoftware GetPlcSoftware(Siemens.Engineering.HW.Device device);
    }
}

namespace FunctionChartExport
{
    internal enum ChannelRole
    {
        Primary = 0,
        PrimaryAlt = 1,
        Backup = 2
    }

    public enum SignalLevel
    {
        Low = 0,
        LowAlt = 1,
        High = 2
    }
}
