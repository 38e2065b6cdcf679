// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.HmiUnified.Common;
using Siemens.Engineering.HmiUnified.HmiConnections;
using Siemens.Engineering.HmiUnified.HmiTags;
using Siemens.Engineering.HmiUnified.UI.ScreenGroup;
using Siemens.Engineering.HmiUnified.UI.Screens;

namespace Siemens.Engineering.HmiUnified
{
    /// <summary>The software of a WinCC Unified device; in the project file below a &lt;DeviceItem&gt;.</summary>
    public class HmiSoftware : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<HmiScreen> Screens => field ??= new(this);
        public HmiScreenGroupComposition ScreenGroups => field ??= new(this);
        public Composition<HmiTagTable> TagTables => field ??= new(this);
        public HmiTagTableGroupComposition TagTableGroups => field ??= new(this);
        public HmiTagComposition Tags => field ??= new(this);
        public Composition<HmiConnection> Connections => field ??= new(this);
        public HmiRuntimeSettings RuntimeSettings => field ??= Own(new HmiRuntimeSettings());
        public HmiListComposition<HmiTextList> HmiTextLists => field ??= new(this);
        public HmiListComposition<HmiSystemTextList> HmiSystemTextLists => field ??= new(this);
        public HmiListComposition<HmiGraphicList> HmiGraphicLists => field ??= new(this);
        public Composition<HmiDiscreteAlarm> DiscreteAlarms => field ??= new(this);
        public Composition<HmiAnalogAlarm> AnalogAlarms => field ??= new(this);
        public Composition<HmiAlarmClass> AlarmClasses => field ??= new(this);
        public Composition<HmiAlarmLog> AlarmLogs => field ??= new(this);
        public Composition<HmiDataLog> DataLogs => field ??= new(this);

        /// <summary>The software an object lies in.</summary>
        internal static HmiSoftware? Of(IEngineeringObject? item)
        {
            while (item != null && item is not HmiSoftware) item = item.Parent;
            return item as HmiSoftware;
        }
    }

    /// <summary>All tags of the software, whichever table holds them.</summary>
    public class HmiTagComposition(HmiSoftware software)
    {
        public HmiTag? Find(string name) => software.Descendants().OfType<HmiTag>().FirstOrDefault(t => t.Name == name);

        public HmiTag Create(string name, string tagTableName) =>
            (software.Descendants().OfType<HmiTagTable>().FirstOrDefault(t => t.Name == tagTableName)
                ?? throw new EngineeringException($"The tag table '{tagTableName}' does not exist")).Tags.Create(name);
    }

    /// <summary>
    /// This stub declares no properties of its own, unlike the Openness HmiRuntimeSettings, which
    /// holds runtime settings such as the start screen.
    /// </summary>
    public class HmiRuntimeSettings : EngineeringObject { }

    public abstract class HmiNamedObject : EngineeringObject
    {
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Each of these lists, alarms and logs carries only a name in this stub, whereas the Openness
    /// classes have further properties, such as the entries of a list or the alarm class of an
    /// alarm.
    /// </summary>
    public class HmiTextList : HmiNamedObject;
    public class HmiSystemTextList : HmiNamedObject;
    public class HmiGraphicList : HmiNamedObject;
    public class HmiDiscreteAlarm : HmiNamedObject;
    public class HmiAnalogAlarm : HmiNamedObject;
    public class HmiAlarmClass : HmiNamedObject;
    public class HmiAlarmLog : HmiNamedObject;
    public class HmiDataLog : HmiNamedObject;

    /// <summary>Text and graphic lists: exported together into one "NAME.hmi.yml" file listing their names.</summary>
    public class HmiListComposition<T>(EngineeringObject owner) : Composition<T>(owner) where T : HmiNamedObject
    {
        public FileInfo Export(DirectoryInfo folder, string name)
        {
            var file = new FileInfo(Path.Combine(folder.FullName, name + ".hmi.yml"));
            File.WriteAllLines(file.FullName, this.Select(list => "  - Name: " + list.Name).Prepend(name + ":"));
            return file;
        }
    }
}

namespace Siemens.Engineering.HmiUnified.Common
{
    public sealed record HmiValidationResult(string PropertyName, IList<string> Errors, IList<string> Warnings);
}

namespace Siemens.Engineering.HmiUnified.HmiConnections
{
    public class HmiConnection : EngineeringObject
    {
        public string Name { get; set; } = "";
        /// <summary>The PLC at the other end.</summary>
        public string Partner { get; set; } = "";
    }
}

namespace Siemens.Engineering.HmiUnified.HmiTags
{
    public class HmiTagTable : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<HmiTag> Tags => field ??= new(this);
    }

    public class HmiTagTableGroup : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<HmiTagTable> TagTables => field ??= new(this);
        public HmiTagTableGroupComposition Groups => field ??= new(this);
    }

    public class HmiTagTableGroupComposition(EngineeringObject owner) : Composition<HmiTagTableGroup>(owner);

    /// <summary>
    /// This stub tag has only a name, a connection and a PLC tag, unlike the Openness HmiTag, which
    /// also has a data type and further settings.
    /// </summary>
    public class HmiTag : EngineeringObject
    {
        public string Name { get; set; } = "";
        /// <summary>The name of the HMI connection; empty for an internal tag.</summary>
        public string Connection { get; set; } = "";
        /// <summary>The PLC tag the tag reads through its connection.</summary>
        public string PlcTag { get; set; } = "";

        /// <summary>An error when the connection is not one of the software's.</summary>
        public IList<HmiValidationResult> Validate() =>
            Connection.Length > 0 && HmiSoftware.Of(this)?.Connections.Find(Connection) == null
                ? [new(nameof(Connection), ["The connection '" + Connection + "' does not exist"], [])] : [];
    }
}
