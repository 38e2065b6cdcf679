using System.Collections.Generic;

namespace TiaOpennessWrapper.Models
{
    /// <summary>
    /// How an export runs: existing files are overwritten unless OverwriteExisting is off, a null or
    /// empty TagTables exports every tag table, and objects are read on up to ReadThreads threads.
    /// </summary>
    public class TiaExportOptions
    {
        public bool OverwriteExisting { get; set; } = true;

        public List<string> TagTables { get; set; }

        public int ReadThreads { get; set; } = App.MultiLingual.ParallelLimits.MaxParallelism;
    }
}
