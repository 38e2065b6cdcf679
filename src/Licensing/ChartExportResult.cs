/*
 * Collects what one CFC export run gathers across every chunk that ChartExporter sends to TIA
 * Portal. The getters hand out the live lists, so ChartExporter adds to them in place. After each
 * timed call it adds the elapsed time, log messages and message lines, then either one entry per
 * unpacked chart document or the names of charts that wrote no file. The query methods only read
 * those entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionChartExport;

namespace Licensing
{
    /// <summary>The chart documents, chart names, log messages and timing a CFC export gathered.</summary>
    internal sealed class ChartExportResult
    {
        internal List<BlockTypeEntry> GetEntries()
        {
            // Returns the list itself rather than a copy, so adding to it changes this result.
            return entries;
        }

        internal List<string> GetMissingCharts()
        {
            return missingCharts;
        }

        internal List<LogMessage> GetMessages()
        {
            return messages;
        }

        internal List<string> GetNotes()
        {
            return notes;
        }

        /// <summary>
        /// Null while no call has failed; once it is set, ExportChunk starts no further chunks.
        /// </summary>
        internal string? Error { get; set; }

        internal long GetTotalMs()
        {
            return totalMs;
        }

        /// <summary>
        /// Append adds each run's time, so two chunks of 1200 and 800 ms leave 2000.
        /// </summary>
        internal void SetTotalMs(long value)
        {
            totalMs = value;
        }

        internal int GetExportCounter()
        {
            return exportCounter;
        }

        /// <summary>
        /// NextExportFile raises the counter before it builds the folder name, so the first export
        /// goes to export-1.
        /// </summary>
        internal void SetExportCounter(int value)
        {
            exportCounter = value;
        }

        /// <summary>The number of charts over every unpacked document.</summary>
        internal int CountCharts()
        {
            return GetEntries().Sum(entry => entry.GetChartDocument().GetChartCount());
        }

        /// <summary>The charts of every unpacked document.</summary>
        internal IEnumerable<ChartContext> GetAllItems()
        {
            return GetEntries().SelectMany(entry => FunctionChartExport.ChartExporter.CreateChartEntries(entry.GetChartDocument(), entry.GetLabel()));
        }

        /// <summary>The chart names of every unpacked document, each once.</summary>
        internal IReadOnlyList<string> GetDistinctNames()
        {
            // Ordinal comparison keeps names that differ only in case, such as Pump and PUMP, as
            // two names.
            return GetEntries().SelectMany(entry => entry.GetChartDocument().GetChartNames()).Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>The properties of every unpacked document; the first document that has a key wins.</summary>
        internal Dictionary<string, string> MergeProperties()
        {
            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (BlockTypeEntry entry in GetEntries())
            {
                foreach (KeyValuePair<string, string> property in ChartSequenceRules.ReadProperties(entry.GetChartDocument()))
                {
                    // Keeps the first value, so Version=1 in the first document and Version=2 in
                    // the second merge to 1.
                    if (!merged.ContainsKey(property.Key))
                    {
                        merged[property.Key] = property.Value;
                    }
                }
            }
            return merged;
        }

        private long totalMs;
        private int exportCounter;
        private readonly List<BlockTypeEntry> entries = new List<BlockTypeEntry>();
        private readonly List<string> missingCharts = new List<string>();
        private readonly List<LogMessage> messages = new List<LogMessage>();
        private readonly List<string> notes = new List<string>();
    }
}
