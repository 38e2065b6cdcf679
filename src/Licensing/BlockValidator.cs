using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Siemens.Engineering;
using Siemens.Engineering.SW;

namespace Licensing
{
    /// <summary>The CFC chart export and import of a PLC through TIA Portal Openness.</summary>
    internal sealed class BlockValidator
    {
        private readonly CfcChartProvider charts;

        private BlockValidator(CfcChartProvider provider)
        {
            charts = provider;
        }

        /// <summary>The chart export and import of the PLC; null, with the reason, when TIA Portal offers none for it.</summary>
        internal static BlockValidator? Create(PlcSoftware plc, out string? error)
        {
            CfcChartProvider? provider = plc.GetService<CfcChartProvider>();
            error = provider == null ? "TIA Portal offers no CFC charts for " + plc.Name + " - STEP 7 CFC does not support its CPU." : null;
            return provider == null ? null : new BlockValidator(provider);
        }

        /// <summary>Why the charts of the PLC cannot be exported or imported; null when they can.</summary>
        internal static string? Validate(PlcSoftware plc)
        {
            for (IEngineeringInstance? owner = plc; owner != null; owner = owner.Parent)
                if (owner is Project) return null;
            return "The PLC software " + plc.Name + " is not in an open project.";
        }

        /// <summary>The exception behind the wrappers of a reflective or asynchronous call.</summary>
        internal static Exception UnwrapException(Exception exception)
        {
            while ((exception is TargetInvocationException || exception is AggregateException) && exception.InnerException != null)
                exception = exception.InnerException;
            return exception;
        }

        internal void CompleteExport(string zipFile) => charts.ExportCharts(new FileInfo(zipFile), null);

        internal void SelectiveExport(string zipFile, IReadOnlyList<string> names) => charts.ExportCharts(new FileInfo(zipFile), names);

        internal void Import(string zipFile, bool force) => charts.ImportCharts(new FileInfo(zipFile), force);
    }
}
