/*
 * Holds the fixed tables that decide which license bit an operation name needs and how a gate
 * counts it. Matrix maps each known operation name, matched case-sensitively, to an Edition value,
 * and FeatureIds turns an Edition into a dotted feature id. GetCategory combines two explicit name
 * sets with Matrix: the five file imports and seven create/delete operations get their own kinds,
 * Core operations get CoreDefault, and everything else, including unknown names, is NotGated.
 * Edition and GatePathKind give several names to one value, so aliases compare equal.
 */
using System;
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>
    /// Maps operation names to the license group that gates them.
    /// </summary>
    internal static class OperationCatalog
    {
        internal const uint CatalogVersion = 7;

        /// <summary>
        /// For an unknown or differently cased name, returns false and sets edition to its default,
        /// None. A null name makes the dictionary throw.
        /// </summary>
        internal static bool TryGetGroup(string operation, out Edition edition)
        {
            return Matrix.TryGetValue(operation, out edition);
        }

        /// <summary>
        /// Editions without a FeatureIds entry fall back to the enum's text form. These include
        /// Free, whose value 0 has no entry, and combined values such as Core | Pro.
        /// </summary>
        internal static string GetOperationId(Edition edition)
        {
            string value;
            if (!FeatureIds.TryGetValue(edition, out value))
                return edition.ToString();
            return value;
        }

        /// <summary>
        /// Returns true only for the five names in EditionOperations, the same set that gives the
        /// Edition kind in GetCategory.
        /// </summary>
        internal static bool IsFileImportOperation(string operation)
        {
            return EditionOperations.Contains(operation);
        }

        /// <summary>
        /// Checks in a fixed order: the two sets first, then Matrix. Examples: ImportXmlFileToTia
        /// gives Edition, CreateInstanceDB gives PerItemCounter and ExportBlocks (Core) gives
        /// CoreDefault. ExportUnits (ProSoftwareUnits), Connect (Free) and an unknown name all give
        /// NotGated.
        /// </summary>
        internal static GatePathKind GetCategory(string operation)
        {
            // A name in either set takes that set's kind even if Matrix lacks it, although
            // FilterUnknownOperations would still report it as unknown.
            if (EditionOperations.Contains(operation))
                return GatePathKind.Edition;
            if (PerItemCounterOperations.Contains(operation))
                return GatePathKind.PerItemCounter;
            Edition edition;
            // Any value other than Core falls through to NotGated, including a CoreImportLimited
            // name that is in neither set.
            if (!Matrix.TryGetValue(operation, out edition) || edition != Edition.Core)
                return GatePathKind.NotGated;
            return GatePathKind.CoreDefault;
        }

        /// <summary>
        /// Returns the names missing from Matrix, in input order with duplicates kept. Matching is
        /// case-sensitive, so exportblocks is reported as unknown. An empty input gives an empty
        /// list.
        /// </summary>
        internal static IReadOnlyList<string> FilterUnknownOperations(IEnumerable<string> operations)
        {
            var unknown = new List<string>();
            foreach (var operation in operations)
            {
                if (!Matrix.ContainsKey(operation))
                    unknown.Add(operation);
            }
            return unknown;
        }

        /// <summary>
        /// Enumerates the Matrix keys, in no guaranteed order.
        /// </summary>
        internal static IEnumerable<string> GetOperationNames()
        {
            return Matrix.Keys;
        }

        /// <summary>
        /// Keyed by Edition value, so Ping also answers for its alias Basic, Core for Read, and
        /// CoreImportLimited for Write and Import.
        /// </summary>
        private static readonly IReadOnlyDictionary<Edition, string> FeatureIds =
            new Dictionary<Edition, string>
            {
                { Edition.Ping, "core.connect" },
                { Edition.Core, "core.importFromTia" },
                { Edition.CoreImportLimited, "core.exportToTia.limited" },
                { Edition.Pro, "pro.exportToTia.unlimited" },
                { Edition.ProWorkspaceInit, "pro.workspaceInit" },
                { Edition.ProCli, "pro.cli" },
                { Edition.ProLmTools, "pro.lmTools" },
                { Edition.ProHwConfigImport, "pro.hwConfigImport" },
                { Edition.ProCrossReferences, "pro.crossReferences" },
                { Edition.ProSoftwareUnits, "pro.softwareUnits" },
                { Edition.ProHmi, "pro.hmi" },
                { Edition.ProLanguages, "pro.languages" },
                { Edition.ProLibraries, "pro.libraries" },
                { Edition.ProDownloadToPlc, "pro.downloadToPlc" },
                { Edition.ProAll, "pro.all" }
            };

        /// <summary>
        /// The ordinal comparer makes lookups case-sensitive. A repeated key would make this
        /// initializer throw during type initialization, after which every member of
        /// OperationCatalog fails, so each name must appear only once.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, Edition> Matrix =
            new Dictionary<string, Edition>(StringComparer.Ordinal)
            {
                // Always allowed
                { "Connect", Edition.Free },
                { "Disconnect", Edition.Free },
                { "Detach", Edition.Free },
                { "Ping", Edition.Free },
                { "ListInstances", Edition.Free },
                { "GetProjects", Edition.Free },
                { "OpenProject", Edition.Free },
                { "SelectProject", Edition.Free },
                { "GetProjectStructure", Edition.Free },

                // Core export
                { "ExportBlocks", Edition.Core },
                { "ExportBlock", Edition.Core },
                { "ExportBlockWithPath", Edition.Core },
                { "ExportBlockGroup", Edition.Core },
                { "ExportBlockGroupWithPath", Edition.Core },
                { "ExportTagTables", Edition.Core },
                { "ExportUserDataTypes", Edition.Core },
                { "ExportWatchTables", Edition.Core },
                { "ExportPlcAlarmTextLists", Edition.Core },
                { "ExportTechnologyObjects", Edition.Core },
                { "ExportSingleTagTable", Edition.Core },
                { "ExportSingleUdt", Edition.Core },
                { "ExportSingleWatchTable", Edition.Core },
                { "ExportTagTablesFromGroup", Edition.Core },
                { "ExportUdtsFromGroup", Edition.Core },
                { "ExportWatchTablesFromGroup", Edition.Core },
                { "ExportCfcCharts", Edition.Core },

                { "CleanExportCaches", Edition.Free },

                { "CompileSoftware", Edition.Free },
                { "ValidateProject", Edition.Free },

                { "ImportXmlFileToTia", Edition.CoreImportLimited },
                { "ImportXmlFolderToTia", Edition.CoreImportLimited },
                { "ImportXlsxFileToTia", Edition.CoreImportLimited },
                { "ImportXlsxFolderToTia", Edition.CoreImportLimited },
                { "ImportCfcChartsToTia", Edition.CoreImportLimited },

                { "ValidateCfcCharts", Edition.Free },

                { "CreateInstanceDB", Edition.CoreImportLimited },
                { "CreateBlockGroups", Edition.CoreImportLimited },
                { "DeleteOrphanedBlockGroups", Edition.CoreImportLimited },
                { "DeleteOrphanedTagTables", Edition.CoreImportLimited },
                { "DeleteOrphanedTypes", Edition.CoreImportLimited },
                { "DeleteOrphanedWatchTables", Edition.CoreImportLimited },
                { "DeleteOrphanedTechnologyObjects", Edition.CoreImportLimited },

                // Software Units
                { "ListUnits", Edition.ProSoftwareUnits },
                { "ExportUnits", Edition.ProSoftwareUnits },
                { "ExportUnit", Edition.ProSoftwareUnits },
                { "ImportXmlFileToUnit", Edition.ProSoftwareUnits },
                { "ImportXmlFolderToUnit", Edition.ProSoftwareUnits },
                { "ImportUnit", Edition.ProSoftwareUnits },
                { "DeleteOrphanedUnits", Edition.ProSoftwareUnits },
                { "DeleteOrphanedUnitItems", Edition.ProSoftwareUnits },

                // Libraries
                { "ExportLibraryTypes", Edition.ProLibraries },
                { "ExportLibraryFolder", Edition.ProLibraries },
                { "ExportLibraryType", Edition.ProLibraries },

                // Cross References
                { "ExportCrossReferences", Edition.ProCrossReferences },

                // WinCC
                { "ExportWinccTags", Edition.ProHmi },

                // HW Config
                { "ImportHwConfig", Edition.ProHwConfigImport },
                { "ImportDeviceHwConfig", Edition.ProHwConfigImport },
                { "ExportHwConfigFileToTia", Edition.ProHwConfigImport },
                { "ExportHwConfigFolderToTia", Edition.ProHwConfigImport },
                { "ImportNetworkFileToTia", Edition.ProHwConfigImport },
                { "ExportNetwork", Edition.ProHwConfigImport },

                { "ExportHwdDocuments", Edition.ProHwConfigImport },
                { "ImportHwdDocuments", Edition.ProHwConfigImport },

                // HMI (Panel + Unified)
                { "GetHmiSoftwareStructure", Edition.ProHmi },
                { "ExportHmiScreens", Edition.ProHmi },
                { "ExportHmiTags", Edition.ProHmi },
                { "ExportHmiConnections", Edition.ProHmi },
                { "ExportAllHmi", Edition.ProHmi },
                { "BindSvgHmiWidget", Edition.ProHmi },

                { "ImportUnifiedScreenToTia", Edition.ProHmi },
                { "ImportUnifiedScriptsToTia", Edition.ProHmi },
                { "ExportHmiObjects", Edition.ProHmi },
                { "ImportUnifiedHmiFileToTia", Edition.ProHmi },
                { "ImportClassicHmiFileToTia", Edition.ProHmi },
                { "DeleteOrphanedHmiObjects", Edition.ProHmi },
                { "CreateHmiFolders", Edition.ProHmi },

                // Languages
                { "GetProjectLanguages", Edition.ProLanguages },
                { "ExportProjectTexts", Edition.ProLanguages },
                { "ImportProjectTexts", Edition.ProLanguages },
                { "ExportProjectGraphics", Edition.ProHmi },
                { "ImportProjectGraphics", Edition.ProHmi },

                // Project Remote
                { "DownloadToPlc", Edition.ProDownloadToPlc },

                // Licensing - always allowed
                { "GetLicenseStatus", Edition.Free },
                { "CreateActivationRequest", Edition.Free },
                { "ActivateLicense", Edition.Free },
                { "DeactivateLicense", Edition.Free },
                { "SetLicenseBlocked", Edition.Free },
                { "GetLicenseKey", Edition.Free },
                { "GetHardwareId", Edition.Free },
                { "BeginLimitedOperation", Edition.Free },
                { "EndLimitedOperation", Edition.Free }
            };

        /// <summary>
        /// Names that GetCategory gives the Edition kind; each is also mapped to CoreImportLimited
        /// in Matrix.
        /// </summary>
        private static readonly ISet<string> EditionOperations =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "ImportXmlFileToTia",
                "ImportXmlFolderToTia",
                "ImportXlsxFileToTia",
                "ImportXlsxFolderToTia",
                "ImportCfcChartsToTia"
            };

        /// <summary>
        /// Names that GetCategory gives the PerItemCounter kind; each is also mapped to
        /// CoreImportLimited in Matrix. HashSet ignores a repeated name here instead of throwing.
        /// </summary>
        private static readonly ISet<string> PerItemCounterOperations =
            new HashSet<string>(StringComparer.Ordinal)
            {
                "CreateInstanceDB",
                "CreateBlockGroups",
                "DeleteOrphanedBlockGroups",
                "DeleteOrphanedTagTables",
                "DeleteOrphanedTypes",
                "DeleteOrphanedWatchTables",
                "DeleteOrphanedTechnologyObjects"
            };
    }
    /// <summary>
    /// One bit per feature id, in the layout of AccessFlags; Basic | Read | Write (7) is the free
    /// tier. OperationGroup names the same values.
    /// </summary>
    [Flags]
    internal enum Edition : uint
    {
        None = 0u,
        /// <summary>
        /// Free is 0, so an operation mapped to it carries no bit.
        /// </summary>
        Free = None,
        Ping = 1u,
        Basic = Ping,
        Core = 2u,
        Read = Core,
        CoreImportLimited = 4u,
        Write = CoreImportLimited,
        Import = CoreImportLimited,
        /// <summary>
        /// No member has the value 8; the single-bit Pro features start at 16.
        /// </summary>
        Pro = 16u,
        ProWorkspaceInit = 32u,
        ProCli = 64u,
        ProLmTools = 128u,
        ProHwConfigImport = 256u,
        ProCrossReferences = 512u,
        ProSoftwareUnits = 1024u,
        ProHmi = 2048u,
        ProLanguages = 4096u,
        ProLibraries = 8192u,
        ProDownloadToPlc = 16384u,
        /// <summary>
        /// This is the top bit of the 32-bit underlying type, 0x80000000.
        /// </summary>
        ProAll = 2147483648u
    }

    /// <summary>
    /// How the gate counts an operation; OperationCategory names the same values.
    /// </summary>
    internal enum GatePathKind
    {
        /// <summary>
        /// NotGated is 0, the enum's default, so an uninitialized value reads as NotGated.
        /// </summary>
        NotGated,
        Edition,
        /// <summary>
        /// Each alias shares the value of the member above it: Commit is 1, Start is 2 and Finish
        /// is 3, so comparing with either name gives the same result.
        /// </summary>
        Commit = Edition,
        PerItemCounter,
        Start = PerItemCounter,
        CoreDefault,
        Finish = CoreDefault
    }
}
