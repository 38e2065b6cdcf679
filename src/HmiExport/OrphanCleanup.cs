namespace HmiExport
{
    /// <summary>Handed to SoftwareUnitSync, which keeps it; the cleanup itself is OrphanDeleter's.</summary>
    public class OrphanCleanup
    {
    }
}
