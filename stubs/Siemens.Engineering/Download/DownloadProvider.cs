// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.Online.Configurations;

namespace Siemens.Engineering.Download;

[Flags]
public enum DownloadOptions { None = 0, Hardware = 1, Software = 2, Changes = 4 }

public enum DownloadResultState { Success, Information, Warning, Error }

public delegate void DownloadConfigurationDelegate(DownloadConfiguration configuration);

/// <summary>
/// A service of a CPU device item. Its attributes are the PLC's state as the project file gives it:
/// whether it runs, the blocks that differ from the PLC (ChangedBlocks) and the data blocks whose
/// structure differs (ReinitBlocks), comma-separated; its protection Password and, with user
/// management, the User to log on as.
/// </summary>
public class DownloadProvider : EngineeringObject
{
    public ConnectionConfiguration Configuration => field ??= Own(new ConnectionConfiguration());
    public bool Running { get; internal set; }
    public string ChangedBlocks { get; internal set; } = "";
    public string ReinitBlocks { get; internal set; } = "";
    public string Password { get; internal set; } = "";
    public string User { get; internal set; } = "";

    /// <summary>
    /// Goes online through <paramref name="target"/>, asks the questions this scope and the PLC's
    /// state raise, and downloads only when every one is answered; the PLC's changed blocks are
    /// then in the PLC.
    /// </summary>
    public DownloadResult Download(IConfiguration target, DownloadConfigurationDelegate preDownload, DownloadConfigurationDelegate postDownload, DownloadOptions options)
    {
        // Nothing is sent to any device. The questions and messages are built from this object's
        // own Running, ChangedBlocks, ReinitBlocks, Password and User values, and ChangedBlocks
        // and ReinitBlocks are then cleared. Openness, by contrast, performs a real download to
        // the PLC over the given target interface.
        var result = new DownloadResult();
        var plc = ((DeviceItem)Parent!).Name;
        if (User != "")
        {
            var login = new OnlineAuthenticationConfiguration();
            Configuration.Legitimate(login);
            var credentials = login.OnlineCredentials;
            if (credentials.Type != UserType.ProjectUser || credentials.Name != User || credentials.Password != Password)
                return result.Add(DownloadResultState.Error, $"Access to {plc} denied for '{credentials.Name}'");
        }
        result.Add(DownloadResultState.Information, $"Online with {plc} through {((ConfigurationTargetInterface)target).Name}");
        var reinit = ReinitBlocks.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var blocks = ChangedBlocks.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Union(reinit).ToList();
        bool software = options.HasFlag(DownloadOptions.Software), hardware = options.HasFlag(DownloadOptions.Hardware);
        var questions = new List<DownloadConfiguration>();
        if (Password != "" && User == "") questions.Add(new DownloadPasswordConfiguration { Message = $"{plc} is protected: the download needs its password", Expected = Password });
        if (Running && (software || hardware || reinit.Length > 0)) questions.Add(new StopModules { Message = $"{plc} must be stopped for this download" });
        else if (Running && blocks.Count > 0) questions.Add(new ConsistentBlocksDownload { Message = $"Download {string.Join(", ", blocks)} consistently while {plc} runs" });
        if (software) questions.Add(new AllBlocksDownload { Message = $"All blocks of {plc} are downloaded" });
        foreach (var block in reinit)
            questions.Add(software ? new DataBlockReinitialization { Message = $"{block}: its structure in the PLC differs; {plc} stops and its data is reinitialized" }
                : new DataBlockReinitializationOrKeepActualValues { Message = $"{block}: its structure in the PLC differs; reinitialize it or keep its actual values" });
        questions.ForEach(question => preDownload(question));
        if (questions.FirstOrDefault(question => !question.Answered) is { } open)
            return result.Add(DownloadResultState.Error, $"Download cancelled: {open.Message}");
        bool stopped = Running && questions.Any(question => question is StopModules or DataBlockReinitialization);
        if (stopped) result.Add(DownloadResultState.Information, $"{plc} stopped");
        if (hardware) result.Add(DownloadResultState.Success, $"Hardware configuration of {plc} downloaded");
        if (software) result.Add(DownloadResultState.Success, $"All blocks of {plc} downloaded");
        foreach (var block in blocks) result.Add(DownloadResultState.Success, $"{block} downloaded");
        foreach (var (block, question) in reinit.Zip(questions.TakeLast(reinit.Length)))
            result.Add(DownloadResultState.Information, block + (question is DataBlockReinitializationOrKeepActualValues { CurrentSelection: DataBlockReinitializationOrKeepActualValuesSelections.KeepActualDataValues } ? ": actual values kept" : " reinitialized"));
        ChangedBlocks = ReinitBlocks = "";
        if (!stopped) return result;
        var start = new StartModules { Message = $"Start {plc} after the download" };
        postDownload(start);
        Running = start.Answered;
        return result.Add(Running ? DownloadResultState.Information : DownloadResultState.Warning, Running ? $"{plc} started" : $"{plc} stays stopped");
    }
}

/// <summary>The messages of one download; its state and counts come from them.</summary>
public class DownloadResult : EngineeringObject
{
    public DownloadResultMessageComposition Messages => field ??= new(this);
    public int ErrorCount => Messages.Sum(m => m.ErrorCount);
    public int WarningCount => Messages.Sum(m => m.WarningCount);
    public DownloadResultState State => ErrorCount > 0 ? DownloadResultState.Error : WarningCount > 0 ? DownloadResultState.Warning : DownloadResultState.Success;

    internal DownloadResult Add(DownloadResultState state, string message)
    {
        Messages.Add(new DownloadResultMessage { State = state, Message = message, DateTime = DateTime.Now });
        return this;
    }
}

public class DownloadResultMessage : EngineeringObject
{
    public DateTime DateTime { get; internal set; }
    public string Message { get; internal set; } = "";
    public DownloadResultState State { get; internal set; }
    public DownloadResultMessageComposition Messages => field ??= new(this);
    public int ErrorCount => Messages.Sum(m => m.ErrorCount) + (State == DownloadResultState.Error ? 1 : 0);
    public int WarningCount => Messages.Sum(m => m.WarningCount) + (State == DownloadResultState.Warning ? 1 : 0);
}

public class DownloadResultMessageComposition(EngineeringObject owner) : Composition<DownloadResultMessage>(owner);
