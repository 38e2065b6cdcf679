/*
 * Routes HMI export and classic HMI import requests to the project service after the connection
 * guard succeeds. When the guard refuses, the guard's error is returned as an already completed
 * task.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class HmiMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal HmiMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ExportAllHmi(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            return svc!.ExportAllHmiAsync(deviceName, exportPath);
        }

        /// <summary>
        /// Both deviceName and filePath must be present and non-empty, or GetRequiredString throws.
        /// The file is not checked on disk here, and addOnly and compareContent are false unless
        /// the request sets them to true.
        /// </summary>
        internal Task<object?> ImportClassicHmiFileToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var filePath = TiaRequestBinder.GetRequiredString(parameters, "filePath");
            // Like the other imports, an existing object is replaced unless the request says otherwise.
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            var addOnly = TiaRequestBinder.GetOptionalBool(parameters, "addOnly", false);
            var compareContent = TiaRequestBinder.GetOptionalBool(parameters, "compareContent", false);
            return svc!.ImportClassicHmiFileAsync(deviceName, filePath, overwriteExisting, addOnly, compareContent);
        }
    }
}
