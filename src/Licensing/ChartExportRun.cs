using System;
using System.Collections.Generic;
using System.Xml.Linq;
using FunctionChartExport;

namespace Licensing
{
    /// <summary>What one export or import call left: its exception, the dialog texts and log messages, its time.</summary>
    internal sealed class ImportOutcome
    {
        private IReadOnlyList<string> messages = Array.Empty<string>();
        private IReadOnlyList<LogMessage> logs = Array.Empty<LogMessage>();
        private long elapsedMs;

        internal Exception? Error { get; set; }

        internal void SetMessages(IReadOnlyList<string> dialogTexts) => messages = dialogTexts;

        internal void SetLogs(IReadOnlyList<LogMessage> logMessages) => logs = logMessages;

        /// <summary>The texts of the host dialogs that popped up during the call.</summary>
        internal IReadOnlyList<string> GetMessages() => messages;

        /// <summary>The log messages written during the call.</summary>
        internal IReadOnlyList<LogMessage> GetLogs() => logs;

        internal void SetElapsedMs(long milliseconds) => elapsedMs = milliseconds;

        internal long GetElapsedMs() => elapsedMs;
    }

    /// <summary>
    /// Gathers, while a call runs, the texts of the host's dialogs that pop up. The host's dialogs are
    /// windows of TIA Portal itself; without TIA Portal there are none.
    /// </summary>
    internal sealed class DialogWatchdog : IDisposable
    {
        internal static DialogWatchdog Start() => new DialogWatchdog();

        internal IReadOnlyList<string> GetMessages() => Array.Empty<string>();

        public void Dispose()
        {
        }
    }

    /// <summary>An unpacked chart document and the path it was read from.</summary>
    internal sealed class BlockTypeEntry
    {
        private readonly string label;
        private readonly XDocument chartDocument;

        internal BlockTypeEntry(string path, XDocument document)
        {
            label = path;
            chartDocument = document;
        }

        internal string GetLabel() => label;

        internal XDocument GetChartDocument() => chartDocument;
    }
}
