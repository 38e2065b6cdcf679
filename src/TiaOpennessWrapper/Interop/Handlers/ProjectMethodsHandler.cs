/*
 * Forwards a whole-project validation to the project service. The parameter bag is never read, so
 * only the connection guard's answer can stop the call.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class ProjectMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal ProjectMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ValidateProject(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            return svc!.ValidateProjectAsync();
        }
    }
}
