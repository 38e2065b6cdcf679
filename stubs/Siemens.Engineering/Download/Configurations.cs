// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Security;

namespace Siemens.Engineering.Download.Configurations;

/// <summary>A question a download asks its callback; left unanswered, it cancels the download.</summary>
public abstract class DownloadConfiguration : EngineeringObject
{
    public string Message { get; internal set; } = "";
    internal abstract bool Answered { get; }
}

/// <summary>A question answered by choosing a selection; the first one, NoAction, answers nothing.</summary>
public abstract class DownloadSelection<TSelection> : DownloadConfiguration where TSelection : struct, Enum
{
    public TSelection CurrentSelection { get; set; }
    internal override bool Answered => !CurrentSelection.Equals(default(TSelection));
}

public class StopModules : DownloadSelection<StopModulesSelections>;
public class StartModules : DownloadSelection<StartModulesSelections>;
public class ConsistentBlocksDownload : DownloadSelection<ConsistentBlocksDownloadSelections>;
public class AllBlocksDownload : DownloadSelection<AllBlocksDownloadSelections>;
public class DataBlockReinitialization : DownloadSelection<DataBlockReinitializationSelections>;
public class DataBlockReinitializationOrKeepActualValues : DownloadSelection<DataBlockReinitializationOrKeepActualValuesSelections>;
public class SecretManagementDownload : DownloadSelection<SecretManagementPreDownloadSelections>;
public class DifferentTargetConfiguration : DownloadSelection<DifferentTargetConfigurationSelections>;
public class ActiveTestCanBeAborted : DownloadSelection<ActiveTestCanBeAbortedSelections>;
public class ActiveTestCanPreventDownload : DownloadSelection<ActiveTestCanPreventDownloadSelections>;

public enum StopModulesSelections { NoAction, StopAll }
public enum StartModulesSelections { NoAction, StartModule }
public enum ConsistentBlocksDownloadSelections { NoAction, ConsistentDownload }
public enum AllBlocksDownloadSelections { NoAction, DownloadAllBlocks }
public enum DataBlockReinitializationSelections { NoAction, StopPlcAndReinitialize }
public enum DataBlockReinitializationOrKeepActualValuesSelections { NoAction, ReinitializeDataBlocks, KeepActualDataValues }
public enum SecretManagementPreDownloadSelections { NoAction, Nothing }
public enum DifferentTargetConfigurationSelections { NoAction, AcceptAll }
public enum ActiveTestCanBeAbortedSelections { NoAction, AcceptAll }
public enum ActiveTestCanPreventDownloadSelections { NoAction, AcceptAll }

/// <summary>Asks for the PLC's protection password; answered only by the right one.</summary>
public class DownloadPasswordConfiguration : DownloadConfiguration
{
    internal string Expected { get; init; } = "";
    string? given;
    public void SetPassword(SecureString password) => given = new System.Net.NetworkCredential("", password).Password;
    /// <summary>
    /// The password is compared with Expected, which comes from the provider's own Password
    /// attribute, whereas in Openness the PLC itself checks the password it is given.
    /// </summary>
    internal override bool Answered => given == Expected;
}

public class DownloadCheckConfiguration : DownloadConfiguration
{
    public bool Checked { get; set; }
    internal override bool Answered => Checked;
}
