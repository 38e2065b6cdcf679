/*
 * Immutable holder for the five semicolon-separated fields LogReader takes from one log line, with
 * case-insensitive severity checks.
 */
using System;

namespace FunctionChartExport;

/// <summary>One entry of an engineering interface log file.</summary>
internal sealed class LogMessage
{
    internal LogMessage(string severity, string category, string target, string source, string message)
    {
        Severity = severity;
        Category = category;
        Target = target;
        Source = source;
        Message = message;
    }

    internal string Severity { get; }

    internal string Category { get; }

    internal string Target { get; }

    internal string Source { get; }

    internal string Message { get; }

    internal bool IsError => Severity.Equals("Error", StringComparison.OrdinalIgnoreCase);

    internal bool IsWarning => Severity.Equals("Warning", StringComparison.OrdinalIgnoreCase);

    public override string ToString()
    {
        // The category and target are appended only for a real target, so an empty target or "---"
        // gives just "Error: text", and otherwise "Error: text (Block FB1)".
        return Severity + ": " + Message + (Target.Length > 0 && Target != "---" ? " (" + Category + " " + Target + ")" : "");
    }
}
