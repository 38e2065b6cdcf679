/*
 * Handles software units: listing and export go through UnitExporter, and import and orphan
 * deletion go through SoftwareUnitSync. Each route builds new collaborators through the two
 * factory methods, so no exporter or sync object is shared between calls.
 */
using System.Threading.Tasks;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        private UnitExporter UnitExporter()
        {
            // The exporter receives this object as its device locator, a new block service,
            // default export settings and a tag table service. That service writes each table as
            // .xml and, on request, as .xlsx.
            return new UnitExporter(this, new BlockImportService(), new ExportSettings(), new TagTableImportService());
        }

        private SoftwareUnitSync SoftwareUnitSync()
        {
            // The sync receives the folder XML importer and the workbook importer, both using this
            // object as their locator, plus an empty OrphanCleanup.
            return new SoftwareUnitSync(this, new XmlExportToTia(this), new OrphanCleanup(), new XlsxTagTableImporter(this));
        }

        public Task<object> ListUnitsAsync(string deviceName)
        {
            return UnitExporter().ListUnits(Project, deviceName);
        }

        public Task<object> ExportUnitsAsync(string deviceName, string outputPath, bool overwriteExisting, string udtExportFormat, bool generateXlsx)
        {
            // Only the overwrite flag, the UDT format and .xlsx generation are set. Every other
            // option keeps its default, with ReadThreads at 1.
            var options = new TiaExportOptions { OverwriteExisting = overwriteExisting, UdtExportFormat = udtExportFormat, GenerateXlsx = generateXlsx };
            return UnitExporter().ExportUnits(Project, deviceName, outputPath, options);
        }

        public Task<object> ExportUnitAsync(string deviceName, string unitName, string kind, string outputPath, bool overwriteExisting, string udtExportFormat, bool generateXlsx)
        {
            var options = new TiaExportOptions { OverwriteExisting = overwriteExisting, UdtExportFormat = udtExportFormat, GenerateXlsx = generateXlsx };
            // Same options as the full export, but only the unit found by name and kind is
            // exported.
            return UnitExporter().ExportUnit(Project, deviceName, unitName, kind, outputPath, options);
        }

        public Task<object> ImportUnitAsync(string deviceName, string unitFolder, bool verbose, bool overwrite, bool createMissing, bool cleanOrphans)
        {
            // The unit folder is matched against the device's units, and cleanOrphans is passed on
            // to the sync's import.
            return SoftwareUnitSync().ImportUnitAsync(Project, deviceName, unitFolder, verbose, overwrite, createMissing, cleanOrphans);
        }

        public Task<object> DeleteOrphanedUnitsAsync(string deviceName, string[] localUnitFolders, bool dryRun)
        {
            return SoftwareUnitSync().DeleteOrphanedUnitsAsync(Project, deviceName, localUnitFolders, dryRun);
        }

        /// <summary>The unit's objects that have no file in the unit folder (SoftwareUnitSync.DeleteOrphanedUnitItemsAsync).</summary>
        public Task<object> DeleteOrphanedUnitItemsAsync(string deviceName, string unitFolder, bool dryRun)
        {
            return SoftwareUnitSync().DeleteOrphanedUnitItemsAsync(Project, deviceName, unitFolder, dryRun);
        }
    }
}
