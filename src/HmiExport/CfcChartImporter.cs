/*
 * Imports external CFC chart files into the chart folder of a PLC in a TIA Portal project and
 * reports an outcome for each file. The public Import finds the device and PLC on a worker thread
 * and passes the expanded file list to the internal Import. That method checks the project, checks
 * the blocks the charts use, exports the current charts into a temporary folder as a before
 * snapshot, and then sorts each file into created, skipped, unchanged, updated or held back.
 * ImportCharts writes the chosen charts to Data.xml, zips and imports them, exports them again and
 * compares them with the files, and may run a second round for charts that were dropped together
 * with charts an error names. Finish turns the chart infos and the file messages into statuses,
 * messages, counts and a summary line; the temporary folder is removed in a finally block once it
 * has been created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using FunctionChartExport;
using Licensing;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using TiaOpennessWrapper.Models;
using ChartExporter = Licensing.ChartExporter;

namespace HmiExport
{
    /// <summary>
    /// Writes the external chart files (<c>*.cfc.xml</c>) into the CFC charts of a PLC in the TIA Portal
    /// project: the charts are packed into <c>charts.xml.zip</c>, imported, exported again and compared
    /// with the files, and the outcome of every chart is reported.
    /// </summary>
    public class CfcChartImporter
    {
        /// <summary>
        /// Category passed with each message this class adds to the result, in both the
        /// result-level and the per-chart messages.
        /// </summary>
        private const string ChartCategory = "CFC chart";

        /// <summary>
        /// Finds a name between two slashes, such as Pump_A in "block /Pump_A/ failed". The
        /// lookbehind rejects a slash that follows a word character or another slash, so "x/y/"
        /// yields nothing, and group 1 can hold neither a slash nor whitespace.
        /// </summary>
        private static readonly Regex SlashedNamePattern = new Regex(@"(?<![\w/])/([^/\s]+)/", RegexOptions.Compiled);

        /// <summary>
        /// Used only by the public Import to resolve the device and its PLC software; set once by
        /// the constructor.
        /// </summary>
        private readonly DeviceLocator deviceLocator;

        public CfcChartImporter(DeviceLocator devices)
        {
            deviceLocator = devices ?? throw new ArgumentNullException(nameof(devices));
        }

        /// <summary>
        /// Import one or more CFC chart files (*.cfc.xml) into the chart folder of a PLC:
        /// new charts are created, an existing chart is overwritten (overwrite: true) or skipped.
        /// Charts that use one of <paramref name="changedBlocks"/> get their blocks checked and compiled first.
        /// </summary>
        public Task<object> Import(Project project, string device, string[] files, bool overwrite, bool compileBlocks, IReadOnlyCollection<string> changedBlocks = null, bool compare = false)
        {
            // The work runs on a thread-pool thread, and the task result is either the locator's
            // error object or the CfcChartImportResult, so callers have to check the type of the
            // result.
            return Task.Run(() =>
            {
                // A non-null error means the device or its PLC could not be resolved; in that case
                // nothing is read from the files.
                var (plcSoftware, plcDevice, error) = PlcSoftwareLocator.FindDeviceAndPlc(deviceLocator, project, device);
                if (error != null)
                {
                    return (object)error;
                }
                // The compare flag goes into the sendLog parameter of the internal overload, which
                // decides whether Finish receives the set of imported files.
                return Import(plcSoftware, plcDevice.Name, ChartFiles.ExpandPaths(files), overwrite, compileBlocks, changedBlocks, compare);
            });
        }

        /// <summary>
        /// Needs a non-null plcSoftware, since its Name is read at once. The order of steps
        /// matters: checks first, then the before export, then sorting the files, then the import,
        /// so every decision is made against the state TIA Portal held before this call.
        /// </summary>
        internal CfcChartImportResult Import(PlcSoftware plcSoftware, string device, IReadOnlyList<string> files, bool overwrite, bool compileBlocks, IReadOnlyCollection<string> changedBlocks = null, bool sendLog = false)
        {
            // Measures the whole run for TotalMs. The early returns through Fail skip Finish, so
            // those results carry no chart list and no TotalMs.
            Stopwatch stopwatch = Stopwatch.StartNew();
            CfcChartImportResult result = new CfcChartImportResult { Device = device, Plc = plcSoftware.Name };
            // An empty list fails before anything in TIA Portal is read or written.
            if (files.Count == 0)
            {
                return Fail(result, "No CFC chart files (*.cfc.xml) to export to TIA Portal.");
            }

            // The validator is needed for every later export and import. Null means it could not
            // be created, and parseError holds the reason.
            BlockValidator validator = BlockValidator.Create(plcSoftware, out string parseError);
            if (validator == null)
            {
                return Fail(result, parseError);
            }
            // A second check on the PLC software; a non-null string is the error text and stops
            // the run.
            string filesError = BlockValidator.Validate(plcSoftware);
            if (filesError != null)
            {
                return Fail(result, filesError);
            }

            List<ChartFile> orderedFiles = ChartFiles.LoadAll(files);
            // The error count of each file is taken now, before the block checks add errors, and
            // this same stored number is passed to every later IsRejected call for that file.
            Dictionary<ChartFile, int> chartOrder = orderedFiles.ToDictionary(file => file, file => ElementChecks.CountErrors(file));
            // The keys of this map decide which charts get their blocks checked at once and which
            // only after the sorting below, once it is known they will really be imported.
            Dictionary<ChartFile, IReadOnlyList<string>> usedBlocksByChart = BlockTypeUpdates.CollectChangedUsages(orderedFiles, changedBlocks);
            // the blocks of the charts that use no changed block are checked (and compiled) right away
            ISet<string> usedBlockNames = AddChangedBlockProblems(
                plcSoftware, orderedFiles.Where(file => !usedBlocksByChart.ContainsKey(file)).ToList(), true, null);
            // An info is created for every loaded file, including files that are rejected or held
            // back later, so Finish can report each of them.
            Dictionary<ChartFile, CfcChartImportInfo> chartInfos = orderedFiles.ToDictionary(file => file, file => new CfcChartImportInfo
            {
                Name = file.GetChartName(),
                FolderPath = file.GetChartGroup(),
                FilePath = file.GetFullPath()
            });
            // pendingCharts holds the files IsRejected does not reject; the rest never get a status here
            // and are only reported through their file messages in Finish.
            List<ChartFile> pendingCharts = orderedFiles
                .Where(file => !ElementChecks.IsRejected(file, sendLog, chartOrder[file])).ToList();

            // A fresh folder per run, named by a GUID in "N" format (32 hex digits, no hyphens),
            // so parallel runs do not share files.
            string directory = Path.Combine(Path.GetTempPath(), "tia-import-cfc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);

            // Everything after the folder is created runs inside try so the folder is deleted on
            // every exit, including the early return when the before export fails.
            try
            {
                // Holds the TIA Portal version of each pending chart, keyed by its chart name with
                // ordinal comparison, so names that differ only in case count as different charts.
                Dictionary<string, XDocument> chartsBefore = new Dictionary<string, XDocument>(StringComparer.Ordinal);
                // These empty defaults are used when no file is pending and the before export is
                // skipped.
                IReadOnlyList<string> sequenceBefore = Array.Empty<string>();
                IReadOnlyDictionary<string, string> tasksBefore = new Dictionary<string, string>(StringComparer.Ordinal);
                bool checkData = pendingCharts.Count > 0;
                if (checkData)
                {
                    // Only the pending chart names are exported. Messages about missing objects
                    // are left out below, since this list also holds charts that TIA Portal does
                    // not have yet.
                    ChartExportResult before = ChartExporter.ExportCharts(validator,
                        pendingCharts.Select(file => file.GetChartName()).ToList(), Path.Combine(directory, "before"));
                    ExportMessages(result, before.GetMessages(), before.GetNotes(), true);
                    if (before.Error != null)
                    {
                        // Fail sets Success to false and Finish still lists every chart; no file
                        // has been imported at this point.
                        return Finish(Fail(result, "Reading the charts from TIA Portal failed: " + before.Error),
                            chartInfos, stopwatch, null);
                    }
                    // Only charts whose names are pending are kept, because the export result may
                    // hold other charts; a name that appears twice keeps its last document.
                    foreach (ChartContext chart in before.GetAllItems()
                        .Where(chart => pendingCharts.Any(file => file.GetChartName() == chart.GetName())))
                    {
                        chartsBefore[chart.GetName()] = chart.GetDocument();
                    }
                    // The run sequence and the merged properties are kept so that ImportCharts can
                    // tell whether the import changed them.
                    sequenceBefore = before.GetDistinctNames();
                    tasksBefore = before.MergeProperties();
                }

                // Passed to PreserveForeignConnections together with the before document of an
                // existing chart.
                ISet<string> pendingChartNames = new HashSet<string>(pendingCharts.Select(file => file.GetChartName()), StringComparer.Ordinal);
                // Block type names from the before charts are only gathered when some chart uses a
                // changed block; otherwise the set stays empty.
                ISet<string> otherTypesInDevice = usedBlocksByChart.Count > 0
                    ? BlockTypeUpdates.CollectBlockTypeNames(chartsBefore.Values) : new HashSet<string>(StringComparer.Ordinal);

                List<ChartFile> toImport = new List<ChartFile>();
                List<ChartFile> chartsWithChangedBlocks = new List<ChartFile>();
                // For each file the checks run in this order: does TIA Portal have the chart, may
                // it be overwritten, does it differ, and is it held back because of its blocks. A
                // new chart is never compared.
                foreach (ChartFile file in pendingCharts)
                {
                    CfcChartImportInfo info = chartInfos[file];
                    // A chart missing from the before snapshot is treated as new.
                    if (!chartsBefore.TryGetValue(file.GetChartName(), out XDocument before))
                    {
                        // When either call returns true the file is held back: it gets no status
                        // here and is not imported. Because of the short-circuit,
                        // ApplyNeedsUpdateIssue is not called when ApplyPendingMessage already
                        // returned true.
                        if (BlockTypeUpdates.ApplyPendingMessage(file, usedBlocksByChart, otherTypesInDevice)
                            || BlockTypeUpdates.ApplyNeedsUpdateIssue(file, usedBlockNames))
                        {
                            continue;
                        }

                        info.Status = checkData ? "created" : "imported";
                        toImport.Add(file);
                        // Such a chart gets the second block check after this loop.
                        if (usedBlocksByChart.ContainsKey(file))
                        {
                            chartsWithChangedBlocks.Add(file);
                        }
                        continue;
                    }
                    // Without overwrite an existing chart is skipped before any comparison, even
                    // when it differs from the file.
                    if (!overwrite)
                    {
                        info.Status = "skipped";
                        continue;
                    }

                    // This runs before the comparison, so the comparison and the later import both
                    // work on the file as it stands after this call.
                    ChartFileImporter.PreserveForeignConnections(file, before, pendingChartNames);
                    // unchanged charts stay away, only real differences are imported
                    if (ChartComparer.CompareCharts(file.Document, before, true, 1).Count == 0)
                    {
                        info.Status = "unchanged";
                        continue;
                    }
                    // The block checks come after the comparison, so a chart that is unchanged is
                    // never held back for block reasons.
                    if (BlockTypeUpdates.ApplyPendingMessage(file, usedBlocksByChart, otherTypesInDevice)
                        || BlockTypeUpdates.ApplyNeedsUpdateIssue(file, usedBlockNames))
                    {
                        continue;
                    }

                    info.Status = "updated";
                    toImport.Add(file);
                    if (usedBlocksByChart.ContainsKey(file))
                    {
                        chartsWithChangedBlocks.Add(file);
                    }
                }
                // The second block check only covers charts that will really be imported and that
                // use a changed block.
                if (chartsWithChangedBlocks.Count > 0)
                {
                    // The changed blocks that also appear as block types in the before charts,
                    // without duplicates. For example, changed blocks Valve, Pump, Valve with only
                    // Valve in the before charts give [Valve]. They select the block type update
                    // message when a block does not compile.
                    List<string> changedTypes = (changedBlocks ?? Array.Empty<string>())
                        .Where(otherTypesInDevice.Contains).Distinct(StringComparer.Ordinal).ToList();
                    // Block names named by the new compile messages are added to the names
                    // gathered by the first check.
                    usedBlockNames.UnionWith(AddChangedBlockProblems(
                        plcSoftware, chartsWithChangedBlocks, true, changedTypes));
                    // Files that now count as rejected or that need an update are dropped from the
                    // import. Their status keeps the value set above, and Finish passes HasErrors
                    // to NormalizeStatus for them.
                    toImport.RemoveAll(file => ElementChecks.IsRejected(file, sendLog, chartOrder[file])
                        || BlockTypeUpdates.ApplyNeedsUpdateIssue(file, usedBlockNames));
                }

                // ImportMs covers only the import phase, both rounds included, and stays near zero
                // when nothing is imported.
                Stopwatch importStopwatch = Stopwatch.StartNew();
                if (toImport.Count > 0)
                {
                    // ImportCharts changes chartInfos (status, issues, differences) and adds
                    // messages to the result; it does not return a value.
                    ImportCharts(validator, toImport, chartsBefore, sequenceBefore, tasksBefore, chartInfos, result, directory);
                }
                result.ImportMs = importStopwatch.ElapsedMilliseconds;

                // New block types are looked for only among the files that were not rejected and
                // did not fail in the import.
                if (usedBlocksByChart.Count > 0)
                {
                    IEnumerable<ChartFile> importedNow = toImport.Where(file =>
                        !ElementChecks.IsRejected(file, sendLog, chartOrder[file]) && chartInfos[file].Status != "failed");
                    result.NewBlockTypes = BlockTypeUpdates.FindNewBlockTypes(usedBlocksByChart, importedNow, otherTypesInDevice);
                }
                // Finish can still set Success back to false when no chart was created, updated,
                // unchanged or skipped.
                result.Success = true;
                // The set of imported files is passed only when sendLog is on; otherwise
                // NormalizeStatus gets false for membership.
                return Finish(result, chartInfos, stopwatch, sendLog
                    ? new HashSet<ChartFile>(toImport) : null);
            }
            finally
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch
                {
                    // The zip folder is temporary - a leftover does not cost anything.
                }
            }
        }

        /// <summary>
        /// Writes the charts to import into <c>Data.xml</c>, zips and imports them, exports them again and
        /// compares the result with the files. When TIA Portal dropped the import because of errors in some
        /// charts, the other dropped charts are imported once more in a second round.
        /// </summary>
        private static void ImportCharts(BlockValidator validator, List<ChartFile> toImport, Dictionary<string, XDocument> chartsBefore,
            IReadOnlyList<string> sequenceBefore, IReadOnlyDictionary<string, string> tasksBefore,
            Dictionary<ChartFile, CfcChartImportInfo> chartInfos, CfcChartImportResult result, string directory)
        {
            // The first round imports every chosen file; the loop runs at most two rounds and
            // stops as soon as no file is left to retry.
            List<ChartFile> attempts = toImport;
            for (int attempt = 1; attempt <= 2 && attempts.Count > 0; attempt++)
            {
                // Each round has its own folder, so the files of round one are not overwritten by
                // round two.
                string round = Path.Combine(directory, "import-" + attempt);
                Directory.CreateDirectory(round);
                string dataXml = Path.Combine(round, "Data.xml");
                // The charts of this round are built into one document together with the user
                // name, the current time and the run sequence taken before the import.
                ChartXmlWriter.Write(FunctionChartExport.ChartExporter.BuildFromCharts(attempts, Environment.UserName, DateTime.Now, sequenceBefore), dataXml);
                string zipFile = Path.Combine(round, "charts.xml.zip");
                ChartExporter.PackDataXml(dataXml, zipFile);

                // Only after the zip is packed can the import run; the validator from the caller
                // is reused for it.
                ImportOutcome import = ChartExporter.RunImport(validator, zipFile, true);
                if (import.Error != null)
                {
                    // the whole import is refused by TIA Portal - no chart is written, no second round runs
                    foreach (ChartFile file in attempts)
                    {
                        chartInfos[file].Status = "failed";
                    }
                    // This message is added once for the whole round; the files get status failed
                    // but no per-chart issue.
                    result.Messages.Add(ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal refused the import: " + import.Error.Message, null, null));
                    return;
                }
                // Messages that name charts are attached to those charts as issues, and the keys
                // of this map are skipped in the loop below so they are not reported twice.
                Dictionary<LogMessage, List<string>> referencedBlocks = WarningsFromMessages(import.GetLogs(), attempts, chartInfos);
                foreach (string message in import.GetMessages())
                {
                    // the add-on closed the TIA Portal dialog itself
                    result.Messages.Add(ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal showed the message \"" + message + "\" - the add-on closed it (OK).", null, null));
                }
                // Errors and warnings that named no chart of this round are reported at the level
                // of the PLC.
                foreach (LogMessage m in import.GetLogs().Where(message => (message.IsError || message.IsWarning) && !referencedBlocks.ContainsKey(message)))
                {
                    result.Messages.Add(m.IsError
                        ? ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal: " + m.Message, m.Category, null)
                        : ExportMessage.Warning(result.Plc, ChartCategory, "TIA Portal: " + m.Message, m.Category, null));
                }

                // Reading the charts back is what tells whether TIA Portal took them; it uses the
                // round's own after folder.
                ChartExportResult after = ChartExporter.ExportCharts(validator,
                    attempts.Select(file => file.GetChartName()).ToList(), Path.Combine(round, "after"));
                // When reading back fails both rounds end here: statuses stay as set before the
                // import, no differences are stored and nothing is retried.
                if (after.Error != null)
                {
                    result.Messages.Add(ExportMessage.Warning(result.Plc, ChartCategory, "Reading the charts back from TIA Portal failed: " + after.Error, null, null));
                    return;
                }
                // ToDictionary throws ArgumentException if the export holds a chart name twice.
                Dictionary<string, XDocument> exported = after.GetAllItems()
                    .Where(chart => attempts.Any(file => file.GetChartName() == chart.GetName()))
                    .ToDictionary(chart => chart.GetName(), chart => chart.GetDocument(), StringComparer.Ordinal);
                Dictionary<string, string> tasksAfter = after.MergeProperties();
                // A null return means the sequence and tasks give nothing to report.
                string relocation = ChartSequenceRules.DescribeSequenceChange(sequenceBefore, after.GetDistinctNames(), tasksBefore, tasksAfter);
                if (relocation != null)
                {
                    result.Messages.Add(ExportMessage.Warning(result.Plc, ChartCategory, "TIA Portal changed the run sequence of the charts: " + relocation + " - check Charts > Chart sequence & extras in TIA Portal.", null, null));
                }
                // Only charts that were new before the import and are now present in TIA Portal
                // get a warning about the task they run in.
                foreach (ChartFile chart in attempts.Where(file => !chartsBefore.ContainsKey(file.GetChartName()) && exported.ContainsKey(file.GetChartName())))
                {
                    // TryGetValue leaves task null when the chart has no entry in the properties
                    // read back.
                    tasksAfter.TryGetValue(chart.GetChartName(), out string task);
                    chart.AddWarning(ChartSequenceRules.DescribeTaskChange(chart.GetChartName(), task), ChartSequenceRules.FindTaskElement(chart.Document));
                }

                // Collects the charts TIA Portal did not take in this round, both the ones missing
                // from the export and the ones it left as they were.
                List<ChartFile> retry = new List<ChartFile>();
                foreach (ChartFile file in attempts)
                {
                    CfcChartImportInfo info = chartInfos[file];
                    // A chart missing from the export counts as not taken.
                    if (!exported.TryGetValue(file.GetChartName(), out XDocument afterDocument))
                    {
                        retry.Add(file);
                        continue;
                    }
                    // A chart that TIA Portal holds exactly as before the import while the file
                    // differs counts as dropped, not as imported with differences; a new chart
                    // (not in chartsBefore) can only be dropped by being absent from the export.
                    if (chartsBefore.TryGetValue(file.GetChartName(), out XDocument before) && ChartComparer.CompareCharts(before, afterDocument, true, 1).Count == 0
                        && ChartComparer.CompareCharts(file.Document, afterDocument, true, 1).Count > 0)
                    {
                        retry.Add(file);   // TIA Portal quietly dropped the chart
                        continue;
                    }
                    // A chart that reaches this line counts as taken; the differences left between
                    // file and TIA Portal are stored, and Finish lists the first five of them.
                    info.Differences = ChartComparer.CompareCharts(file.Document, afterDocument, true, 12).ToList();
                }
                // Names of the charts that import errors named; warnings add nothing, since they
                // map to empty lists.
                HashSet<string> changedChartNames = new HashSet<string>(
                    referencedBlocks.Values.SelectMany(names => names), StringComparer.Ordinal);
                // Only in round one and only when an error named a chart are the other dropped
                // charts retried. For example, attempts A, B and C with an error naming /A/ and A
                // and B missing from the export give retry [A, B] and retryCharts [B]; A fails and
                // round two imports B alone.
                List<ChartFile> retryCharts = attempt == 1 && changedChartNames.Count > 0
                    ? retry.Where(chart => !changedChartNames.Contains(chart.GetChartName())).ToList()
                    : new List<ChartFile>();
                // Every dropped chart that is not retried fails, which in round two means every
                // dropped chart.
                foreach (ChartFile file in retry.Where(file => !retryCharts.Contains(file)))
                {
                    chartInfos[file].Status = "failed";
                    // The general error is only added when the chart has no error issue yet, such
                    // as one attached by WarningsFromMessages.
                    if (chartInfos[file].Issues.All(issue => issue.Severity != "error"))
                    {
                        chartInfos[file].Issues.Add(new CfcChartIssueInfo
                        {
                            Severity = "error",
                            Message = "TIA Portal did not take the chart (see the log of the import)."
                        });
                    }
                }
                if (retryCharts.Count > 0)
                {
                    // The message names the charts the errors named and how many other charts are
                    // imported again.
                    result.Messages.Add(ExportMessage.Info(result.Plc, ChartCategory,
                        $"TIA Portal dropped the import because of errors in {string.Join(", ", changedChartNames)} - importing the other {retryCharts.Count} chart(s) again."));
                }
                // The next round imports only the charts chosen for retry, so a chart is never
                // imported more than twice.
                attempts = retryCharts;
            }
        }

        /// <summary>
        /// Assigns the errors and warnings of a TIA Portal import to the charts they name (as <c>/name/</c>
        /// in the message or as the message target). Returns, per assigned message, the names of the charts
        /// an error names - empty for a warning.
        /// </summary>
        private static Dictionary<LogMessage, List<string>> WarningsFromMessages(IReadOnlyList<LogMessage> messages, List<ChartFile> charts, Dictionary<ChartFile, CfcChartImportInfo> info)
        {
            // Only charts of this round can be named; ToDictionary throws if two of them have the
            // same chart name.
            Dictionary<string, ChartFile> byName = charts.ToDictionary(chart => chart.GetChartName(), StringComparer.Ordinal);
            Dictionary<LogMessage, List<string>> result = new Dictionary<LogMessage, List<string>>();
            foreach (LogMessage message in messages.Where(item => item.IsError || item.IsWarning))
            {
                List<string> names = new List<string>();
                // Source and Message are searched together, joined by a space, and each matching
                // chart name is taken once per message.
                foreach (Match match in SlashedNamePattern.Matches(message.Source + " " + message.Message))
                {
                    string name = match.Groups[1].Value;
                    if (byName.ContainsKey(name) && !names.Contains(name))
                    {
                        names.Add(name);
                    }
                }
                // The target of the message is only used when no slashed name matched a chart of
                // this round.
                if (names.Count == 0 && byName.ContainsKey(message.Target))
                {
                    names.Add(message.Target);
                }
                if (names.Count == 0)
                {
                    continue;
                }
                // A warning is still stored, with an empty list, so the caller skips it in the
                // general messages but does not count it as an error naming a chart.
                result[message] = message.IsError ? names : new List<string>();
                foreach (string name in names)
                {
                    // Each named chart gets its own issue; the source is appended in parentheses
                    // only when it is not empty.
                    info[byName[name]].Issues.Add(new CfcChartIssueInfo
                    {
                        Severity = message.IsError ? "error" : "warning",
                        Message = "TIA Portal: " + message.Message + (message.Source.Length > 0 ? " (" + message.Source + ")" : "")
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the blocks the charts use against the program of the PLC: a missing block, a block of
        /// the wrong kind or a block that does not compile is reported on the charts that use it. With
        /// <paramref name="addIssues"/> off, a block that is not compiled is only noted as a warning;
        /// otherwise it is compiled. Returns the block names the compile messages name.
        /// </summary>
        internal static ISet<string> AddChangedBlockProblems(PlcSoftware plcSoftware, List<ChartFile> addedCharts, bool addIssues, IReadOnlyList<string> outdatedTypes = null)
        {
            // Maps each block name to the kind of the first usage found and the files that use it.
            // A file is added once per usage returned, which is why the lists are made distinct
            // later.
            Dictionary<string, (string, List<ChartFile>)> usedBlocks = new Dictionary<string, (string, List<ChartFile>)>(StringComparer.Ordinal);
            // Files whose Chart is null are not checked.
            foreach (ChartFile file in addedCharts.Where(chart => chart.Chart != null))
            {
                foreach ((string name, string kind) in BlockTypeUpdates.FindUsedBlockTypes(file.Document, file.Chart))
                {
                    if (!usedBlocks.TryGetValue(name, out (string, List<ChartFile>) value))
                    {
                        usedBlocks[name] = value = (kind, new List<ChartFile>());
                    }
                    value.Item2.Add(file);
                }
            }
            // Without any used block the program of the PLC is not read at all.
            if (usedBlocks.Count == 0)
            {
                return new HashSet<string>(StringComparer.Ordinal);
            }

            Dictionary<string, PlcBlock> blocks = new Dictionary<string, PlcBlock>(StringComparer.Ordinal);
            // Builds one name index of all blocks of the program before the loop, so each lookup
            // below is a plain dictionary lookup.
            CollectBlocks(plcSoftware.BlockGroup, blocks);
            HashSet<string> namedBlockTypes = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, (string, List<ChartFile>)> item in usedBlocks)
            {
                string problem = null;
                // A missing block gives an error on each chart that uses it; the kind
                // FunctionBlock is shown as FB and any other kind as FC.
                if (!blocks.TryGetValue(item.Key, out PlcBlock value))
                {
                    problem = "The block " + item.Key + " (" + ((item.Value.Item1 == "FunctionBlock") ? "FB" : "FC") + ") is not in the program of " + plcSoftware.Name + " - export it to TIA Portal first: TIA Portal cancels the import of charts that use a block it does not have.";
                }
                else if ((item.Value.Item1 == "FunctionBlock") ? !(value is FB) : !(value is FC))
                {
                    // The block exists but is not an FB where the chart expects FunctionBlock, or
                    // not an FC for any other kind; the message shows the type name of the block
                    // found.
                    problem = item.Key + " is " + value.GetType().Name + " in TIA Portal, the chart uses it as " + ((item.Value.Item1 == "FunctionBlock") ? "FB" : "FC") + ".";
                }
                else if (!IsCompiled(value))
                {
                    // Without addIssues an uncompiled block is only a warning and is not compiled;
                    // the check of the chart files (ValidateCfcCharts with a device) calls it so.
                    if (!addIssues)
                    {
                        foreach (ChartFile chart in item.Value.Item2.Distinct())
                        {
                            chart.AddWarning("The block " + item.Key + " is not compiled - the export to TIA Portal compiles it first (TIA Portal imports charts only with compiled blocks).", null);
                        }
                        continue;
                    }
                    // Names are gathered from the compile messages even when the compile succeeds,
                    // so they reach the caller either way.
                    bool compiled = CompileBlock(value, out IReadOnlyList<string> messages);
                    IReadOnlyList<string> blockTypeNames = BlockTypeUpdates.CollectBlockTypeNames(messages);
                    namedBlockTypes.UnionWith(blockTypeNames);
                    if (!compiled)
                    {
                        // Three messages are possible: names from the compile messages win, then
                        // the block type update text when outdated types were passed, then a
                        // general text.
                        if (blockTypeNames.Count > 0)
                        {
                            problem = BlockTypeUpdates.BuildBlockNotCompiledMessage(item.Key, blockTypeNames);
                        }
                        else if (outdatedTypes != null && outdatedTypes.Count > 0)
                        {
                            problem = $"The block {item.Key} is not compiled and does not compile - TIA Portal imports charts only with compiled blocks. "
                                + $"This export also wrote {BlockTypeUpdates.JoinNames(outdatedTypes)}, whose block type "
                                + $"STEP 7 CFC has and which needs the block type update. In TIA Portal: Charts > Chart sequence & extras > tab "
                                + $"Block types - select the blocks under \"Block types imported in CFC\" - Update block(s) - OK "
                                + $"(TIA Portal Openness cannot do this). Then compile the program of {plcSoftware.Name}, fix its errors "
                                + $"if it still fails, and export this chart again.";
                        }
                        else
                        {
                            problem = "The block " + item.Key + " is not compiled and does not compile - TIA Portal imports charts only with compiled blocks. Compile the program of " + plcSoftware.Name + " and fix its errors; when " + item.Key + " was changed, STEP 7 CFC also needs a block type update. In TIA Portal: Charts > Chart sequence & extras > tab Block types - select the blocks under \"Block types imported in CFC\" - Update block(s) - OK (TIA Portal Openness cannot do this).";
                        }
                    }
                }
                // A block without a problem adds nothing to its charts.
                if (problem == null)
                {
                    continue;
                }
                // Distinct keeps a chart that uses the block more than once from getting the same
                // error twice.
                foreach (ChartFile chart in item.Value.Item2.Distinct())
                {
                    chart.AddError(problem, null);
                }
            }
            return namedBlockTypes;
        }

        /// <summary>Indexes the blocks of a block group and its subgroups by name; the first block of a name wins.</summary>
        private static void CollectBlocks(PlcBlockGroup group, Dictionary<string, PlcBlock> index)
        {
            // The blocks of a group are indexed before its subgroups, so a block higher in the
            // tree wins over one of the same name in a subgroup.
            foreach (PlcBlock block in group.Blocks)
            {
                if (!index.ContainsKey(block.Name))
                {
                    index[block.Name] = block;
                }
            }
            foreach (PlcBlockUserGroup childGroup in group.Groups)
            {
                CollectBlocks(childGroup, index);
            }
        }

        /// <summary>
        /// An exception from IsConsistent counts as compiled, so such a block is neither warned
        /// about nor compiled.
        /// </summary>
        private static bool IsCompiled(PlcBlock block)
        {
            try
            {
                return block.IsConsistent;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Compiles a single block and collects its compile messages. Returns whether the block is
        /// consistent afterwards - the caller decides what a compile failure means for the export.
        /// </summary>
        private static bool CompileBlock(PlcBlock block, out IReadOnlyList<string> messages)
        {
            // The out list is set before any work, so the caller gets a list on every path,
            // holding whatever messages were collected before a failure.
            List<string> result = new List<string>();
            messages = result;
            try
            {
                ICompilable compilable = block.GetService<ICompilable>();
                // A block without a compile service counts as not compiled, with no messages.
                if (compilable == null)
                {
                    return false;
                }
                CompilerResult compile = compilable.Compile();
                CollectMessages(compile.Messages, result);
                // For a state other than Error the block is checked again with IsCompiled, which
                // also answers true when IsConsistent throws.
                if (compile.State != CompilerResultState.Error)
                {
                    return IsCompiled(block);
                }
                try
                {
                    return block.IsConsistent;   // compiled despite the reported errors? then good
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                // Any exception while compiling counts as a failed compile.
                return false;
            }
        }

        /// <summary>
        /// Flattens the message tree depth-first, each description before those of its children. An
        /// empty description is skipped, but its children are still visited.
        /// </summary>
        private static void CollectMessages(CompilerResultMessageComposition messages, List<string> result)
        {
            if (messages == null)
            {
                return;
            }
            foreach (CompilerResultMessage message in messages)
            {
                if (!string.IsNullOrEmpty(message.Description))
                {
                    result.Add(message.Description);
                }
                if (message.Messages != null && message.Messages.Count > 0)
                {
                    CollectMessages(message.Messages, result);
                }
            }
        }

        /// <summary>
        /// Adds the errors and warnings of a TIA Portal export and the dialogs the add-on closed to the result;
        /// with <paramref name="ignoreMissingObjects"/> on, messages about missing objects are left out.
        /// </summary>
        private static void ExportMessages(CfcChartImportResult result, IReadOnlyList<LogMessage> messages, IReadOnlyList<string> dialogs, bool ignoreMissingObjects)
        {
            // With ignoreMissingObjects on, messages for which LogReader.IsMissingObject is true
            // are dropped; info messages are never added.
            foreach (LogMessage message in messages.Where(item => (item.IsError || item.IsWarning)
                && (!ignoreMissingObjects || !LogReader.IsMissingObject(item))))
            {
                result.Messages.Add(message.IsError
                    ? ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal: " + message.Message, message.Category, null)
                    : ExportMessage.Warning(result.Plc, ChartCategory, "TIA Portal: " + message.Message, message.Category, null));
            }
            // Dialogs for which IsRootAdapter is true are left out, and a dialog shown several
            // times is reported once.
            foreach (string dialog in dialogs.Where(item => !ChartExporter.IsRootAdapter(item)).Distinct())
            {
                result.Messages.Add(ExportMessage.Error(result.Plc, ChartCategory, "TIA Portal showed the message \"" + dialog + "\" - the add-on closed it (OK).", null, null));
            }
        }

        /// <summary>Fills in the outcome of every chart, the messages, the counts and the summary of the result.</summary>
        private static CfcChartImportResult Finish(CfcChartImportResult result, Dictionary<ChartFile, CfcChartImportInfo> infos, Stopwatch stopwatch, ISet<ChartFile> sent = null)
        {
            foreach (KeyValuePair<ChartFile, CfcChartImportInfo> pair in infos)
            {
                ChartFile file = pair.Key;
                CfcChartImportInfo info = pair.Value;
                // Falls back to the file name when the chart name is empty, and overwrites the
                // name set when the info was created.
                info.Name = file.GetChartName().Length > 0 ? file.GetChartName() : Path.GetFileName(file.GetFullPath());
                info.FolderPath = file.GetChartGroup();
                // The status may still be null here for a file that was rejected or held back;
                // NormalizeStatus also gets whether the file has errors and whether it was in the
                // set of imported files.
                info.Status = ElementChecks.NormalizeStatus(info.Status, file.HasErrors(), sent != null && sent.Contains(file));
                // File messages are put in front of the issues already added during the import, so
                // the checks of the file come first in the list.
                info.Issues.InsertRange(0, file.GetMessages().Select(message => new CfcChartIssueInfo
                {
                    Severity = message.GetSeverity(),
                    Message = message.GetText(),
                    Line = message.GetLine()
                }));
                result.Charts.Add(info);
                string name = info.Name;
                string status = info.Status;
                // Only these statuses get a summary message; a failed or invalid chart is reported
                // through its issues below.
                switch (status)
                {
                    case "created":
                    case "updated":
                    case "imported":
                        // The status imported is reported with the word Exported.
                        string action = info.Status == "created" ? "Created" : info.Status == "updated" ? "Updated" : "Exported";
                        result.Messages.Add(ExportMessage.Success(name, ChartCategory, file.GetFullPath(), action + " CFC chart " + name));
                        break;
                    case "unchanged":
                        result.Messages.Add(ExportMessage.Info(name, ChartCategory, "CFC chart " + name + " is the same in TIA Portal - left alone"));
                        break;
                    case "skipped":
                        result.Messages.Add(ExportMessage.Info(name, ChartCategory, "CFC chart " + name + " exists in TIA Portal - not overwritten"));
                        break;
                }
                // Issues of severity info are not turned into messages; the line prefix is only
                // added when the line is above zero.
                foreach (CfcChartIssueInfo issue in info.Issues.Where(item => item.Severity != "info"))
                {
                    string text = ((issue.Line > 0) ? $"line {issue.Line}: " : "") + issue.Message;
                    result.Messages.Add((issue.Severity == "error")
                        ? ExportMessage.Error(name, ChartCategory, text, null, file.GetFullPath())
                        : ExportMessage.Warning(name, ChartCategory, text, null, file.GetFullPath()));
                }
                if (info.Differences.Count > 0)
                {
                    // At most five differences are listed. For example, with seven differences
                    // five are shown, followed by "; ... (7 differences)".
                    result.Messages.Add(ExportMessage.Warning(name, ChartCategory, "TIA Portal holds the chart differently from the file: " + string.Join("; ", info.Differences.Take(5)) + ((info.Differences.Count > 5) ? $"; ... ({info.Differences.Count} differences)" : ""), null, file.GetFullPath()));
                }
            }
            result.Created = result.Charts.Count(chart => chart.Status == "created");
            // Charts with status imported are counted as updated.
            result.Updated = result.Charts.Count(chart => chart.Status == "updated" || chart.Status == "imported");
            result.Unchanged = result.Charts.Count(chart => chart.Status == "unchanged");
            result.Skipped = result.Charts.Count(chart => chart.Status == "skipped");
            result.Failed = result.Charts.Count(chart => chart.Status == "failed");
            result.Invalid = result.Charts.Count(chart => chart.Status == "invalid");
            result.WithDifferences = result.Charts.Count(chart => chart.Differences.Count > 0);
            // A run that reached Success true but where no chart was created, updated, unchanged
            // or skipped fails. For example, three files with two failed and one invalid give
            // Success false. An error already set is kept.
            if (result.Success && result.Created + result.Updated + result.Unchanged + result.Skipped == 0 && result.Charts.Count > 0)
            {
                result.Success = false;
                if (result.Error == null)
                {
                    result.Error = "No CFC chart was exported to TIA Portal - see the problems of the chart files.";
                }
            }
            // For example: "4 CFC chart file(s) for PLC_1: 1 created, 2 updated, 0 unchanged, 1
            // not taken by TIA Portal"; the parts for skipped, failed, invalid and differences
            // only appear when their count is above zero.
            result.Message = $"{result.Charts.Count} CFC chart file(s) for {result.Plc}: {result.Created} created, {result.Updated} updated, "
                + $"{result.Unchanged} unchanged"
                + ((result.Skipped > 0) ? $", {result.Skipped} skipped" : "")
                + ((result.Failed > 0) ? $", {result.Failed} not taken by TIA Portal" : "")
                + ((result.Invalid > 0) ? $", {result.Invalid} with errors" : "")
                + ((result.WithDifferences > 0) ? $", {result.WithDifferences} with differences" : "");
            // TotalMs is set only here, so only results that pass through Finish carry it.
            result.TotalMs = stopwatch.ElapsedMilliseconds;
            return result;
        }

        /// <summary>
        /// Marks the result as failed and records the error; the chart list is left as it is. The
        /// message source falls back to "CFC" when the PLC name is empty.
        /// </summary>
        private static CfcChartImportResult Fail(CfcChartImportResult result, string error)
        {
            result.Success = false;
            result.Error = error;
            result.Messages.Add(ExportMessage.Error(result.Plc.Length > 0 ? result.Plc : "CFC", ChartCategory, error, null, null));
            return result;
        }
    }
}
