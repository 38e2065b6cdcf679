using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Licensing;
using TiaOpennessWrapper.Interop;
using TiaOpennessWrapper.Interop.Handlers;

namespace TiaOpennessWrapper
{
    /// <summary>
    /// The entry the front end calls: every call names a method and carries its parameter bag,
    /// passes the license gate, and is routed to its handler.
    /// </summary>
    public class TiaConnector
    {
        private readonly TiaMethodRouter _router = new TiaMethodRouter();

        public TiaConnector()
        {
            LicenseMethodsHandler license = new LicenseMethodsHandler();
            _router.Register("GetHardwareId", license.GetHardwareId);
            _router.Register("GetLicenseStatus", license.GetLicenseStatus);
            _router.Register("CreateActivationRequest", license.CreateActivationRequest);
            _router.Register("ActivateLicense", license.ActivateLicense);
            _router.Register("DeactivateLicense", license.DeactivateLicense);
            _router.Register("GetLicenseKey", license.GetLicenseKey);
            _router.Register("SetLicenseBlocked", license.SetLicenseBlocked);
            _router.Register("BeginLimitedOperation", license.BeginLimitedOperation);
            _router.Register("EndLimitedOperation", license.EndLimitedOperation);
        }

        internal TiaMethodRouter Router
        {
            get { return _router; }
        }

        /// <summary>
        /// The input is the front end's bag with "method" and "parameters". A denial of the gate
        /// comes back as is, and a handler's exception as an error result.
        /// </summary>
        public async Task<object> Invoke(object input)
        {
            string method = null;
            object parameters = null;
            object result = null;
            try
            {
                method = TiaRequestBinder.GetRequiredString(input, "method");
                (input as IDictionary<string, object>).TryGetValue("parameters", out parameters);
                LicenseResult gate = LicenseGuard.Evaluate(method, parameters);
                if (!gate.IsAllowed)
                    return result = gate.ToTuple();
                return result = await _router.RouteAsync(method, parameters);
            }
            catch (Exception ex)
            {
                return result = new ErrorResult<bool, string, string>(false, ex.Message, ex.GetType().Name);
            }
            finally
            {
                LicenseGuard.EndOperation();
                LicenseGuard.RefreshLicense(method, parameters, result);
            }
        }
    }
}
