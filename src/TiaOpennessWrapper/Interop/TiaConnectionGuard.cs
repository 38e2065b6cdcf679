/*
 * Checks that a TiaProjectService instance is present before a handler uses it: on null it returns
 * false with a not-connected error object, and otherwise it returns true with the same instance
 * and a null error.
 */
using HmiExport;

namespace TiaOpennessWrapper.Interop
{
    internal static class TiaConnectionGuard
    {
        internal static bool TryGetService(TiaProjectService service, out TiaProjectService connectedService, out object errorResult)
        {
            if (service == null)
            {
                connectedService = null;
                errorResult = NotConnectedResult();
                return false;
            }

            connectedService = service;
            errorResult = null;
            return true;
        }

        internal static object NotConnectedResult()
        {
            return new ErrorResult<bool, string, string>(
                false,
                "Not connected to TIA Portal",
                "The .NET wrapper has no active TiaPortalService instance. Run Connect before calling this method.");
        }
    }
}
