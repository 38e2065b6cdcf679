/*
 * Turns CFC chart requests that carry a dynamic parameter bag into calls on the project service
 * obtained from the stored delegate. Each method reads its named values with TiaRequestBinder and
 * asks TiaConnectionGuard whether the service can be used. If the guard refuses, the method
 * returns the guard's error as an already finished task; otherwise it hands back the task the
 * service method returns. Validation is the one request that can run without a connection.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class CfcMethodsHandler
    {
        /// <summary>
        /// The delegate is invoked on every request, so each call works with whatever service it
        /// yields at that moment, null included.
        /// </summary>
        private readonly Func<TiaProjectService?> _getService;

        internal CfcMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        /// <summary>
        /// Unlike the other methods, this one reads its parameters before the connection check. A
        /// null or empty deviceName sends the check to CfcChartChecker on a thread-pool thread
        /// through Task.Run, with null in place of a device, so the guard is never consulted on
        /// that route.
        /// </summary>
        internal Task<object?> ValidateCfcCharts(dynamic parameters)
        {
            var paths = TiaRequestBinder.GetOptionalStringArray(parameters, "paths");
            var deviceName = TiaRequestBinder.GetOptionalString(parameters, "deviceName", null);
            // Checking the files needs no project; only a named device needs the connection.
            if (string.IsNullOrEmpty(deviceName))
                return Task.Run<object?>(() => FunctionChartExport.CfcChartChecker.CheckCfcCharts(paths, null));
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            return svc!.ValidateCfcChartsAsync(paths, deviceName);
        }

        internal Task<object?> ImportCfcChartsToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var paths = TiaRequestBinder.GetOptionalStringArray(parameters, "paths");
            // An existing chart is overwritten and an unchanged one left alone unless the request says otherwise.
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", true);
            var compileBlocks = TiaRequestBinder.GetOptionalBool(parameters, "compileBlocks", true);
            var compare = TiaRequestBinder.GetOptionalBool(parameters, "compare", false);
            return svc!.ImportCfcChartsAsync(deviceName, paths, overwrite, compileBlocks, compare);
        }

        internal Task<object?> ExportCfcCharts(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            var charts = TiaRequestBinder.GetOptionalStringArray(parameters, "charts");
            return svc!.ExportCfcChartsAsync(deviceName, exportPath, charts);
        }
    }
}
