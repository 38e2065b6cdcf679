// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Xml.Linq;
using Siemens.Engineering.SW.Alarm.TextLists;

namespace Siemens.Engineering.SW.Alarm
{
    public class PlcAlarmTextlistGroup : EngineeringObject
    {
        public Composition<PlcAlarmUserTextlist> PlcAlarmUserTextlists => field ??= new(this);
    }
}

namespace Siemens.Engineering.SW.Alarm.TextLists
{
    /// <summary>In the project file: &lt;PlcAlarmUserTextlist Name="States"&gt;&lt;PlcAlarmUserTextlistEntry Value="0" Text="Off"/&gt;…</summary>
    public class PlcAlarmUserTextlist : EngineeringObject
    {
        public string Name { get; set; } = "";
        public Composition<PlcAlarmUserTextlistEntry> Entries => field ??= new(this);

        /// <summary>Writes the list and its entries as one .s7tl document; a list without entries cannot be exported.</summary>
        public DocumentResult ExportAsDocument(FileInfo path)
        {
            if (Entries.Count == 0) return new(DocumentResultState.Error, [new($"The text list '{Name}' has no entries")]);
            new XDocument(new XElement("TextList", new XAttribute("Name", Name),
                Entries.Select(e => new XElement("Entry", new XAttribute("Value", e.Value), e.Text)))).Save(path.FullName);
            return new(DocumentResultState.Success, []);
        }
    }

    public class PlcAlarmUserTextlistEntry : EngineeringObject
    {
        public string Value { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public enum DocumentResultState { Success, Error }
    public sealed record DocumentResultMessage(string Message);
    public sealed record DocumentResult(DocumentResultState State, IList<DocumentResultMessage> Messages);
}
