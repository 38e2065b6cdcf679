using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace FunctionChartExport;

/// <summary>
/// Reads the log files the engineering interface writes, waiting for them to
/// be completed with an <c>EOF</c> line.
/// </summary>
internal static class LogReader
{
    internal static string DefaultLogFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Siemens", "AutomationInterface", "Logs");

    /// <summary>
    /// Parses <c>severity;category;target;source;message</c> lines; lines with
    /// fewer fields become Info messages. Empty, <c>EOF</c> and <c>Status;</c>
    /// lines are skipped.
    /// </summary>
    internal static IReadOnlyList<LogMessage> ParseLines(IEnumerable<string> lines)
    {
        List<LogMessage> messages = new();
        foreach (string line in lines)
        {
            string trimmed = line.Trim();
            // The EOF marker and Status lines carry no message and are never reported.
            if (trimmed.Length == 0 || trimmed == "EOF" || trimmed.StartsWith("Status;", StringComparison.OrdinalIgnoreCase))
                continue;

            string[] parts = trimmed.Split(';');
            if (parts.Length < 5)
                messages.Add(new LogMessage("Info", "", "", "", trimmed));
            else
                messages.Add(new LogMessage(parts[0].Trim(), parts[1].Trim(), parts[2].Trim(), parts[3].Trim(), string.Join(";", parts.Skip(4)).Trim()));
        }
        return messages;
    }

    /// <summary>
    /// Reads the messages of all log files written since <paramref name="since"/>,
    /// polling until every file is complete or <paramref name="wait"/> has passed.
    /// </summary>
    internal static IReadOnlyList<LogMessage> ReadLogs(DateTime since, string? folder = null, TimeSpan? wait = null)
    {
        string logFolder = folder ?? DefaultLogFolder;
        // With no wait given, the deadline is now, so the folder is read exactly once.
        DateTime deadline = DateTime.UtcNow + (wait ?? TimeSpan.Zero);
        while (true)
        {
            (IReadOnlyList<LogMessage> messages, bool complete) = ReadOnce(logFolder, since);
            if (complete || DateTime.UtcNow >= deadline)
                return messages;
            Thread.Sleep(250);
        }
    }

    private static (IReadOnlyList<LogMessage>, bool) ReadOnce(string folder, DateTime since)
    {
        List<LogMessage> messages = new();
        bool anyFile = false;
        bool allComplete = true;
        try
        {
            if (!Directory.Exists(folder))
                return (messages, true);

            foreach (FileInfo file in FilterFilesSince(new DirectoryInfo(folder).GetFiles("*.log"), since))
            {
                anyFile = true;
                try
                {
                    List<string> lines = ReadLinesShared(file.FullName).ToList();
                    // A file without its trailing EOF is still being written, so the caller polls
                    // again until the deadline.
                    allComplete &= HasEofMarker(lines);
                    messages.AddRange(ParseLines(lines));
                }
                catch
                {
                    // A file that cannot be read yet counts as incomplete rather than failing the
                    // whole read.
                    allComplete = false;
                }
            }
        }
        catch
        {
            // Folder-level errors end polling at once with whatever was collected.
            return (messages, true);
        }
        // With no matching file at all, the read is incomplete, so the caller keeps waiting for a
        // log to appear.
        return (messages, anyFile & allComplete);
    }

    /// <summary>
    /// The files written since <paramref name="since"/>, oldest first. The time
    /// in the file name is used when present (to the second, local time),
    /// otherwise the file's last write time.
    /// </summary>
    internal static IEnumerable<FileInfo> FilterFilesSince(IEnumerable<FileInfo> files, DateTime since)
    {
        DateTime local = since.ToLocalTime();
        // File-name times have only whole seconds, so since is truncated to the second; otherwise
        // a log named in the same second would be dropped.
        DateTime localCutoff = new(local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second, DateTimeKind.Local);
        return files
            .Select(file => (File: file, Time: TryParseLogTimestamp(file.Name, out DateTime time) ? time : (DateTime?)null))
            .Where(entry => entry.Time.HasValue ? entry.Time.Value >= localCutoff : entry.File.LastWriteTimeUtc >= since)
            .OrderBy(entry => entry.Time ?? entry.File.LastWriteTime)
            .Select(entry => entry.File);
    }

    internal static bool TryParseLogTimestamp(string fileName, out DateTime timestamp)
    {
        return DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName), "dd_MM_yyyy-HH_mm_ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out timestamp);
    }

    internal static bool HasEofMarker(IEnumerable<string> lines)
    {
        // Trailing blank lines are ignored; EOF must be the last non-empty line.
        return lines.Select(line => line.Trim()).LastOrDefault(line => line.Length > 0) == "EOF";
    }

    /// <summary>The distinct targets of all "does not exist" messages.</summary>
    internal static IReadOnlyList<string> DistinctTargets(IEnumerable<LogMessage> messages)
    {
        return messages.Where(IsMissingObject).Select(message => message.Target).Distinct(StringComparer.Ordinal).ToList();
    }

    internal static bool IsMissingObject(LogMessage message)
    {
        // A message without a target cannot name a missing object and is ignored.
        return message.Message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0 && message.Target.Length > 0 && message.Target != "---";
    }

    private static IEnumerable<string> ReadLinesShared(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using StreamReader reader = new(stream, true);
        List<string> lines = new();
        string? line;
        while ((line = reader.ReadLine()) != null)
            lines.Add(line);
        return lines;
    }
}
