using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Types;

namespace FunctionChartExport
{
    /// <summary>
    /// How the PLC importers (technology objects, UDT sources) treat one file: replace an existing
    /// object (Overwrite), compare it first and keep it when identical (IgnoreBlockDifferences), and
    /// where data types go: the target type group (the PLC's when null), below it the user group of
    /// the file's folder under the subtree root, through the subtree's external source group (the
    /// PLC's when null).
    /// </summary>
    public class ExportSettings
    {
        public bool Overwrite { get; set; }
        public bool IgnoreBlockDifferences { get; set; }
        public PlcTypeGroup TargetTypeGroup { get; set; }
        public string SubtreeRoot { get; set; }
        public PlcExternalSourceGroup SubtreeExternalSourceGroup { get; set; }

        public PlcTypeGroup GetTargetTypeGroup() => TargetTypeGroup;
        public bool IsSubtree() => SubtreeRoot != null;
        public string GetSubtreeRootPathString() => SubtreeRoot;
        public bool HasForceUpdate() => Overwrite;
        public bool HasForceCompare() => IgnoreBlockDifferences;
        public PlcExternalSourceGroup GetSubtreePlcExternalSourceGroup() => SubtreeExternalSourceGroup;
    }
}
