/*
 * Forwards a PLC download request to the project service once the connection guard lets it
 * through, passing the device name and four optional strings. When scope, userName, password or
 * reinitMode are absent, they reach DownloadToPlcAsync as null. A missing or empty deviceName
 * throws ArgumentException from this method itself, before any task exists.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class DownloadMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal DownloadMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> DownloadToPlc(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var scope = TiaRequestBinder.GetOptionalString(parameters, "scope", null);
            var userName = TiaRequestBinder.GetOptionalString(parameters, "userName", null);
            var password = TiaRequestBinder.GetOptionalString(parameters, "password", null);
            var reinitMode = TiaRequestBinder.GetOptionalString(parameters, "reinitMode", null);
            return svc!.DownloadToPlcAsync(deviceName, scope, userName, password, reinitMode);
        }
    }
}
