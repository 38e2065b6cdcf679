/*
 * Handles unit requests for one device: listing units, exporting all of them or one, importing a
 * unit folder, and removing orphaned units or unit items. All methods follow one order: connection
 * guard first, then parameters, then the service call. As a result, a missing required parameter
 * throws only once a service is available, and it throws from the method itself because none of
 * the methods is async. Each method sets its own flag defaults rather than sharing a common set.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class UnitMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal UnitMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ListUnits(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            return svc!.ListUnitsAsync(deviceName);
        }

        /// <summary>
        /// udtExportFormat has no default, so an absent value reaches the service as null.
        /// overwriteExisting defaults to true and generateXlsx to false.
        /// </summary>
        internal Task<object?> ExportUnits(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var outputPath = TiaRequestBinder.GetRequiredString(parameters, "outputPath");
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            var udtExportFormat = TiaRequestBinder.GetOptionalString(parameters, "udtExportFormat");
            var generateXlsx = TiaRequestBinder.GetOptionalBool(parameters, "generateXlsx", false);
            return svc!.ExportUnitsAsync(deviceName, outputPath, overwriteExisting, udtExportFormat, generateXlsx);
        }

        /// <summary>
        /// Three values are required. unitName is read before outputPath, so a request missing both
        /// reports unitName. kind and udtExportFormat stay null when absent.
        /// </summary>
        internal Task<object?> ExportUnit(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var unitName = TiaRequestBinder.GetRequiredString(parameters, "unitName");
            var kind = TiaRequestBinder.GetOptionalString(parameters, "kind");
            var outputPath = TiaRequestBinder.GetRequiredString(parameters, "outputPath");
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            var udtExportFormat = TiaRequestBinder.GetOptionalString(parameters, "udtExportFormat");
            var generateXlsx = TiaRequestBinder.GetOptionalBool(parameters, "generateXlsx", false);
            return svc!.ExportUnitAsync(deviceName, unitName, kind, outputPath, overwriteExisting, udtExportFormat, generateXlsx);
        }

        /// <summary>
        /// With no flags in the request, the service receives true, false, true, true for verbose,
        /// overwrite, createMissing and cleanOrphans, in that order.
        /// </summary>
        internal Task<object?> ImportUnit(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var unitFolder = TiaRequestBinder.GetRequiredString(parameters, "unitFolder");
            var verbose = TiaRequestBinder.GetOptionalBool(parameters, "verbose", true);
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", false);
            var createMissing = TiaRequestBinder.GetOptionalBool(parameters, "createMissing", true);
            var cleanOrphans = TiaRequestBinder.GetOptionalBool(parameters, "cleanOrphans", true);
            return svc!.ImportUnitAsync(deviceName, unitFolder, verbose, overwrite, createMissing, cleanOrphans);
        }

        /// <summary>
        /// localUnitFolders is an empty array, not null, when absent. dryRun defaults to false, so
        /// only an explicit true passes a dry run to the service.
        /// </summary>
        internal Task<object?> DeleteOrphanedUnits(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var localUnitFolders = TiaRequestBinder.GetOptionalStringArray(parameters, "localUnitFolders");
            var dryRun = TiaRequestBinder.GetOptionalBool(parameters, "dryRun", false);
            return svc!.DeleteOrphanedUnitsAsync(deviceName, localUnitFolders, dryRun);
        }

        /// <summary>
        /// Takes a single required unitFolder instead of a list, with the same dryRun default of
        /// false.
        /// </summary>
        internal Task<object?> DeleteOrphanedUnitItems(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var unitFolder = TiaRequestBinder.GetRequiredString(parameters, "unitFolder");
            var dryRun = TiaRequestBinder.GetOptionalBool(parameters, "dryRun", false);
            return svc!.DeleteOrphanedUnitItemsAsync(deviceName, unitFolder, dryRun);
        }
    }
}
