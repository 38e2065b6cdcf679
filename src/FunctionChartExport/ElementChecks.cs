using System.Linq;

namespace FunctionChartExport;

/// <summary>Counts and judges the findings collected for a chart file.</summary>
internal static class ElementChecks
{
    /// <summary>
    /// Only messages marked as errors are counted; warnings, such as all structural findings, are
    /// not.
    /// </summary>
    internal static int CountErrors(ChartFile chartFile) => chartFile.GetMessages().Count(static message => message.IsError());

    internal static bool IsRejected(ChartFile chartFile, bool compareCount, int threshold)
    {
        // A file without errors returns false here, before the count comparison is reached.
        if (!chartFile.HasErrors()) return false;
        // The comparison is strictly greater, so an error count equal to the threshold yields
        // false; without a document the result is true whatever the count.
        if (compareCount && chartFile.Document != null) return CountErrors(chartFile) > threshold;
        return true;
    }

    /// <summary>The result label: <c>invalid</c> when checked and rejected, else the given text, or <c>skipped</c> when it is empty.</summary>
    internal static string NormalizeStatus(string status, bool isChecked, bool isValid) => isChecked && !isValid ? "invalid" : status.Length != 0 ? status : "skipped";
}
