/*
 * Hands a download request for the named device to a new DownloadService, together with the open
 * project.
 */
using System.Threading.Tasks;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> DownloadToPlcAsync(string deviceName, string scope, string userName, string password, string reinitMode)
        {
            return new DownloadService(this).DownloadAsync(Project, deviceName, scope, userName, password, reinitMode);
        }
    }
}
