namespace HmiExport
{
    /// <summary>The export settings a route fills from its parameters.</summary>
    public class TiaExportOptions
    {
        public bool OverwriteExisting { get; set; }
    }
}
