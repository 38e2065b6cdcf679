/*
 * Provides five entry points for network, hardware-document and WinCC tag transfers, and all five
 * follow one pattern. Each fetches the service through the delegate, returns the connection
 * guard's error as a completed task when the guard refuses, reads the required strings, and then
 * returns the service's own task. Because the methods are not async, a missing required parameter
 * throws ArgumentException straight to the caller instead of faulting the returned task.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class HardwareMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal HardwareMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ExportNetwork(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var filePath = TiaRequestBinder.GetRequiredString(parameters, "filePath");
            return svc!.ExportNetworkAsync(filePath);
        }

        /// <summary>
        /// dryRun is false unless the request carries true, either as a bool or as text that
        /// bool.TryParse accepts, such as "True"; any other value, like "yes" or 1, also falls back
        /// to false.
        /// </summary>
        internal Task<object?> ImportNetworkFileToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var filePath = TiaRequestBinder.GetRequiredString(parameters, "filePath");
            var dryRun = TiaRequestBinder.GetOptionalBool(parameters, "dryRun", false);
            return svc!.ImportNetworkAsync(filePath, dryRun);
        }

        internal Task<object?> ExportHwdDocuments(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var saveDirectory = TiaRequestBinder.GetRequiredString(parameters, "saveDirectory");
            var documentName = TiaRequestBinder.GetRequiredString(parameters, "documentName");
            return svc!.ExportHwdDocumentsAsync(saveDirectory, documentName);
        }

        /// <summary>
        /// Only the document path is passed on; whether it exists is left to
        /// ImportHwdDocumentsAsync.
        /// </summary>
        internal Task<object?> ImportHwdDocuments(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var documentPath = TiaRequestBinder.GetRequiredString(parameters, "documentPath");
            return svc!.ImportHwdDocumentsAsync(documentPath);
        }

        internal Task<object?> ExportWinccTags(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var exportFilePath = TiaRequestBinder.GetRequiredString(parameters, "exportFilePath");
            return svc!.ExportWinccTagsAsync(deviceName, exportFilePath);
        }
    }
}
