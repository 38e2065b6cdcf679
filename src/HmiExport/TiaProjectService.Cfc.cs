using System.Threading.Tasks;
using FunctionChartExport;

namespace HmiExport
{
    public partial class TiaProjectService
    {
        public Task<object> ValidateCfcChartsAsync(string[] paths, string deviceName)
        {
            return Task.Run<object>(() => CfcChartChecker.CheckCfcCharts(paths, null));
        }
    }
}
