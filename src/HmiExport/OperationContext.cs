using System.Collections.Generic;

namespace HmiExport
{
    /// <summary>The dry-run flag of one cleanup and what it kept, warned of and failed on.</summary>
    public class OperationContext
    {
        public OperationContext(bool dryRun)
        {
            IsDryRun = dryRun;
        }

        public bool IsDryRun { get; }

        public List<string> Kept { get; } = new List<string>();

        public List<string> Warnings { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();
    }
}
