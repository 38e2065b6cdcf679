/*
 * Dispatches each front-end call by method name. The constructor binds every supported name to a
 * handler method in a TiaMethodRouter. Invoke reads the method and parameters from the input
 * dictionary, lets LicenseGuard decide whether the call may run, and awaits the routed handler.
 * Handlers other than the license one get a lambda that reads Service when a call runs, so they
 * use the project of the latest Connect even though they are built before it. Invoke always ends
 * the license operation and refreshes the license afterwards, whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HmiExport;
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
            // Built without the Service accessor, unlike the handlers below, so nothing it is
            // given depends on an open project.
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
            // The only entry served by this class itself. It replaces Service, which each accessor
            // below then yields on its next call.
            _router.Register("Connect", Connect);
            // The lambda defers reading Service. Passing Service directly would hand the handler
            // the null it holds while the constructor runs, and the handler would never see a
            // later Connect.
            LanguageMethodsHandler language = new LanguageMethodsHandler(() => Service);
            _router.Register("GetProjectLanguages", language.GetProjectLanguages);
            _router.Register("ExportProjectTexts", language.ExportProjectTexts);
            _router.Register("ImportProjectTexts", language.ImportProjectTexts);
            _router.Register("ExportProjectGraphics", language.ExportProjectGraphics);
            _router.Register("ImportProjectGraphics", language.ImportProjectGraphics);
            ProjectMethodsHandler project = new ProjectMethodsHandler(() => Service);
            _router.Register("ValidateProject", project.ValidateProject);
            HardwareMethodsHandler hardware = new HardwareMethodsHandler(() => Service);
            _router.Register("ExportNetwork", hardware.ExportNetwork);
            _router.Register("ImportNetworkFileToTia", hardware.ImportNetworkFileToTia);
            _router.Register("ExportHwdDocuments", hardware.ExportHwdDocuments);
            _router.Register("ImportHwdDocuments", hardware.ImportHwdDocuments);
            _router.Register("ExportWinccTags", hardware.ExportWinccTags);
            DownloadMethodsHandler download = new DownloadMethodsHandler(() => Service);
            _router.Register("DownloadToPlc", download.DownloadToPlc);
            HmiMethodsHandler hmi = new HmiMethodsHandler(() => Service);
            _router.Register("ExportAllHmi", hmi.ExportAllHmi);
            _router.Register("ImportClassicHmiFileToTia", hmi.ImportClassicHmiFileToTia);
            PlcMethodsHandler plc = new PlcMethodsHandler(() => Service);
            _router.Register("ExportPlcAlarmTextLists", plc.ExportPlcAlarmTextLists);
            _router.Register("ExportTechnologyObjects", plc.ExportTechnologyObjects);
            _router.Register("ImportXmlFileToTia", plc.ImportXmlFileToTia);
            _router.Register("ImportXmlFolderToTia", plc.ImportXmlFolderToTia);
            _router.Register("ImportXlsxFileToTia", plc.ImportXlsxFileToTia);
            _router.Register("ImportXlsxFolderToTia", plc.ImportXlsxFolderToTia);
            CfcMethodsHandler cfc = new CfcMethodsHandler(() => Service);
            _router.Register("ValidateCfcCharts", cfc.ValidateCfcCharts);
            _router.Register("ImportCfcChartsToTia", cfc.ImportCfcChartsToTia);
            _router.Register("ExportCfcCharts", cfc.ExportCfcCharts);
            UnitMethodsHandler units = new UnitMethodsHandler(() => Service);
            _router.Register("ListUnits", units.ListUnits);
            _router.Register("ExportUnits", units.ExportUnits);
            _router.Register("ExportUnit", units.ExportUnit);
            _router.Register("ImportUnit", units.ImportUnit);
            _router.Register("DeleteOrphanedUnits", units.DeleteOrphanedUnits);
            _router.Register("DeleteOrphanedUnitItems", units.DeleteOrphanedUnitItems);
            UnifiedHmiMethodsHandler unifiedHmi = new UnifiedHmiMethodsHandler(() => Service);
            _router.Register("ImportUnifiedHmiFileToTia", unifiedHmi.ImportUnifiedHmiFileToTia);
            _router.Register("BindSvgHmiWidget", unifiedHmi.BindSvgHmiWidget);
            _router.Register("DeleteOrphanedHmiObjects", unifiedHmi.DeleteOrphanedHmiObjects);
            _router.Register("CreateHmiFolders", unifiedHmi.CreateHmiFolders);
        }

        /// <summary>The open project's facade; null until Connect.</summary>
        internal TiaProjectService Service { get; private set; }

        /// <summary>
        /// Hands out the same router Invoke uses; routing through it directly bypasses LicenseGuard
        /// and Invoke's finally steps.
        /// </summary>
        internal TiaMethodRouter Router
        {
            get { return _router; }
        }

        private Task<object> Connect(object parameters)
        {
            string projectPath = TiaRequestBinder.GetRequiredString(parameters, "projectPath");
            // Each Connect replaces the previous service with a new one. If the TiaProjectService
            // constructor throws, the assignment never happens and Service keeps its former value.
            Service = new TiaProjectService(projectPath);
            return Task.FromResult<object>(new { success = true, projectName = Service.Project.Name, projectPath });
        }

        /// <summary>
        /// The input is the front end's bag with "method" and "parameters". A denial of the gate
        /// comes back as is, and a handler's exception as an error result.
        /// </summary>
        public async Task<object> Invoke(object input)
        {
            // Declared before try so finally can pass them on. Result is assigned on each return,
            // so RefreshLicense sees the reply actually returned.
            string method = null;
            object parameters = null;
            object result = null;
            try
            {
                // A missing parameters entry leaves parameters null for the gate and the handler.
                // An input that is not an IDictionary<string, object> makes the TryGetValue line
                // throw a NullReferenceException, which the catch returns as an error result.
                method = TiaRequestBinder.GetRequiredString(input, "method");
                (input as IDictionary<string, object>).TryGetValue("parameters", out parameters);
                // Consulted before routing, so a denied call never reaches its handler.
                LicenseResult gate = LicenseGuard.Evaluate(method, parameters);
                if (!gate.IsAllowed)
                    return result = gate.ToTuple();
                return result = await _router.RouteAsync(method, parameters);
            }
            catch (Exception ex)
            {
                // For example, an InvalidOperationException with "Sequence contains no elements."
                // gives (false, "Sequence contains no elements.", "InvalidOperationException"):
                // the short type name, not a stack trace.
                return result = new ErrorResult<bool, string, string>(false, ex.Message, ex.GetType().Name);
            }
            finally
            {
                // Runs on every path, including denials, errors and a missing method name.
                // EndOperation comes first; then RefreshLicense gets the possibly null method and
                // parameters together with the returned result.
                LicenseGuard.EndOperation();
                LicenseGuard.RefreshLicense(method, parameters, result);
            }
        }
    }
}
