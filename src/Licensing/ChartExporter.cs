using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using FunctionChartExport;

namespace Licensing
{
    /// <summary>Exports CFC charts through TIA Openness and unpacks the chart document TIA Portal writes.</summary>
    internal static class ChartExporter
    {
        /// <summary>How long the logs are awaited after a run that succeeded.</summary>
        internal static readonly TimeSpan SuccessDelay = TimeSpan.FromSeconds(4);

        /// <summary>How long the logs are awaited after a run that failed.</summary>
        internal static readonly TimeSpan FailureDelay = TimeSpan.FromSeconds(1.5);

        /// <summary>
        /// Runs one export call, timing it and collecting the messages and the log
        /// entries TIA Portal produced while it ran.
        /// </summary>
        internal static ImportOutcome RunTimed(Action run, Func<bool>? succeeded = null)
        {
            // Taken before the run so that the log read below is given the moment this call began.
            DateTime start = DateTime.UtcNow;
            Stopwatch stopwatch = Stopwatch.StartNew();
            Exception? failure = null;
            IReadOnlyList<string> messages;
            using (DialogWatchdog watchdog = DialogWatchdog.Start())
            {
                try
                {
                    run();
                }
                catch (Exception exc)
                {
                    // The exception is kept instead of thrown, so the dialog messages and the logs
                    // are still gathered for a failed call.
                    failure = BlockValidator.UnwrapException(exc);
                }
                // Read inside the using block, before the watchdog is disposed.
                messages = watchdog.GetMessages();
            }
            long elapsedMs = stopwatch.ElapsedMilliseconds;

            // With no check given, the last term is true. Any exception, any message or a check
            // that fails counts as not done.
            bool done = failure == null && messages.Count == 0 && (succeeded?.Invoke() ?? true);
            ImportOutcome result = new ImportOutcome { Error = failure };
            result.SetMessages(messages);
            // The wait after the run depends on the outcome: 4 s when done, 1.5 s otherwise.
            result.SetLogs(LogReader.ReadLogs(start, null, done ? SuccessDelay : FailureDelay));
            // Only the call itself is timed. The log wait above is not included, since the
            // stopwatch was read before it.
            result.SetElapsedMs(elapsedMs);
            return result;
        }

        /// <summary>Exports every chart of the plc in one call and unpacks the chart document.</summary>
        internal static ChartExportResult ExportAllCharts(BlockValidator exporter, string dir)
        {
            ChartExportResult result = new ChartExportResult();
            // Each call writes into its own numbered folder, so a file left by an earlier attempt
            // cannot be mistaken for this call's output.
            string outputFile = NextExportFile(result, dir);
            // The check decides whether the run counts as done, which picks the log wait.
            ImportOutcome outcome = RunTimed(() => exporter.CompleteExport(outputFile), () => File.Exists(outputFile));
            Append(result, outcome);
            if (outcome.Error != null)
            {
                result.Error = "CFC export failed: " + outcome.Error.Message;
            }
            else if (!File.Exists(outputFile))
            {
                result.Error = BuildMissingFileMessage(outcome);
            }
            else
            {
                Unpack(result, outputFile);
            }
            return result;
        }

        /// <summary>
        /// Exports the named charts. A call that writes no file is retried without the
        /// charts TIA Portal logged, or split in two, until each chart is accounted for.
        /// </summary>
        internal static ChartExportResult ExportCharts(BlockValidator exporter, IReadOnlyList<string> charts, string dir)
        {
            ChartExportResult result = new ChartExportResult();
            // Duplicate names are dropped by ordinal comparison, so each chart is exported and
            // recorded once.
            ExportChunk(exporter, charts.Distinct(StringComparer.Ordinal).ToArray(), dir, result);
            return result;
        }

