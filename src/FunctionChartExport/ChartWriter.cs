/*
 * Writes each ChartContext to DIR/folder segments/NAME.cfc.xml, rewriting a file only when its
 * text differs. It records an entry per chart and, for a complete run, lists existing chart files
 * under DIR that no chart maps to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FunctionChartExport
{
    /// <summary>Writes exported charts as chart files (<c>*.cfc.xml</c>), each in the folders of its chart group.</summary>
    internal static class ChartWriter
    {
        /// <summary>
        /// Folder holds the chart's raw '/'-separated path, not the disk folder; Status is
        /// "written" or "unchanged".
        /// </summary>
        internal sealed record ChartFileEntry(string Name, string Folder, string FullPath, string Status, int ProgramCount, int VariableCount, IReadOnlyList<string> References);

        internal sealed record WriteResult(List<ChartFileEntry> Files, List<string> WrittenFiles, List<string> UnchangedFiles, List<string> StaleFiles);

        /// <summary>
        /// Writes a chart only when its file holds something else; with <paramref name="complete"/> the
        /// chart files under <paramref name="dir"/> that no chart was written to are returned as stale (never deleted).
        /// </summary>
        internal static WriteResult WriteChartFiles(IEnumerable<ChartContext> charts, string dir, bool complete)
        {
            var result = new WriteResult(new List<ChartFileEntry>(), new List<string>(), new List<string>(), new List<string>());
            foreach (ChartContext chart in charts)
            {
                // Empty segments are dropped and each is trimmed before ToFileName, e.g. "Plant//
                // Area:1 " gives DIR\Plant\Area_1.
                string folder = Path.Combine(new[] { dir }.Concat(chart.GetPath().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(s => ChartXmlWriter.ToFileName(s.Trim()))).ToArray());
                string path = Path.Combine(folder, ChartXmlWriter.ToFileName(chart.GetName()) + ".cfc.xml");
                string text = chart.GetDocument().ToString();
                // Comparison is exact text equality, so any formatting difference in the file
                // counts as changed and is rewritten.
                bool unchanged = File.Exists(path) && File.ReadAllText(path) == text;
                if (!unchanged)
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(path, text);
                }
                (unchanged ? result.UnchangedFiles : result.WrittenFiles).Add(path);
                // Counts Program descendants minus one, so a document holding only the chart's own
                // Program reports 0.
                result.Files.Add(new ChartFileEntry(chart.GetName(), chart.GetPath(), path, unchanged ? "unchanged" : "written",
                    chart.GetDocument().Descendants(ChartXmlWriter.Name("Program")).Count() - 1,
                    chart.GetDocument().Descendants(ChartXmlWriter.Name("VariableRoot")).Count(), chart.GetNotes()));
            }
            // Both written and unchanged paths count as covered; the match ignores case, and the
            // stale list is sorted case-insensitively.
            if (complete && Directory.Exists(dir))
                result.StaleFiles.AddRange(Directory.EnumerateFiles(dir, "*.cfc.xml", SearchOption.AllDirectories)
                    .Where(f => result.Files.All(c => !string.Equals(c.FullPath, f, StringComparison.OrdinalIgnoreCase))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            return result;
        }
    }
}
