/*
 * Reads an export log into warning and error counts plus messages grouped by shape, and picks a
 * file for viewing the log. Load parses an .xml file with the same name as the log, if there is
 * one. For viewing it prefers an .html file with that name, else the log itself. A missing or
 * unparsable XML file gives zero counts and an empty list, but keeps the view path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace App.MultiLingual
{
    internal sealed class LogSummary
    {
        readonly int warningCount;
        readonly int errorCount;
        readonly IReadOnlyList<LogMessageGroup> entries;
        readonly string? viewPath;
        LogSummary(int warnings, int errors, List<LogMessageGroup> groups, string? viewPath)
        {
            warningCount = warnings; errorCount = errors; entries = groups; this.viewPath = viewPath;
        }
        internal int WarningCount() => warningCount;
        internal int ErrorCount() => errorCount;
        internal IReadOnlyList<LogMessageGroup> Entries() => entries;
        internal string? ViewPath => viewPath;
        internal static LogSummary Load(string? logPath)
        {
            // A null or empty path yields the shared Empty instance, which has no view path.
            if (string.IsNullOrEmpty(logPath)) return Empty;
            string xmlPath = Path.ChangeExtension(logPath, ".xml");
            string htmlPath = Path.ChangeExtension(logPath, ".html");
            string? view = File.Exists(htmlPath) ? htmlPath : File.Exists(logPath) ? logPath : null;
            try { return File.Exists(xmlPath) ? FromDocument(XDocument.Load(xmlPath), view) : new LogSummary(0, 0, new List<LogMessageGroup>(), view); }
            catch { return new LogSummary(0, 0, new List<LogMessageGroup>(), view); }
        }

        internal static LogSummary FromDocument(XDocument document, string? viewPath)
        {
            int warnings = 0, errors = 0;
            var records = new Dictionary<string, LogMessageGroup>(StringComparer.Ordinal);
            var order = new List<LogMessageGroup>();
            foreach (var entry in document.Descendants().Where(e => e.Name.LocalName == "LogEntry"))
            {
                // Types are matched by substring without regard to case, and a type containing
                // "error" counts as an error even if it also contains "warning". Entries of any
                // other type are skipped.
                string type = ((string?)entry.Attribute("type") ?? "").ToLowerInvariant();
                bool isError = type.Contains("error");
                if (isError || type.Contains("warning"))
                {
                    if (isError) errors++; else warnings++;
                    string msg = ShortenMessage(entry.Elements().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value ?? "");
                    string key = (isError ? "E:" : "W:") + Regex.Replace(msg, @"\d+", "#");
                    if (records.TryGetValue(key, out var r)) r.SetCount(r.Count() + 1);
                    else { var rec = new LogMessageGroup(isError, msg); records[key] = rec; order.Add(rec); }
                }
            }
            // Errors are listed first, then warnings, each in the order their first message
            // appeared.
            var list = new[] { order.Where(m => m.IsError()), order.Where(m => !m.IsError()) }.SelectMany(g => g).ToList();
            return new LogSummary(warnings, errors, list, viewPath);
        }
        internal static readonly LogSummary Empty = new LogSummary(0, 0, new List<LogMessageGroup>(), null);
        /// <summary>
        /// Quoted spans of 25 or more non-quote characters collapse to '…', which lets long names
        /// merge into one group.
        /// </summary>
        static string ShortenMessage(string message) => Regex.Replace(message.Trim(), "'[^']{25,}'", "'…'");

        internal sealed class LogMessageGroup
        {
            readonly bool isError;
            readonly string message;
            int count = 1;
            internal LogMessageGroup(bool isError, string message) { this.isError = isError; this.message = message; }
            internal bool IsError() => isError;
            internal string Message() => message;
            internal int Count() => count;
            internal void SetCount(int value) => count = value;
            internal string Summary()
            {
                // With a count of 3, this gives the message followed by "(and 2 more like it)";
                // with a count of 1, it gives the message alone.
                return Count() is int cc && cc > 1 ? $"{Message()} (and {cc - 1} more like it)" : Message();
            }
        }
    }
}