        private static void ExportChunk(BlockValidator exporter, string[] names, string dir, ChartExportResult result)
        {
            // An empty chunk does nothing. After any chunk sets an error, every later chunk stops
            // here, so one failure ends the whole recursion.
            if (names.Length == 0 || result.Error != null)
            {
                return;
            }
            string outputFile = NextExportFile(result, dir);
            ImportOutcome outcome = RunTimed(() => exporter.SelectiveExport(outputFile, names), () => File.Exists(outputFile));
            Append(result, outcome);
            if (outcome.Error != null)
            {
                result.Error = "CFC export failed: " + outcome.Error.Message;
                return;
            }
            if (File.Exists(outputFile))
            {
                Unpack(result, outputFile);
                return;
            }
            // Only logged charts that this chunk asked for count. Names outside the chunk are
            // ignored.
            List<string> logged = LogReader.DistinctTargets(outcome.GetLogs()).Where(name => Array.IndexOf(names, name) >= 0).ToList();
            // With no chart named in the logs and no root adapter message, there is nothing to
            // split on, so the run ends with the cause.
            if (logged.Count == 0 && !outcome.GetMessages().Any(IsRootAdapter))
            {
                result.Error = BuildMissingFileMessage(outcome);
                return;
            }
            // A single chart that still writes no file goes into the missing charts, and the other
            // chunks carry on.
            if (names.Length == 1)
            {
                result.GetMissingCharts().Add(names[0]);
                return;
            }
            // The logged charts are recorded and the rest are exported again without them. From A,
            // B, C with B logged, B is recorded and A, C are retried.
            if (logged.Count > 0)
            {
                result.GetMissingCharts().AddRange(logged);
                ExportChunk(exporter, names.Where(name => !logged.Contains(name)).ToArray(), dir, result);
                return;
            }
            // Otherwise the chunk is split. Five names give halves of 2 and 3, each recursing
            // until it writes a file or is down to one chart.
            int half = names.Length / 2;
            ExportChunk(exporter, names.Take(half).ToArray(), dir, result);
            ExportChunk(exporter, names.Skip(half).ToArray(), dir, result);
        }

        /// <summary>Whether a message names the root adapter.</summary>
        internal static bool IsRootAdapter(string message)
        {
            // This is a case-insensitive substring match, so any message containing the word
            // counts.
            return message.IndexOf("RootAdapter", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Runs the import of a chart file with its force flag.</summary>
        internal static ImportOutcome RunImport(BlockValidator exporter, string zipFile, bool force)
        {
            return RunTimed(() => exporter.Import(zipFile, force), null);
        }

        /// <summary>
        /// The message that names the cause, for a call that ended without the
        /// file. When TIA Portal shows no Charts folder for this PLC, STEP 7 CFC
        /// does not support its CPU - an S7-1200, for example.
        /// </summary>
        internal static string BuildMissingFileMessage(ImportOutcome outcome)
        {
            // Only the first message is shown. With no message at all, the hint about CPUs without
            // CFC support is given instead.
            return "TIA Portal wrote no CFC export file" + (outcome.GetMessages().Count > 0 ? ": " + outcome.GetMessages()[0] : ". When TIA Portal shows no Charts folder for this PLC, STEP 7 CFC does not support its CPU (an S7-1200, for example).");
        }

        /// <summary>Unpacks an export file's chart document, or fails when there is none.</summary>
        internal static string ExtractDataXml(string zipPath)
        {
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                // An entry named exactly Data.xml is preferred. Failing that, the first .xml entry
                // in archive order is taken.
                ZipArchiveEntry? document = archive.Entries.FirstOrDefault(entry => entry.FullName.Equals(ChartDocument, StringComparison.OrdinalIgnoreCase))
                    ?? archive.Entries.FirstOrDefault(entry => entry.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("The CFC export ZIP holds no Data.xml.");
                // The file is always written as Data.xml beside the ZIP and overwrites any earlier
                // one, whichever entry it came from.
                string path = Path.Combine(Path.GetDirectoryName(zipPath) ?? Path.GetTempPath(), ChartDocument);
                document.ExtractToFile(path, true);
                return path;
            }
        }

        /// <summary>Archives a chart document just as TIA Portal exports it.</summary>
        internal static void PackDataXml(string xmlPath, string zipPath)
        {
            // Create mode fails on an existing file, so any old archive is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // The archive gets an empty Data/ folder entry, and Data.xml sits at its root, not
                // inside that folder.
                archive.CreateEntry(ChartFolder + "/");
                archive.CreateEntryFromFile(xmlPath, ChartDocument, CompressionLevel.Optimal);
            }
        }

        private static string NextExportFile(ChartExportResult result, string dir)
        {
            // The counter lives on the result, so folders run export-1, export-2 and so on across
            // every chunk of one run.
            result.SetExportCounter(result.GetExportCounter() + 1);
            string folder = Path.Combine(dir, "export-" + result.GetExportCounter());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, ExportFileName);
        }

        /// <summary>Adds the timing, the log messages and the message lines of one export run.</summary>
        private static void Append(ChartExportResult result, ImportOutcome outcome)
        {
            // Times add up over every attempt, the failed ones included.
            result.SetTotalMs(result.GetTotalMs() + outcome.GetElapsedMs());
            result.GetMessages().AddRange(outcome.GetLogs());
            result.GetNotes().AddRange(outcome.GetMessages());
        }

        private static void Unpack(ChartExportResult result, string exportFile)
        {
            string path = ExtractDataXml(exportFile);
            result.GetEntries().Add(new BlockTypeEntry(path, FunctionChartExport.ChartExporter.ReadChartFolder(path)));
        }

        private const string ChartFolder = "Data";
        private const string ChartDocument = "Data.xml";
        private const string ExportFileName = "charts.xml.zip";
    }
}
