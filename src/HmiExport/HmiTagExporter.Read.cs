using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    internal sealed partial class HmiTagExporter
    {
        /// <summary>
        /// The ExportAllHmi route for a WinCC Unified device: tag tables, every catalog entry, runtime
        /// settings, text and graphic lists into one root folder, counted into one result.
        /// </summary>
        internal static ExportResult ExportAll(Device device, string exportPath)
        {
            var software = HmiLookup.FindHmiSoftware(device);
            if (software == null)
                return new ExportResult { Error = device.Name + " has no HMI software" };
            var result = new ExportResult { FilePath = exportPath };
            var exporter = new HmiTagExporter(device.Name, new TiaExportOptions { OverwriteExisting = true, ReadThreads = ParallelLimits.MaxParallelism }, result.Messages);
            exporter.ExportTagTables(software, exportPath);
            exporter.ExportFilteredObjects(software, exportPath, entry => true);
            exporter.ExportRuntimeSettings(software, exportPath);
            exporter.ExportTextAndGraphicLists(software, exportPath);
            result.SuccessCount = exporter.SuccessCount;
            result.ErrorCount = exporter.ErrorCount;
            result.SkippedCount = exporter.SkippedCount;
            result.WarningCount = result.Messages.Count(message => message.Type == "warning");
            result.ItemCount = exporter.SuccessCount + exporter.ErrorCount + exporter.SkippedCount;
            result.Success = exporter.ErrorCount == 0;
            return result;
        }

        /// <summary>
        /// Reads each object with a fresh reader, in batches of BatchSize on up to readThreads threads;
        /// the rows keep the objects' order, and every failure and reader diagnostic goes to failed.
        /// </summary>
        private List<Dictionary<string, object>> ReadObjects<T>(List<T> objects, Func<T, string> pathOf,
            Func<EngineeringObjectReader> newReader, int readThreads, List<string> failed) where T : IEngineeringObject
        {
            var rows = new Dictionary<string, object>[objects.Count];
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = ParallelLimits.ClampParallelism(objects.Count, readThreads) };
            for (int start = 0; start < objects.Count; start += BatchSize)
            {
                Parallel.For(start, Math.Min(start + BatchSize, objects.Count), parallel, i =>
                {
                    var reader = newReader();
                    try
                    {
                        rows[i] = reader.ReadObject(objects[i], pathOf(objects[i]));
                    }
                    catch (Exception exception)
                    {
                        lock (failed) failed.Add(pathOf(objects[i]) + ": " + exception.Message);
                    }
                    lock (failed) failed.AddRange(reader.Diagnostics);
                });
            }
            return rows.Where(row => row != null).ToList();
        }
    }

    /// <summary>The major version of the TIA Portal API the wrapper runs against.</summary>
    internal static class TiaVersionProvider
    {
        internal static int GetVersion()
        {
            return typeof(Siemens.Engineering.TiaPortal).Assembly.GetName().Version.Major;
        }
    }
}
