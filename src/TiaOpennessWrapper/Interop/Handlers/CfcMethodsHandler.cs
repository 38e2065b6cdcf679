using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class CfcMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal CfcMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ValidateCfcCharts(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var paths = TiaRequestBinder.GetOptionalStringArray(parameters, "paths");
            var deviceName = TiaRequestBinder.GetOptionalString(parameters, "deviceName", null);
            return svc!.ValidateCfcChartsAsync(paths, deviceName);
        }
    }
}
