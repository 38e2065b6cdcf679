/*
 * Declares the report formats plus two internal enums: reinitialization states and export outcome
 * counts.
 */
namespace App.MultiLingual
{
    public enum ReportFormat
    {
        Text,
        TextAlt,
        Csv
    }

    internal enum ReinitOption
    {
        Pending,
        Running,
        Completed,
        NotAllowed,
        /// <summary>
        /// noAction is an alias equal to NotAllowed (3), so Reinitialize takes 4 and
        /// keepActualValues takes 5.
        /// </summary>
        noAction = NotAllowed,
        Reinitialize,
        reinitialize = Reinitialize,
        keepActualValues
    }

    internal enum ExportCounts
    {
        Valid,
        Invalid,
        Skipped,
        Unknown,
        Created,
        Kept,
        Overwritten,
        Unchanged
    }
}
