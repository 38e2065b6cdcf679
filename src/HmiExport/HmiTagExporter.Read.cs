using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering;

namespace HmiExport
{
    internal sealed partial class HmiTagExporter
    {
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
